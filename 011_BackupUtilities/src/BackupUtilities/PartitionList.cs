/*
 * Loads a saved description of one disk's partitions from an XML file chosen by the device
 * signature, and exposes the partitions keyed by partition number. The constructor reads the file
 * at once. Device-wide values go into private fields, and each partition element becomes a
 * DevicePartition in mPartDict. Numbers are stored as text, some decimal and some hexadecimal, and
 * are parsed by GetValue10 and GetValue16, which turn "-1" or bad text into 0. The two Remove
 * methods pass the loaded partitions' positions or count on to NativeMethods calls.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;


namespace BackupUtilities
{
    public class PartitionList
    {
        /// <summary>
        /// The signature as written inside the file, as opposed to mDevSignature, which is the
        /// value used to find the file.
        /// </summary>
        private string devSignature;
        private string devAccessString;
        private uint devItemCount;
        private uint devPartCount;
        private ulong devGptUsableLength;
        private uint devGptMaxPartCount;
        private uint devMbrPrimaryCount;
        private ulong devCapacity;
        private ulong devMbrExtendedSector;
        private string devDriveLetters;

        private bool devIsTooSmall;

        /// <summary>
        /// Plain holder for one partition's fields, all filled by ReadPartitionList.
        /// </summary>
        public class DevicePartition
        {
            public uint partitionNumber;
            public uint partitionTableNumber;
            public string format;
            public ulong startingByte;
            public ulong length;
            public ulong hiddenSectors;
            public uint type;
            public bool mbrIsPrimary;
            public bool mbrIsActive;
            public bool isMaintenance;
            public bool isStaticSize;
            public string volumeLabel;
            public char driveLetter;
            public string gptName;
            public ulong gptAttributes;
            public Guid gptId;
            public Guid gptType;
        }


        private Logging mLog;

        /// <summary>
        /// Looks up by partition number, not by position; through the non-generic IDictionary an
        /// absent number returns null instead of throwing.
        /// </summary>
        public DevicePartition this[uint partNum]
        {
            get
            {
                return (DevicePartition)mPartDict[partNum];
            }
        }


        /// <summary>
        /// Yields in the dictionary's enumeration order; RemoveLettersFromMaintPartitions relies on
        /// that order for its 1-based positions.
        /// </summary>
        public IEnumerable GetDevicePartitions()
        {
            foreach (DevicePartition p in mPartDict.Values)
                yield return p;
            yield break;
        }
        public int PartitionCount { get { return mPartDict.Count; } }

        /// <summary>
        /// Exposed as a non-generic IDictionary, so a key must be a boxed uint to match; an int key
        /// finds nothing.
        /// </summary>
        public IDictionary mPartDict = new Dictionary<uint, DevicePartition>();

        string mDevSignature = string.Empty;

        /// <summary>
        /// The constructor does the reading and discards its bool result, so a missing or malformed
        /// file leaves an empty or partly filled list, with the error only in the log.
        /// </summary>
        public PartitionList(string devSignature, Logging log)
        {
            mDevSignature = devSignature;
            mLog = log;
            this.ReadPartitionList();
        }

        /// <summary>
        /// Parses decimal text. "-1" and anything unparsable both yield 0, with parse errors
        /// logged, so a real 0 cannot be told apart from a failure.
        /// </summary>
        public uint GetValue10(string val)
        {
            try
            {
                if (val == "-1")
                    return 0;
                return System.Convert.ToUInt32(val, 10);
            }
            catch (Exception ex)
            {
                mLog.LogError("GetValue: Exception Error=" + ex.Message);
            }
            return 0;
        }


        /// <summary>
        /// Same as GetValue10 but in base 16, e.g. "1F4" gives 500.
        /// </summary>
        public ulong GetValue16(string val)
        {
            try
            {
                if (val == "-1")
                    return 0;

                return System.Convert.ToUInt64(val, 16);
            }
            catch (Exception ex)
            {
                mLog.LogError("GetValue: Exception Error=" + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns false when the file is absent or when any step throws.
        /// </summary>
        public bool ReadPartitionList()
        {
            XmlTextReader reader = null;
            bool noErrors = true;

            try
            {
                if (File.Exists(Logging.GetPartitionListPath(mDevSignature)))
                {
                    reader = new XmlTextReader(Logging.GetPartitionListPath(mDevSignature));
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    reader.MoveToContent();
                    XmlDocument xd = new XmlDocument();
                    xd.Load(reader);
                    XmlElement rootNode = xd.DocumentElement;

                    // Each element indexer returns null for an absent element, so a missing child
                    // throws NullReferenceException and ends the read through the catch.
                    devSignature = rootNode["signature"].InnerXml;
                    devAccessString = rootNode["devicestring"].InnerXml;
                    devItemCount = this.GetValue10(rootNode["itemcount"].InnerXml);
                    devPartCount = this.GetValue10(rootNode["partitioncount"].InnerXml);
                    devGptUsableLength = this.GetValue16(rootNode["gptusablelength"].InnerXml);
                    devGptMaxPartCount = (uint)this.GetValue16(rootNode["gptmaxpartcount"].InnerXml);
                    devMbrPrimaryCount = this.GetValue10(rootNode["primarycount"].InnerXml);
                    devCapacity = this.GetValue16(rootNode["capacity"].InnerXml);
                    devMbrExtendedSector = this.GetValue16(rootNode["extendedblock"].InnerXml);
                    devDriveLetters = rootNode["driveletters"].InnerXml;
                    // Only the value 1 counts as too small.
                    devIsTooSmall = this.GetValue10(rootNode["devicetoosmall"].InnerXml) == 1 ? true : false;

                    // Partitions are read only when itemcount is positive, whatever partitioncount
                    // says.
                    if (devItemCount > 0)
                    {
                        // Walks from the first partition element through every following sibling,
                        // so everything after it under the root is read as a partition.
                        for (XmlNode part = rootNode["partition"]; part != null; part = part.NextSibling)
                        {
                            DevicePartition dp = new DevicePartition();
                            dp.partitionNumber = this.GetValue10(part["partionnumber"].InnerText);
                            dp.partitionTableNumber = this.GetValue10(part["partiontablenumber"].InnerText);
                            dp.format = part["format"].InnerText;
                            dp.startingByte = this.GetValue16(part["start"].InnerText);
                            dp.length = this.GetValue16(part["length"].InnerText);
                            dp.hiddenSectors = this.GetValue16(part["hidden"].InnerText);
                            dp.type = (uint)this.GetValue16(part["type"].InnerText);
                            // These flags are parsed as hex, but 1 is the same in either base; any
                            // other value is false.
                            dp.mbrIsPrimary = this.GetValue16(part["primary"].InnerText) == 1;
                            dp.mbrIsActive = this.GetValue16(part["active"].InnerText) == 1;
                            dp.isStaticSize = this.GetValue16(part["staticsize"].InnerText) == 1;
                            dp.volumeLabel = part["label"].InnerText;
                            // An empty letter leaves driveLetter at '\0'.
                            if (part["partitionletter"].InnerText.Length > 0)
                                dp.driveLetter = part["partitionletter"].InnerText[0];

                            dp.gptName = part["gptname"].InnerText;
                            dp.isMaintenance = this.GetValue16(part["maintenance"].InnerText) == 1;
                            // A partition with the GPT name "EFI system partition" is treated as
                            // maintenance even when its maintenance flag is 0.
                            if (!dp.isMaintenance && dp.gptName == "EFI system partition")
                                dp.isMaintenance = true;
                            dp.gptAttributes = this.GetValue16(part["gptattrib"].InnerText);
                            // Guid text that does not parse throws FormatException and stops the
                            // whole read.
                            dp.gptId = new Guid(part["gptid"].InnerText);
                            dp.gptType = new Guid(part["gpttype"].InnerText);

                            // A repeated partition number makes Add throw, which aborts the read;
                            // partitions added before it remain.
                            mPartDict.Add(dp.partitionNumber, dp);
                        }
                    }
                }
                else
                {
                    noErrors = false;
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("ReadPartitionList: Exception Error=" + ex.Message);
                noErrors = false;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return noErrors;
        }


        /// <summary>
        /// Numbers the partitions 1, 2, 3 in enumeration order and passes each maintenance
        /// partition's position, not its partitionNumber, to REMOVE_DRIVE_LETTER. The first
        /// exception stops the loop and is logged.
        /// </summary>
        public void RemoveLettersFromMaintPartitions(string accessString)
        {
            try
            {
                int i = 0;
                foreach (DevicePartition dp in this.GetDevicePartitions())
                {
                    i++;
                    if (dp.isMaintenance)
                        NativeMethods.REMOVE_DRIVE_LETTER(accessString, System.Convert.ToInt32(i));
                }

            }
            catch (Exception e)
            {
                mLog.LogError("RemoveLettersFromMaintPartitions: Exception Error=" + e.Message);
            }
        }


        /// <summary>
        /// Passes the count of partitions loaded from the file; with no file, that count is 0.
        /// </summary>
        public void RemoveDataVaultPartition(string accessString)
        {
            try
            {
                NativeMethods.REMOVE_DATA_VAULT(accessString, PartitionCount);
            }
            catch (Exception e)
            {
                mLog.LogError("RemoveDataVaultPartition: Exception Error=" + e.Message);
            }
        }

    }
}
