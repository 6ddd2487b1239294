using System;
using System.Collections.Generic;
using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// Site licence options from SiteInfo.ini in the working folder (the file whose presence the
    /// about box shows as a site licence). Plain "key=value" lines; flags are on when "1";
    /// "Exclusion" may repeat. Without the file every option is off and DatabasePath is empty.
    /// </summary>
    public class SiteLicenseConfig
    {
        private static SiteLicenseConfig mInstance;
        private static readonly object mLock = new object();

        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static SiteLicenseConfig Instance
        {
            get
            {
                lock (mLock)
                {
                    if (mInstance == null)
                    {
                        mInstance = new SiteLicenseConfig("SiteInfo.ini");
                    }
                    return mInstance;
                }
            }
        }

        internal SiteLicenseConfig(string path)
        {
            SiteExclusions = new List<string>();
            SiteLicenseEnabled = File.Exists(path);
            if (!SiteLicenseEnabled)
            {
                return;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                if (key.Equals("Exclusion", StringComparison.OrdinalIgnoreCase))
                {
                    SiteExclusions.Add(value);
                }
                else
                {
                    mValues[key] = value;
                }
            }
        }

        public bool SiteLicenseEnabled { get; private set; }

        public List<string> SiteExclusions { get; private set; }

        public string DatabasePath { get { return Value("DatabasePath"); } }

        public bool AllowTargetDuringInstall { get { return Value("AllowTargetDuringInstall") == "1"; } }

        public bool AllowOptionsDuringInstall { get { return Value("AllowOptionsDuringInstall") == "1"; } }

        public bool AllowVhdsDuringInstall { get { return Value("AllowVhdsDuringInstall") == "1"; } }

        public bool AllowBitLockerDuringInstall { get { return Value("AllowBitLockerDuringInstall") == "1"; } }

        public bool AllowExtraDriveDuringInstall { get { return Value("AllowExtraDriveDuringInstall") == "1"; } }

        public bool OptionSchedule { get { return Value("OptionSchedule") == "1"; } }

        public bool OptionRansome { get { return Value("OptionRansome") == "1"; } }

        public bool OptionBootMenu { get { return Value("OptionBootMenu") == "1"; } }

        public bool OptionExtraDrive { get { return Value("OptionExtraDrive") == "1"; } }

        public bool ExcludeTempFolders { get { return Value("ExcludeTempFolders") == "1"; } }

        /// <summary>
        /// The licensee named in the file; that site closes the program after each job.
        /// </summary>
        public bool IsLicensedToZentevik { get { return Value("LicensedTo").IndexOf("Zentevik", StringComparison.OrdinalIgnoreCase) != -1; } }

        private string Value(string key)
        {
            string value;
            return mValues.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
