/*
 * Reads a device's saved partition list from an XML file and turns each partition element into a
 * DevicePartitions object through its CreatePartition factory. The file path comes from
 * Logging.GetPartitionListPath for the device signature, and the root's GPT-wide values are kept
 * in instance fields as a side effect of loading. Parse failures are logged through the Logging
 * passed to the constructor instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ServiceProcess;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using CloudBackup.Model;

namespace CloudBackup.DataAccess
{
    class SystemPartitionAccess
    {
        uint mPartCount=0;
        uint mPartCountOrig = 0;
        /// <summary>
        /// Both GPT values are read from the root as hexadecimal text, so "80" becomes 128.
        /// </summary>
        UInt64 mGptUsableLength = 0;
        uint mGptMaxPartCount = 0;
        Logging mCloudLog = new Logging(Logging.LogFile.CloudBackup);

        public SystemPartitionAccess(Logging log)
        {
            mCloudLog = log;
        }

        /// <summary>
        /// Returns null when no file exists for devSig, otherwise partitions in file order. If
        /// anything throws, the message is logged and the list as it stands is returned, so a
        /// caller can get an empty or partial list, or null if the failure came before the list was
        /// created.
        /// </summary>
        public List<DevicePartitions> LoadPartitions(string devSig) 
        {
            List<DevicePartitions> list = null;
            try
            {
                // Get the partition filename
                string filepath = Logging.GetPartitionListPath(devSig);
                if (!File.Exists(filepath))
                    return null;

                // DTD processing is prohibited and no resolver is set, so loading cannot pull in
                // external entities.
                using (XmlReader xmlRdr = new XmlTextReader(filepath) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                {
                    list = new List<DevicePartitions>();

                    XmlDocument xml = new XmlDocument();
                    xml.Load(xmlRdr);
                    XmlElement root = xml.DocumentElement;

                    mGptUsableLength = Convert.ToUInt64(root["gptusablelength"].InnerXml, 16);
                    mGptMaxPartCount = Convert.ToUInt32(root["gptmaxpartcount"].InnerXml, 16);

                    // Unlike the GPT fields, itemcount is parsed as decimal text.
                    mPartCount = Convert.ToUInt32(root["itemcount"].InnerXml);
                    mPartCountOrig = mPartCount;

                    // The loop starts at the first partition child and steps NextSibling
                    // itemcount-1 times, so it expects that many consecutive partition elements;
                    // running out leaves node null and the next lookup throws into the catch,
                    // while an itemcount of 0 yields an empty list.
                    XmlNode node = root["partition"];
                    if (mPartCount > 0)
                    {
                        for (int i = 0; i < mPartCount; i++)
                        {
                            if (i != 0)
                                node = node.NextSibling;
                            DevicePartitions parts = DevicePartitions.CreatePartition(
                                node["partionnumber"].InnerText,
                                node["partiontablenumber"].InnerText,
                                node["partitionletter"].InnerText, // Drive Letter
                                node["format"].InnerText,
                                node["start"].InnerText,
                                node["hidden"].InnerText,
                                node["length"].InnerText,
                                node["type"].InnerText,
                                node["primary"].InnerText,
                                node["active"].InnerText,
                                node["maintenance"].InnerText,
                                node["staticsize"].InnerText,
                                node["label"].InnerText,
                                node["gptname"].InnerText,
                                node["gptattrib"].InnerText,
                                node["gptid"].InnerText,
                                node["gpttype"].InnerText
                                );
                            list.Add(parts);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mCloudLog.LogText("LoadPartitions: Exception error=" + ex.Message);
            }
            return list;
        }

    }
}
