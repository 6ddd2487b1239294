/*
 * Decodes a 64-bit code into a license string, feature, edition, publisher and build fields using
 * bit masks, and derives a machine identifier from the first disk's serial number, falling back to
 * the first active network adapter's physical address. Each property is computed from Code
 * whenever it is read.
 */
using System;
using System.Net.NetworkInformation;
using System.Management;

namespace BackupUtilities
{
    public sealed class PublisherCode
    {
        public ulong Code { 
                get; 
                set; 
        }
        /// <summary>
        /// Sixteen uppercase hex digits, zero-padded; Code 0x1A gives "000000000000001A".
        /// </summary>
        public string LicenseCode
        {
            get
            {
                return Code.ToString("X16");
            }
        }

        /// <summary>
        /// Takes only the first disk returned by the WMI query; if that gives an empty string, it
        /// falls back to the network scan. Both attempts swallow errors, so the result can be
        /// empty.
        /// </summary>
        public string MacAddress
        {
            get
            {
                // Use the first hard disk serial number as the machine identifier
                String strMacAddress = string.Empty;

                try
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");

                    foreach (ManagementObject wmi_HD in searcher.Get())
                    {
                        // A null SerialNumber throws on ToString; the exception is caught and the
                        // fallback runs.
                        strMacAddress = wmi_HD["SerialNumber"].ToString().Trim();
                        break;
                    }
                }
                catch (Exception) { }

                if (strMacAddress.Trim() == String.Empty)
                {
                    // This is the old MAC address grabbing code, keeping here incase the above fails
                    try
                    {
                        IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
                        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                        if (nics != null && nics.Length > 0)
                        {
                            foreach (NetworkInterface adapter in nics)
                            {
                                // Adapters that are not up, or whose address has zero bytes, are
                                // skipped; the first one that qualifies ends the search.
                                if (adapter.OperationalStatus == OperationalStatus.Up)
                                {
                                    IPInterfaceProperties ip = adapter.GetIPProperties();

                                    PhysicalAddress address = adapter.GetPhysicalAddress();
                                    byte[] bytes = address.GetAddressBytes();

                                    if (bytes.Length > 0)
                                    {
                                        for (int i = 0; i < bytes.Length; i++)
                                        {
                                            // Each byte becomes two hex digits with no separator;
                                            // bytes 0x0A and 0x1B give "0A1B".
                                            strMacAddress = strMacAddress + bytes[i].ToString("X2");
                                        }

                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
                return strMacAddress;
            }
        }

        public string Features
        {
            get
            {
                // Reads bits 16 to 23. Code 0x020301 gives feature 2 "Download", edition 3 "Flash"
                // and publisher 1.
                switch ((Code & 0x00FF0000) >> 16)
                {
                    case 0:
                        return "None";
                    case 1:
                        return "CdInstall";
                    case 2:
                        return "Download";
                    default:
                        return "None";
                }
            }
        }

        public string Edition
        {
            get
            {
                switch ((Code & 0x0000FF00) >> 8)
                {
                    case 0:
                        return "None";
                    case 1:
                        return "Express";
                    case 2:
                        return "Transfer";
                    case 3:
                        return "Flash";
                    case 4:
                        return "Executive";
                    default:
                        return "None";
                }
            }
        }

        public string Publisher
        {
            get
            {
                // Only the low 4 bits are read, so values 4 to 15 map to "None".
                switch (Code & 0x00000000000F)
                {
                    case 0:
                        return "None";
                    case 1:
                        return "Northwind Archive Partners";
                    case 2:
                        return "Fabrikam Media Group";
                    case 3:
                        return "Tailspin Systems";
                    default:
                        return "None";
                }
            }
        }

        public string Build
        {
            get
            {
                // The upper 32 bits become eight hex digits, split 2/3/3. Trim strips '0' from
                // both ends of each part, and an empty part becomes "0"; 0x01002003 gives
                // "01","002","003" and so "1.2.3".
                string s = (((Code & 0xFFFFFFFF00000000) >> 32).ToString("X8"));

                string major = s.Substring(0, 2).Trim(new char[] { '0' });
                string minor = s.Substring(2, 3).Trim(new char[] { '0' });
                string release = s.Substring(5, 3).Trim(new char[] { '0' });

                major = major == String.Empty ? "0" : major;
                minor = minor == String.Empty ? "0" : minor;
                release = release == String.Empty ? "0" : release;

                return major + "." + minor + "." + release;
            }
        }
        public PublisherCode(ulong code)
        {
            Code = code;
        }
    }
}
