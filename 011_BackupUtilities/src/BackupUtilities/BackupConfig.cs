using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

[assembly: InternalsVisibleTo("BackupSuite.Tests")]

namespace BackupUtilities
{
    /// <summary>
    /// The backup jobs and the program settings, one instance per process.
    /// Settings.xml: a root element with one child per setting, e.g. &lt;verboselog&gt;1&lt;/verboselog&gt;;
    /// flags are "1" or "0", numbers decimal or "0x" hex. A setting is written as soon as it is set.
    /// BackupJobs.xml: a root element with one "job" element per job, children id, name,
    /// sourcesignature, targetsignature, vhdsignature, vhdhost, lastbackup (written), schedule
    /// (fullbackupmask, trigger slot="n", option), exclusion, itemcount and item (source, target).
    /// </summary>
    public class BackupConfig
    {
        #region Types
        public enum JobScheduleType
        {
            EveryDay
        }

        /// <summary>
        /// Also the slot of the weekly trigger in BackupSchedule.triggers.
        /// </summary>
        public enum JobScheduleDayOfWeek
        {
            SUNDAY = 1,
            MONDAY,
            TUESDAY,
            WEDNESDAY,
            THURSDAY,
            FRIDAY,
            SATURDAY
        }

        /// <summary>
        /// The status digit sent by the server; Unlocked and Locked name the same states as the
        /// ENCRYPTED_ values.
        /// </summary>
        public enum BitLockerStatus
        {
            NOT_ENCRYPTED = 0,
            ENCRYPTED_UNLOCKED = 1,
            Unlocked = 1,
            ENCRYPTED_LOCKED = 2,
            Locked = 2,
            ENCRYPTING_DECRYPTING = 3
        }

        // Bits of the "bitlocker" setting (ConfigBitLockerStatus).
        [Flags]
        private enum BitLockerFlags : uint
        {
            Supported = 0x01,
            NotSupported = 0x02,
            TpmSupport = 0x04,
            Enabled = 0x08,
            Locked = 0x10,
            AutoUnlock = 0x20,
            LockOnCompletion = 0x40
        }

        public class ItemData
        {
            public string mSourcePath;
            public string mDestPath;
            /// <summary>
            /// Position of the item in its job, from 0.
            /// </summary>
            public int mItemNum;
        }

        /// <summary>
        /// triggers: [0] daily, [1..7] Sunday..Saturday, [8..38] days 1..31 of the month, each
        /// hour &lt;&lt; 8 | minute and 0 when off. Bit n of fullBackupMask makes slot n a full backup.
        /// </summary>
        public class BackupSchedule
        {
            public int[] triggers = new int[39];
            public ulong fullBackupMask;
            internal readonly List<string> mOptions = new List<string>();

            /// <summary>
            /// The job's options in lower case, e.g. "systembackup".
            /// </summary>
            public List<string> Options { get { return mOptions; } }

            public bool IsSystemBackup { get { return mOptions.Contains("systembackup"); } }
            public bool IsVhdSystemBackup { get { return mOptions.Contains("vhdsystembackup"); } }
            public bool IsDataBackup { get { return mOptions.Contains("databackup"); } }
            public bool IsCloudJob { get { return mOptions.Contains("cloudjob"); } }
            public bool IsRealTimeBackup { get { return mOptions.Contains("realtimebackup"); } }
            public bool IsShutdownOnComplete { get { return mOptions.Contains("shutdownoncomplete"); } }
            public bool IsUsbBoot { get { return mOptions.Contains("usbboot"); } }
            public bool IsCreateBootMenu { get { return mOptions.Contains("createbootmenu"); } }
            public bool IsBootSafeMode { get { return mOptions.Contains("bootsafemode"); } }
            public bool IsRansomwareProtection { get { return mOptions.Contains("ransomwareprotection"); } }
            public bool IsExtraDataDrive { get { return mOptions.Contains("extradatadrive"); } }
        }

        /// <summary>
        /// A pattern without '\' matches the file name, one with * or ? the whole path, any other
        /// names a folder and matches it and everything below it.
        /// </summary>
        public class ExclusionData
        {
            private readonly BackupConfig mConfig;
            internal readonly List<string> mPatterns = new List<string>();

