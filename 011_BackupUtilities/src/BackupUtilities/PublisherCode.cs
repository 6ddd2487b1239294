/*
 * Decodes a 64-bit publisher code into its fields and finds a hardware identifier for the machine.
 * Features, Edition, Publisher and Build each read their own bit range of the code and fall back
 * to a default for values they do not list. LicenseCode gives the whole code as hexadecimal.
 * MacAddress prefers the first disk drive serial number reported by WMI and uses a network
 * adapter's physical address only when that is empty or unavailable.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;

namespace BackupUtilities
{
    public sealed class PublisherCode
    {
        public ulong Code { get; set; }
        /// <summary>
        /// Sixteen uppercase hex digits, zero-padded, e.g. 0x2A gives "000000000000002A".
        /// </summary>
        public string LicenseCode { get { return Code.ToString("X16"); } }
        /// <summary>
        /// Despite the name, a disk serial number is tried first. Errors from either source are
        /// swallowed, and an empty string is returned when both give nothing.
        /// </summary>
        public string MacAddress
        {
            get
            {
                string address = string.Empty;

                try
                {
                    // get the drives
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                    foreach (ManagementObject win32DiskDrive in searcher.Get())
                    {
                        // Only the first drive listed is used; a missing SerialNumber makes
                        // ToString throw, which falls through to the network lookup.
                        address = win32DiskDrive["SerialNumber"].ToString().Trim();
                        break;
                    }
                }
                catch (Exception ex)
                {
                }

                // if no address, get the network mac address
                if (address.Trim() == string.Empty)
                {
                    try
                    {
                        IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
                        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                        if (nics != null && nics.Length > 0)
                        {
                            foreach (NetworkInterface adapter in nics)
                            {
                                // Takes the first interface that is up and has a non-empty
                                // physical address, written as two hex digits per byte with no
                                // separators, e.g. "00155D01A2B3".
                                if (adapter.OperationalStatus == OperationalStatus.Up)
                                {
                                    IPInterfaceProperties properties = adapter.GetIPProperties();
                                    var MacAddress = adapter.GetPhysicalAddress();
                                    byte[] bytes = MacAddress.GetAddressBytes();
                                    if (bytes.Length > 0)
                                    {
                                        for (int i = 0; i < bytes.Length; i++)
                                        {
                                            address += bytes[i].ToString("X2");
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                return address;
            }
        }

        public string Features
        {
            get
            {
                // Bits 16–23 select the feature; values other than 0–2 read as "None".
                switch ((Code & 0xff0000) >> 16)
                {
                    case 0:
                        return "None";
                    case 1:
                        return "CdInstall";
                    case 2:
                        return "Download";
                }

                return "None";
            }

        }

        public string Edition {
            get
            {
                // Bits 8–15 select the edition, e.g. 0x0300 gives "Flash"; unlisted values read as
                // "None".
                switch ((Code & 0xff00) >> 8)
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
                }

                return "None";
            }
        }

        public string Publisher
        {
            get
            {
                // Only the low four bits select the publisher name, with values 0–3 listed; bits
                // 4–7 are not read here.
                switch ((Code & 0xf))
                {
                    case 0:
                        return "None";
                    case 1:
                        return "Contoso Storage Group";
                    case 2:
                        return "Fabrikam Software Co";
                    case 3:
                        return "Tailspin Data Systems";
                }

                return "None";
            }
        }

        public string Build
        {
            get
            {
                // The top 32 bits, as eight hex digits, split 2/3/3 into major, minor and patch,
                // and each part has zeros trimmed from both ends. E.g. 0x0102A030 gives "01",
                // "02A" and "030", so the result is "1.2A.3"; an all-zero part shows as "0".
                string buildString = ((Code & 0xffffffff00000000) >> 32).ToString("X8");
                string Major = buildString.Substring(0, 2).Trim(new char[] { '0' });
                string Minor = buildString.Substring(2, 3).Trim(new char[] { '0' });
                string Patch = buildString.Substring(5, 3).Trim(new char[] { '0' });
                return (Major == string.Empty ? "0" : Major) + "." + (Minor == string.Empty ? "0" : Minor) + "." + (Patch == string.Empty ? "0" : Patch);
            }
        }
        public PublisherCode(ulong code)
        {
            Code = code;
        }
    }
}
