/*
 * Loads the partition layout of one device from an XML file, whose path comes from the device
 * signature, into device-level fields and a dictionary of DevicePartition entries keyed by
 * partition number. The constructor reads the file at once. Callers then look up, enumerate or
 * count the partitions, or use the list to drive native calls that remove drive letters from
 * maintenance partitions or remove the data vault partition. Read failures are logged, and any
 * partitions added before the failure stay in the dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml;
using System.IO;

namespace BackupUtilities
{
     public class PartitionList
    {
        /// <summary>
        /// Device-level values, filled from the root element's children by ReadPartitionList.
        /// </summary>
        private string devSignature = "";
        private string devAccessString = "";
        private UInt32 devItemCount = 0;
        private UInt32 devPartCount = 0;
        private UInt64 devGptUsableLength = 0;
        private UInt32 devGptMaxPartCount = 0;
        private UInt32 devMbrPrimaryCount = 0;
        private UInt64 devCapacity = 0;
        private UInt64 devMbrExtendedSector = 0;
        private string devDriveLetters = "";
        private Boolean devIsTooSmall = false;
        private Logging mLog;

        /// <summary>
        /// Goes through the non-generic IDictionary indexer of a Dictionary, which returns null for
        /// a missing key, so an unknown number yields null rather than throwing.
        /// </summary>
        public DevicePartition this[uint partNum]
        {
            get { return (DevicePartition)mPartDict[partNum]; }
        }
        /// <summary>
        /// Yields partitions in the dictionary's enumeration order, which
        /// RemoveLettersFromMaintPartitions treats as their position.
        /// </summary>
        public IEnumerable GetDevicePartitions()
        {
            foreach (DictionaryEntry pair in mPartDict)
            {
                yield return (DevicePartition)pair.Value;
            }
        }
        public int PartitionCount
        {
            get
            {
                return mPartDict.Count;
            }
        }
        public class DevicePartition
        {
            public UInt32 partitionNumber, partitionTableNumber;
            public String format;
            public UInt64 startingByte, length;
            public UInt64 hiddenSectors;
            public UInt32 type;
            public Boolean mbrIsPrimary, mbrIsActive;
            public Boolean isMaintenance, isStaticSize;
            public String volumeLabel;
            public Char driveLetter;
            public String gptName;
            public UInt64 gptAttributes;
            public Guid gptId, gptType;
        }

        /// <summary>
        /// A generic Dictionary exposed through the non-generic IDictionary; adding a partition
        /// number twice throws ArgumentException.
        /// </summary>
        public IDictionary mPartDict = new Dictionary<UInt32, DevicePartition>();

        /// <summary>
        /// The signature passed to the constructor, used to locate the file; devSignature instead
        /// holds the value read from the file.
        /// </summary>
        private string mDevSignature = String.Empty;

        /// <summary>
        /// The result of ReadPartitionList is discarded, so callers can only tell a failed load
        /// from PartitionCount.
        /// </summary>
        public PartitionList (String devSignature, Logging log)
        {
            mDevSignature = devSignature;
            mLog = log;
            ReadPartitionList();
        }

        /// <summary>
        /// Returns false when the file is missing or any exception occurs. Calling it again adds
        /// into the same dictionary, so repeated partition numbers throw and the call returns
        /// false.
        /// </summary>
        public bool ReadPartitionList()
        {
            XmlTextReader xmlReader = null;
            bool ret = true;

            try
            {
                // construct the path to the partition list file to load, then load in the drive config
                if (File.Exists(Logging.GetPartitionListPath(mDevSignature)))
                {
                    xmlReader = new XmlTextReader(Logging.GetPartitionListPath(mDevSignature));

                    // DTDs are refused, and dropping whitespace nodes means NextSibling moves
                    // straight from one partition element to the next.
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    xmlReader.WhitespaceHandling = WhitespaceHandling.None;
                    xmlReader.MoveToContent();

                    XmlDocument partDocument = new XmlDocument();

                    // Parse the Drive tags
                    partDocument.Load(xmlReader);

                    XmlNode RootNode = partDocument.DocumentElement;

                    // A missing element makes the indexer return null, and the resulting
                    // NullReferenceException is caught below. Sizes, counts marked base 16 and
                    // sector values are parsed as hex, the others as decimal.
                    devSignature = RootNode["signature"].InnerXml;
                    devAccessString = RootNode["devicestring"].InnerXml;
                    devItemCount = Convert.ToUInt32(RootNode["itemcount"].InnerXml, 10);
                    devPartCount = Convert.ToUInt32(RootNode["partitioncount"].InnerXml, 10);
                    devGptUsableLength = Convert.ToUInt64(RootNode["gptusablelength"].InnerXml, 16);
                    devGptMaxPartCount = Convert.ToUInt32(RootNode["gptmaxpartcount"].InnerXml, 16);
                    devMbrPrimaryCount = Convert.ToUInt32(RootNode["primarycount"].InnerXml, 10);
                    devCapacity = Convert.ToUInt64(RootNode["capacity"].InnerXml, 16);
                    devMbrExtendedSector = Convert.ToUInt64(RootNode["extendedblock"].InnerXml, 16);
                    devDriveLetters = RootNode["driveletters"].InnerXml;
                    devIsTooSmall = Convert.ToUInt32(RootNode["devicetoosmall"].InnerXml, 10) == 1;

                    if (devItemCount > 0)
                    {
                        // Starts at the first partition element and treats every sibling after it
                        // as another partition.
                        XmlNode partItem = RootNode["partition"];

                        while (partItem != null)
                        {
                            PartitionList.DevicePartition part = new PartitionList.DevicePartition();

                            part.partitionNumber = Convert.ToUInt32(partItem["partionnumber"].InnerText, 10);
                            part.partitionTableNumber = Convert.ToUInt32(partItem["partiontablenumber"].InnerText, 10);
                            part.format = partItem["format"].InnerText;
                            part.startingByte = Convert.ToUInt64(partItem["start"].InnerText, 16);
                            part.length = Convert.ToUInt64(partItem["length"].InnerText, 16);
                            part.hiddenSectors = Convert.ToUInt64(partItem["hidden"].InnerText, 16);
                            part.type = Convert.ToUInt32(partItem["type"].InnerText, 16);
                            // Flags are stored as hex numbers and count as true only when exactly
                            // 1.
                            part.mbrIsPrimary = Convert.ToUInt32(partItem["primary"].InnerText, 16) == 1;
                            part.mbrIsActive = Convert.ToUInt32(partItem["active"].InnerText, 16) == 1;
                            part.isMaintenance = Convert.ToUInt32(partItem["maintenance"].InnerText, 16) == 1;
                            part.isStaticSize = Convert.ToUInt32(partItem["staticsize"].InnerText, 16) == 1;

                            part.volumeLabel = partItem["label"].InnerText;
                            // An empty letter leaves driveLetter at its default '\0'.
                            if (partItem["partitionletter"].InnerText.Length > 0)
                                part.driveLetter = partItem["partitionletter"].InnerText[0];

                            part.gptName = partItem["gptname"].InnerText;
                            part.gptAttributes = Convert.ToUInt64(partItem["gptattrib"].InnerText, 16);
                            // Text that is not a valid GUID throws FormatException, which ends the
                            // load.
                            part.gptId = new Guid(partItem["gptid"].InnerText);
                            part.gptType = new Guid(partItem["gpttype"].InnerText);

                            mPartDict.Add(part.partitionNumber, part);

                            partItem = partItem.NextSibling;
                        }
                    }
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception e)
            {
                mLog.LogError("ReadPartitionList: Exception Error=" + e.Message);
                ret = false;

            }
            finally
            {
                if (xmlReader != null)
                {
                    xmlReader.Close();
                }
            }

            return ret;
        }
        /// <summary>
        /// Passes each maintenance partition's 1-based position in enumeration order, not its
        /// partitionNumber, to the native call. An exception is logged and skips the remaining
        /// partitions.
        /// </summary>
        public void RemoveLettersFromMaintPartitions(string accessString)
        {
            try
            {
                int iPart = 0;

                foreach (PartitionList.DevicePartition part in GetDevicePartitions())
                {
                    iPart++;
                    if (part.isMaintenance)
                    {
                        NativeMethods.REMOVE_DRIVE_LETTER(accessString, iPart);
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("RemoveLettersFromMaintPartitions: Exception Error=" + e.Message);
            }
        }
        /// <summary>
        /// Passes the partition count as the argument to the native call; exceptions are logged,
        /// not thrown.
        /// </summary>
        public void RemoveDataVaultPartition(string accessString)
        {
            try
            {
                NativeMethods.REMOVE_DATA_VAULT(accessString, PartitionCount);
            }
            catch (Exception e)
            {
                mLog.LogError("RemoveLettersFromMaintPartitions: Exception Error=" + e.Message);
            }
        }
   }
}