            internal ExclusionData(BackupConfig config)
            {
                mConfig = config;
            }

            /// <summary>
            /// checkWatcherList adds the folders the watcher skips (WatcherList.xml); checkJobList
            /// the job's own exclusions and the temporary folders (DriveExclusions.xml).
            /// </summary>
            public bool LookupExclusion(string fileName, string path, bool checkWatcherList, bool checkJobList)
            {
                List<string> patterns = new List<string>();
                if (checkWatcherList)
                {
                    patterns.AddRange(mConfig.mWatcherList);
                }
                if (checkJobList)
                {
                    patterns.AddRange(mPatterns);
                    patterns.AddRange(mConfig.mDriveExclusions);
                }

                foreach (string entry in patterns)
                {
                    // A folder in watcher form ("C:\Temp\*.*") also covers names without a dot.
                    string pattern = entry.EndsWith("\\*.*") ? entry.Remove(entry.Length - 3) : entry;
                    if (pattern.IndexOf('\\') == -1)
                    {
                        if (FileRoutines.WildcardMatch(fileName, pattern, true))
                            return true;
                    }
                    else if (pattern.IndexOfAny(new[] { '*', '?' }) != -1)
                    {
                        if (FileRoutines.WildcardMatch(path, pattern, true))
                            return true;
                    }
                    else
                    {
                        string folder = pattern.TrimEnd('\\');
                        if (path.TrimEnd('\\').Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                            path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                return false;
            }
        }

        public class JobData
        {
            private readonly BackupConfig mConfig;
            internal readonly List<ItemData> mItems = new List<ItemData>();

            public Guid setGuid;
            public string sourceSigniture = string.Empty;
            public string targetSigniture = string.Empty;
            public string vhdSigniture = string.Empty;
            public string VhdHost = string.Empty;
            public BackupSchedule Schedule = new BackupSchedule();
            public ExclusionData Exclusions;
            /// <summary>
            /// Set for the current run when a volume of the job goes into the shadow copy.
            /// </summary>
            public bool isShadowCopyNeeded;
            /// <summary>
            /// Date of the job's last backup (SetLastBackupDate), empty before the first one.
            /// </summary>
            public string LastBackup = string.Empty;
            /// <summary>
            /// How far the settings program got in creating the job (its BackupCreationStatus).
            /// </summary>
            public int CreationStatus;

            internal JobData(BackupConfig config)
            {
                mConfig = config;
                Exclusions = new ExclusionData(config);
            }

            public string JobName { get; set; }

            /// <summary>
            /// Records now as the job's last backup in BackupJobs.xml; for a system job also as
            /// the program's LastBackupDate.
            /// </summary>
            public void SetLastBackupDate()
            {
                string now = DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture);
                using (new SingleGlobalInstance("BackupJobs", 7000))
                {
                    mConfig.UpdateJobElement(setGuid, "lastbackup", now);
                }
                if (Schedule.IsSystemBackup || Schedule.IsVhdSystemBackup)
                {
                    mConfig.LastBackupDate = now;
                }
            }

            /// <summary>
            /// Deletes the job's older version folders next to the one its items now write to.
            /// </summary>
            public void PurgePreviousJobVersions()
            {
                foreach (ItemData item in mItems)
                {
                    Match current = BackupUtil.mVersionFolder.Match(item.mDestPath);
                    if (!current.Success)
                        continue;

                    // "\yyMMdd-HHmm@~" is 14 characters; the job id follows the type mark.
                    string parent = item.mDestPath.Substring(0, current.Index);
                    string jobPart = current.Value.Substring(15);
                    foreach (string folder in Alphaleonis.Win32.Filesystem.Directory.EnumerateDirectories(parent + "\\"))
                    {
                        Match other = BackupUtil.mVersionFolder.Match(folder.Substring(parent.Length));
                        if (other.Success && other.Index == 0 && other.Length == current.Length &&
                            other.Value.Substring(15) == jobPart &&
                            !mItems.Exists(mine => BackupUtil.mVersionFolder.Match(mine.mDestPath).Value == other.Value))
                        {
                            BackupUtil.DelTree(folder);
                        }
                    }
                }
            }
        }
        #endregion

        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private static BackupConfig mInstance;
        private static readonly object mInstanceLock = new object();

        private readonly string mSettingsPath;
        private readonly string mJobsPath;
        private readonly object mSettingsLock = new object();
        private XmlDocument mSettings;
        private DateTime mSettingsTime;
        private List<JobData> mJobs = new List<JobData>();
        private bool? mWinPE;

        internal List<string> mWatcherList = new List<string>();
        internal List<string> mDriveExclusions = new List<string>();

        public PublisherCode mPublisherCode = new PublisherCode(0);
        public Guid mSysJobGuid = Guid.Empty;
        public Guid mSysVhdJobGuid = Guid.Empty;

        internal BackupConfig(string settingsPath, string jobsPath)
        {
            mSettingsPath = settingsPath;
            mJobsPath = jobsPath;
        }

        public static BackupConfig Instance
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mInstance == null)
                    {
                        mInstance = new BackupConfig(Logging.GetSoftwareSettingsPath(), Logging.GetBackupJobsPath());
                        try
                        {
                            Logging.IsDetailedLogging = mInstance.ReadSetting("verboselog") == "1";

                            // PublisherSettings.xml holds the publisher code as 16 hex digits.
                            string code = mInstance.ReadConfigSetting(Logging.GetPublisherSettingsPath(), "code");
                            mInstance.mPublisherCode = new PublisherCode(code == string.Empty ? 0 : Convert.ToUInt64(code, 16));

                            mInstance.ReadBackupJobs(false);
                        }
                        catch (Exception)
                        {
                            // Files not readable yet: the program starts with defaults and no jobs.
                        }
                    }
                    return mInstance;
                }
            }
        }

        /// <summary>
        /// Launcher exit codes (LauncherExitCodeOptions) asking for a full backup or a purge.
        /// </summary>
        public static bool IsFullBackup(int exitCode)
        {
            return ((LauncherExitCodeOptions)exitCode & LauncherExitCodeOptions.FullBackup) != 0;
        }

        public static bool IsPurgeVersions(int exitCode)
        {
            return ((LauncherExitCodeOptions)exitCode & LauncherExitCodeOptions.PurgeVersions) != 0;
        }

        #region Jobs
        public JobData this[Guid jobGuid]
        {
            get { return mJobs.Find(job => job.setGuid == jobGuid); }
        }

        public void ReadBackupJobs()
        {
            ReadBackupJobs(false);
        }

        /// <summary>
        /// Reloads the jobs and the exclusion lists; createWatcherList first writes the default
        /// watcher list when there is none (before the watcher restarts).
        /// </summary>
        public void ReadBackupJobs(bool createWatcherList)
        {
            if (createWatcherList)
            {
                CreateExclusionList(true);
            }

            mWatcherList = ReadPathList(Logging.GetWatcherListPath());
            mDriveExclusions = ReadPathList(Logging.GetSmallDriveExclusionsPath());
            using (new SingleGlobalInstance("BackupJobs", 7000))
            {
                LoadJobs();
            }
        }

        internal void LoadJobs()
        {
            List<JobData> jobs = new List<JobData>();
            Guid sysJob = Guid.Empty;
            Guid sysVhdJob = Guid.Empty;

            if (File.Exists(mJobsPath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(mJobsPath);
                foreach (XmlElement node in doc.DocumentElement.SelectNodes("job"))
                {
                    JobData job = new JobData(this)
                    {
                        setGuid = new Guid(node["id"].InnerText),
                        JobName = Text(node, "name"),
                        sourceSigniture = Text(node, "sourcesignature"),
                        targetSigniture = Text(node, "targetsignature"),
                        vhdSigniture = Text(node, "vhdsignature"),
                        VhdHost = Text(node, "vhdhost"),
                        LastBackup = Text(node, "lastbackup")
                    };
                    int.TryParse(Text(node, "creationstatus"), NumberStyles.Integer, CultureInfo.InvariantCulture, out job.CreationStatus);

                    XmlElement schedule = node["schedule"];
                    if (schedule != null)
                    {
                        string mask = Text(schedule, "fullbackupmask");
                        job.Schedule.fullBackupMask = mask == string.Empty ? 0 : ulong.Parse(mask, CultureInfo.InvariantCulture);
                        foreach (XmlElement trigger in schedule.SelectNodes("trigger"))
                        {
                            job.Schedule.triggers[int.Parse(trigger.GetAttribute("slot"), CultureInfo.InvariantCulture)] = int.Parse(trigger.InnerText, CultureInfo.InvariantCulture);
                        }
                        foreach (XmlElement option in schedule.SelectNodes("option"))
                        {
                            job.Schedule.mOptions.Add(option.InnerText.Trim().ToLowerInvariant());
                        }
                    }

                    foreach (XmlElement exclusion in node.SelectNodes("exclusion"))
                    {
                        job.Exclusions.mPatterns.Add(exclusion.InnerText);
                    }

                    foreach (XmlElement item in node.SelectNodes("item"))
                    {
                        job.mItems.Add(new ItemData { mSourcePath = Text(item, "source"), mDestPath = Text(item, "target"), mItemNum = job.mItems.Count });
                    }

                    if (job.Schedule.IsVhdSystemBackup)
                    {
                        sysVhdJob = job.setGuid;
                    }
                    else if (job.Schedule.IsSystemBackup)
                    {
                        sysJob = job.setGuid;
                    }
                    jobs.Add(job);
                }
            }

            mJobs = jobs;
            mSysJobGuid = sysJob;
            mSysVhdJobGuid = sysVhdJob;
        }

        public List<JobData> GetBackupJobs()
        {
            return mJobs;
        }

        public List<ItemData> GetBackupJobItems(JobData job)
        {
            return job.mItems;
        }

        public List<ItemData> GetBackupJobItems(Guid jobGuid)
        {
            JobData job = this[jobGuid];
            return job == null ? new List<ItemData>() : job.mItems;
        }

        /// <summary>
        /// A new job, for WriteBackupJob.
        /// </summary>
        public JobData NewJob(Guid jobGuid)
        {
            return new JobData(this) { setGuid = jobGuid };
        }

        /// <summary>
        /// Saves the job in BackupJobs.xml, in place of the one with its id or else at the end,
        /// and reloads the jobs.
        /// </summary>
        public void WriteBackupJob(JobData job)
        {
            using (new SingleGlobalInstance("BackupJobs", 7000))
            {
                XmlDocument doc = LoadJobsDocument();
                XmlElement node = doc.CreateElement("job");
                AppendText(node, "id", job.setGuid.ToString());
                AppendText(node, "name", job.JobName ?? string.Empty);
                AppendText(node, "sourcesignature", job.sourceSigniture);
                AppendText(node, "targetsignature", job.targetSigniture);
                AppendText(node, "vhdsignature", job.vhdSigniture);
                AppendText(node, "vhdhost", job.VhdHost);
                AppendText(node, "lastbackup", job.LastBackup);
                AppendText(node, "creationstatus", job.CreationStatus.ToString(CultureInfo.InvariantCulture));

                XmlElement schedule = AppendText(node, "schedule", null);
                AppendText(schedule, "fullbackupmask", job.Schedule.fullBackupMask.ToString(CultureInfo.InvariantCulture));
                for (int slot = 0; slot < job.Schedule.triggers.Length; slot++)
                {
                    if (job.Schedule.triggers[slot] != 0)
                    {
                        AppendText(schedule, "trigger", job.Schedule.triggers[slot].ToString(CultureInfo.InvariantCulture)).SetAttribute("slot", slot.ToString(CultureInfo.InvariantCulture));
                    }
                }
                foreach (string option in job.Schedule.mOptions)
                {
                    AppendText(schedule, "option", option);
                }

                foreach (string pattern in job.Exclusions.mPatterns)
                {
                    AppendText(node, "exclusion", pattern);
                }
                AppendText(node, "itemcount", job.mItems.Count.ToString(CultureInfo.InvariantCulture));
                foreach (ItemData item in job.mItems)
                {
                    XmlElement itemNode = AppendText(node, "item", null);
                    AppendText(itemNode, "source", item.mSourcePath);
                    AppendText(itemNode, "target", item.mDestPath);
                }

                XmlElement old = JobElement(doc, job.setGuid);
                if (old != null)
                {
                    doc.DocumentElement.ReplaceChild(node, old);
                }
                else
                {
                    doc.DocumentElement.AppendChild(node);
                }
                doc.Save(mJobsPath);
                LoadJobs();
            }
        }

        public void RemoveBackupJob(Guid jobGuid)
        {
            using (new SingleGlobalInstance("BackupJobs", 7000))
            {
                XmlDocument doc = LoadJobsDocument();
                XmlElement old = JobElement(doc, jobGuid);
                if (old != null)
                {
                    doc.DocumentElement.RemoveChild(old);
                    doc.Save(mJobsPath);
                }
                LoadJobs();
            }
        }

        private XmlDocument LoadJobsDocument()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(mJobsPath))
            {
                doc.Load(mJobsPath);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("backupjobs"));
            }
            return doc;
        }

        private static XmlElement JobElement(XmlDocument doc, Guid jobGuid)
        {
            foreach (XmlElement node in doc.DocumentElement.SelectNodes("job"))
            {
                Guid id;
                if (Guid.TryParse(Text(node, "id"), out id) && id == jobGuid)
                {
                    return node;
                }
            }
            return null;
        }

        private static XmlElement AppendText(XmlElement parent, string name, string text)
        {
            XmlElement child = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            if (text != null)
            {
                child.InnerText = text;
            }
            return child;
        }

        // Sets one child of the job's element in BackupJobs.xml; the caller holds the jobs lock.
        internal void UpdateJobElement(Guid jobGuid, string name, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(mJobsPath);
            foreach (XmlElement node in doc.DocumentElement.SelectNodes("job"))
            {
                Guid id;
                if (Guid.TryParse(Text(node, "id"), out id) && id == jobGuid)
                {
                    (node[name] ?? (XmlElement)node.AppendChild(doc.CreateElement(name))).InnerText = value;
                    doc.Save(mJobsPath);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the default exclusions when the list does not exist: the watcher list
        /// (WatcherList.xml) when watcherList is set, else the temporary folders left out of
        /// backups (DriveExclusions.xml). Both are a root element with one "path" per entry.
        /// </summary>
        public void CreateExclusionList(bool watcherList)
        {
            string path = watcherList ? Logging.GetWatcherListPath() : Logging.GetSmallDriveExclusionsPath();
            if (File.Exists(path))
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("exclusions"));
            foreach (string folder in BackupUtil.GetExclusionList(watcherList))
            {
                root.AppendChild(doc.CreateElement("path")).InnerText = folder;
            }
            doc.Save(path);
        }

        private static List<string> ReadPathList(string path)
        {
            List<string> list = new List<string>();
            if (File.Exists(path))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                foreach (XmlNode node in doc.DocumentElement.SelectNodes("path"))
                {
                    list.Add(node.InnerText);
                }
            }
            return list;
        }

        private static string Text(XmlElement node, string name)
        {
            XmlElement child = node[name];
            return child == null ? string.Empty : child.InnerText;
        }
        #endregion

        #region Settings
        /// <summary>
        /// The text of one child of the document element of an XML file, empty when missing.
        /// </summary>
        public string ReadConfigSetting(string path, string name)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return Text(doc.DocumentElement, name);
        }

        internal string ReadSetting(string name)
        {
            lock (mSettingsLock)
            {
                // Reloaded whenever another process has saved the file since.
                DateTime time = File.GetLastWriteTimeUtc(mSettingsPath);
                if (mSettings == null || time != mSettingsTime)
                {
                    using (new SingleGlobalInstance("SoftwareSettings", 7000))
                    {
                        mSettings = LoadSettings();
                    }
                    mSettingsTime = time;
                }
                return Text(mSettings.DocumentElement, name);
            }
        }

        internal void WriteSetting(string name, string value)
        {
            lock (mSettingsLock)
            {
                using (new SingleGlobalInstance("SoftwareSettings", 7000))
                {
                    XmlDocument doc = LoadSettings();
                    XmlElement root = doc.DocumentElement;
                    (root[name] ?? (XmlElement)root.AppendChild(doc.CreateElement(name))).InnerText = value;
                    doc.Save(mSettingsPath);
                    mSettings = doc;
                    mSettingsTime = File.GetLastWriteTimeUtc(mSettingsPath);
                }
            }
        }

        private XmlDocument LoadSettings()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(mSettingsPath))
            {
                doc.Load(mSettingsPath);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("settings"));
            }
            return doc;
        }

        private bool ReadFlag(string name)
        {
            return ReadSetting(name) == "1";
        }

        private void WriteFlag(string name, bool value)
        {
            WriteSetting(name, value ? "1" : "0");
        }

        private ulong ReadNumber(string name)
        {
            string text = ReadSetting(name);
            ulong value;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToUInt64(text.Substring(2), 16);
            }
            return ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private void WriteNumber(string name, ulong value)
        {
            WriteSetting(name, value.ToString(CultureInfo.InvariantCulture));
        }

        private bool ReadBitLocker(BitLockerFlags flag)
        {
            return ((BitLockerFlags)ConfigBitLockerStatus & flag) == flag;
        }

        private void WriteBitLocker(BitLockerFlags flag, bool value)
        {
            BitLockerFlags flags = (BitLockerFlags)ConfigBitLockerStatus;
            WriteNumber("bitlocker", (uint)(value ? flags | flag : flags & ~flag));
        }

        // The product editions, set by the installer.
        public bool ConfigCloningSoftware { get { return ReadFlag("cloningsoftware"); } }
        public bool ConfigProfessionalSoftware { get { return ReadFlag("professionalsoftware"); } }
        public bool ConfigExecutiveSoftware { get { return ReadFlag("executivesoftware"); } }
        public bool ConfigExpressSoftware { get { return ReadFlag("expresssoftware"); } }
        public bool ConfigSurvivalSoftware { get { return ReadFlag("survivalsoftware"); } }
        public bool ConfigSecureBootSoftware { get { return ReadFlag("securebootsoftware"); } }
        public bool ConfigSystemAnalyzer { get { return ReadFlag("systemanalyzer"); } }
        public bool ConfigFlashInstallerSoftware { get { return ReadFlag("flashinstallersoftware"); } }

        /// <summary>
        /// Running under Windows PE, which marks itself with the MiniNT control key.
        /// </summary>
        public bool ConfigWinPE
        {
            get
            {
                if (mWinPE == null)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT"))
                    {
                        mWinPE = key != null;
                    }
                }
                return mWinPE.Value;
            }
        }

        /// <summary>
        /// The settings word handed to the native device library.
        /// </summary>
        public uint ConfigSettings { get { return (uint)ReadNumber("configsettings"); } }
        public uint SourceDriveTranslation { get { return (uint)ReadNumber("sourcedrivetranslation"); } set { WriteNumber("sourcedrivetranslation", value); } }
        public bool ConfigUsbBoot { get { return ReadFlag("usbboot"); } set { WriteFlag("usbboot", value); } }
        public bool ConfigExcludeMaintParts { get { return ReadFlag("excludemaintparts"); } set { WriteFlag("excludemaintparts", value); } }
        public bool ConfigVhdAccess { get { return ReadFlag("vhdaccess"); } }
        public bool ConfigAutorun { get { return ReadFlag("autorun"); } }
        public bool ConfigVerboseLog { get { return ReadFlag("verboselog"); } set { WriteFlag("verboselog", value); } }

        /// <summary>
        /// Show capacities in powers of 1000, as drive makers do, instead of 1024.
        /// </summary>
        public bool ConfigHddCapacities { get { return ReadFlag("hddcapacities"); } }
        public int ConfigMonitorRestartCounter { get { return (int)ReadNumber("monitorrestartcounter"); } set { WriteNumber("monitorrestartcounter", (ulong)value); } }
        public bool ConfigBackupReadQueueEnabled { get { return ReadFlag("backupqueueenabled"); } set { WriteFlag("backupqueueenabled", value); } }
        public int ConfigBackupReadQueueLimit { get { return (int)ReadNumber("backupqueuelimit"); } set { WriteNumber("backupqueuelimit", (ulong)value); } }
        public int ConfigBackupReadQueueBufSize { get { return (int)ReadNumber("backupqueuebufsize"); } set { WriteNumber("backupqueuebufsize", (ulong)value); } }

        /// <summary>
        /// Bytes; larger files are left to the scheduled backup. Unset, the file watcher's 1 GB ceiling.
        /// </summary>
        public long ConfigRealtimeMaxFileSize
        {
            get
            {
                long size = (long)ReadNumber("realtimemaxfilesize");
                return size == 0 ? 1024 * 1024 * 1024 : size;
            }
        }

        /// <summary>
        /// Bytes, for the native partitioning.
        /// </summary>
        public ulong ConfigRealtimeMinVolSize { get { return ReadNumber("realtimeminvolsize"); } }
        #endregion

        #region BitLocker
        /// <summary>
        /// All BitLocker flags as one word (the "bitlocker" setting).
        /// </summary>
        public uint ConfigBitLockerStatus { get { return (uint)ReadNumber("bitlocker"); } }
        public bool BitLockerSupported { get { return ReadBitLocker(BitLockerFlags.Supported); } set { WriteBitLocker(BitLockerFlags.Supported, value); } }
        public bool BitLockerNotSupported { get { return ReadBitLocker(BitLockerFlags.NotSupported); } set { WriteBitLocker(BitLockerFlags.NotSupported, value); } }

        /// <summary>
        /// Neither outcome of the support check has been recorded yet.
        /// </summary>
        public bool BitLockerNotChecked { get { return !BitLockerSupported && !BitLockerNotSupported; } }
        public bool BitLockerTpmSupport { get { return ReadBitLocker(BitLockerFlags.TpmSupport); } set { WriteBitLocker(BitLockerFlags.TpmSupport, value); } }
        public bool BitLockerEnabled { get { return ReadBitLocker(BitLockerFlags.Enabled); } set { WriteBitLocker(BitLockerFlags.Enabled, value); } }
        public bool BitLockerLocked { get { return ReadBitLocker(BitLockerFlags.Locked); } set { WriteBitLocker(BitLockerFlags.Locked, value); } }
        public bool BitLockerAutoUnlock { get { return ReadBitLocker(BitLockerFlags.AutoUnlock); } set { WriteBitLocker(BitLockerFlags.AutoUnlock, value); } }
        public bool BitLockerLockOnCompletion { get { return ReadBitLocker(BitLockerFlags.LockOnCompletion); } set { WriteBitLocker(BitLockerFlags.LockOnCompletion, value); } }

        /// <summary>
        /// The encrypted password kept for unattended unlocking: the "schedulestring" of the
        /// backup device in DeviceList.xml, empty when there is none.
        /// </summary>
        public string BitLockerString
        {
            get
            {
                string path = Logging.GetDeviceListPath();
                if (!File.Exists(path))
                {
                    return string.Empty;
                }

                XmlDocument doc = new XmlDocument();
                using (new SingleGlobalInstance("DeviceList", 7000))
                {
                    doc.Load(path);
                }
                foreach (XmlElement device in doc.DocumentElement.SelectNodes("device"))
                {
                    if (Text(device, "backup") == "1")
                    {
                        return Text(device, "schedulestring");
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Scheduled runs can unlock the backup drive themselves.
        /// </summary>
        public bool IsBitLockerOnSchedule { get { return BitLockerEnabled && BitLockerString != string.Empty; } }
        #endregion

        #region State
        /// <summary>
        /// Set by CheckBootDriveStatus: Windows runs from another disk than the original one.
        /// </summary>
        public bool IsBackupDriveBooted { get { return ReadFlag("backupdrivebooted"); } }

        /// <summary>
        /// The first boot disk seen becomes the original one; booting from any other disk (the
        /// backup drive) is recorded in IsBackupDriveBooted.
        /// </summary>
        public void CheckBootDriveStatus(string sourceSignature)
        {
            if (OriginalBootSignature == string.Empty)
            {
                OriginalBootSignature = sourceSignature;
            }

            bool booted = sourceSignature != OriginalBootSignature;
            if (booted != IsBackupDriveBooted)
            {
                WriteFlag("backupdrivebooted", booted);
            }
        }

        /// <summary>
        /// After a full system backup run from the booted backup drive, gives each volume of the
        /// original drive back the letter its counterpart on the backup drive holds (the letters
        /// at the same position are exchanged); the running Windows volume keeps its letter.
        /// </summary>
        public void ResetOriginalDrive(bool swapLetters, char windowsLetter, string sourceLetters, string backupLetters)
        {
            if (!swapLetters)
            {
                return;
            }

            for (int i = 0; i < Math.Min(sourceLetters.Length, backupLetters.Length); i++)
            {
                char source = char.ToUpperInvariant(sourceLetters[i]);
                char backup = char.ToUpperInvariant(backupLetters[i]);
                if (!BackupUtil.ValidDriveLetter(source) || !BackupUtil.ValidDriveLetter(backup) || source == backup ||
                    source == char.ToUpperInvariant(windowsLetter) || backup == char.ToUpperInvariant(windowsLetter))
                {
                    continue;
                }

                string sourceRoot = source + ":\\";
                string backupRoot = backup + ":\\";
                string sourceVolume = Alphaleonis.Win32.Filesystem.Volume.GetVolumeGuid(sourceRoot);
                string backupVolume = Alphaleonis.Win32.Filesystem.Volume.GetVolumeGuid(backupRoot);
                Alphaleonis.Win32.Filesystem.Volume.DeleteVolumeMountPoint(sourceRoot);
                Alphaleonis.Win32.Filesystem.Volume.DeleteVolumeMountPoint(backupRoot);
                Alphaleonis.Win32.Filesystem.Volume.SetVolumeMountPoint(sourceRoot, backupVolume);
                Alphaleonis.Win32.Filesystem.Volume.SetVolumeMountPoint(backupRoot, sourceVolume);
            }
        }

        public string OriginalBootSignature { get { return ReadSetting("originalbootsignature"); } set { WriteSetting("originalbootsignature", value); } }
        public bool IsInitialBackupCompleted { get { return ReadFlag("initialbackupcompleted"); } set { WriteFlag("initialbackupcompleted", value); } }

        /// <summary>
        /// Set by the installer until the licence agreement has run once.
        /// </summary>
        public bool IsInstallationJustStarted { get { return ReadFlag("installationjuststarted"); } set { WriteFlag("installationjuststarted", value); } }
        public bool IsBackupJobCreated { get { return ReadFlag("backupjobcreated"); } set { WriteFlag("backupjobcreated", value); } }
        public bool HasMonitorWindowBeenShown { get { return ReadFlag("monitorwindowshown"); } set { WriteFlag("monitorwindowshown", value); } }

        /// <summary>
        /// Date of the last system backup ("yyyy-MM-dd HH:mm:ss"); the monitor sets "new" while
        /// one runs.
        /// </summary>
        public string LastBackupDate { get { return ReadSetting("lastbackupdate"); } set { WriteSetting("lastbackupdate", value); } }

        /// <summary>
        /// Whole days since LastBackupDate, -1 when it holds no date.
        /// </summary>
        public int ElapsedBackupDays
        {
            get
            {
                DateTime last;
                if (!DateTime.TryParseExact(LastBackupDate, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out last))
                {
                    return -1;
                }
                return (DateTime.Today - last.Date).Days;
            }
        }

        public string StartupBootMenuItemId { get { return ReadSetting("bootmenuitemid"); } set { WriteSetting("bootmenuitemid", value); } }
        public string StartupBootMenuDevice { get { return ReadSetting("bootmenudevice"); } set { WriteSetting("bootmenudevice", value); } }
        public string SecureInternalId { get { return ReadSetting("secureinternalid"); } set { WriteSetting("secureinternalid", value); } }
        public bool SecureInternalEnable { get { return ReadFlag("secureinternalenable"); } set { WriteFlag("secureinternalenable", value); } }

        /// <summary>
        /// The publisher field of the publisher code; it picks the partner's trial links.
        /// </summary>
        public int PartnerId { get { return (int)(mPublisherCode.Code & 0xF); } }
        public bool IsCbsUi { get { return global::Shared.SkinSettingsAccess.IsCbsUi; } }

        /// <summary>
        /// Like the other brand flags, told by the about-box web link of the skin.
        /// </summary>
        public bool IsGarnovoUi
        {
            get
            {
                string link;
                return global::Shared.SkinSettingsAccess.resourceMap.TryGetValue("StringAboutBoxWebLink", out link) &&
                       link.IndexOf("garnovo", StringComparison.OrdinalIgnoreCase) != -1;
            }
        }
        #endregion
    }
}
