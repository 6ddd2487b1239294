/*
 * Builds file-system paths for the program's log files, XML settings files and database files, and
 * appends timestamped lines to one chosen log. The constructor fills a map from each LogFile value
 * to its file name, makes sure a Logs folder exists under the working directory, and then points
 * mCurrentLogPath at the log selected by its argument. LogText, LogError and LogVersion append to
 * that path while holding a mutex that every instance in the process shares. PurgeLogs reuses
 * GetLogPath to step through every mapped log and then restores the instance's own path. Most
 * paths are built from Environment.CurrentDirectory at the moment of the call, so they follow any
 * later change of working directory, and the database paths switch to
 * SiteLicenseConfig.Instance.DatabasePath whenever that value is not empty.
 */
using BackupUtilities.Shared;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
#pragma warning disable 1591

namespace BackupUtilities
{
    public class Logging : IDisposable
    {
        /// <summary>
        /// 1024 * 1024 * 20 = 20,971,520 bytes (20 MiB); when PurgeLogs is not told to purge
        /// everything, it deletes a log only if the log is strictly larger than this.
        /// </summary>
        const int LogMax = 1024 * 1024 * 20;
        /// <summary>
        /// Full path of the log this instance appends to; GetLogPath sets it, and PurgeLogs
        /// overwrites it while looping and restores it afterwards.
        /// </summary>
        protected string mCurrentLogPath;
        /// <summary>
        /// Static, so every construction overwrites it with the executing assembly's product name;
        /// it stays null until the first instance is built, and GetCommonAppPath, GetProductString
        /// and LogVersion all read it.
        /// </summary>
        private static string mProductString;

        /// <summary>
        /// Log file names that the Get...LogPath methods place under "&lt;working
        /// directory&gt;\Logs"; they are public, static and writable, so changing one changes every
        /// path built from it afterwards, including the paths PurgeLogs checks.
        /// </summary>
        public static string mBackupServerLogName = "BackupServer.log";
        public static string mBackupLogName = "Backup.log";
        public static string mTaskBarLogName = "TaskBarApp.log";
        public static string mMainAppLogName = "Settings.log";
        public static string mShadowCopyLogName = "ShadowCopy.log";
        public static string mSetupLogName = "Setup.log";
        public static string mScheduleLauncherLogName = "ScheduleLauncher.log";
        public static string mBackupOptionsLogName = "BackupOptions.log";
        public static string mBackupMonitorLogName = "BackupMonitor.log";
        public static string mBackupStatsLogName = "BackupStatistics.log";
        public static string mEncryptionLogName = "EncrptionEngine.log";
        public static string mCloudLogName = "CloudBackup.log";
        public static string mCloudBackupLogName = "CloudBackupEngine.log";
        public static string mFolderBrowserName = "FolderBrowser.log";
        public static string mDeviceListLogName = "DeviceList.log";
        public static string mFormatterLogName = "Formatter.log";
        public static string mBackupRegistryLogName = "BackupRegistry.log";
        public static string mRestoreDataLogName = "RestoreData.log";
        public static string mMessageWindowLogName = "MessageWindow.log";
        public static string mVhdManagerLogName = "VhdManager.log";
        public static string mUpdaterLogName = "Updater.log";
        public static string mActivateLogName = "Activate.log";
        public static string mPasswordPromptLogName = "PasswordPrompt.log";
        public static string mTest1LogName = "Test1.log";
        public static string mTest2LogName = "Test2.log";

        /// <summary>
        /// XML file names that are joined directly to the application or publisher folder, not to
        /// the Logs folder.
        /// </summary>
        public static string mBackupJobsName = "BackupJobs.xml";
        public static string mRestoreJobName = "RestoreJob.xml";
        public static string mWatcherListName = "WatcherList.xml";
        public static string mSmallDriveExclusionsName = "DriveExclusions.xml";
        public static string mExcludedFolderListName = "ExcludedFolderList.xml";
        public static string mExcludedDataListName = "ExcludedDataList.xml";
        public static string mDeviceListName = "DeviceList.xml";
        public static string mVhdListName = "VhdBackupList.xml";
        public static string mSoftwareSettingsName = "Settings.xml";
        public static string mPublisherSettingsName = "PublisherSettings.xml";

        public static string mCdpExtensionListName = "ExtensionList.xml";
        public static string mCdpExtensionListTempName = "ExtensionListTemp.xml";

        public static string mSkinSettingsName = "SkinSettings.resources";

        public static string mUpdateXmlName = "Update.xml";

        /// <summary>
        /// The "@" is a placeholder that GetPartitionListPath and GetUserPartitionListPath replace
        /// with a caller-supplied id.
        /// </summary>
        public static string mPartitionListName = "PartitionList - @.xml";
        public static string mUserPartitionListName = "PartitionList User - @.xml";

        /// <summary>
        /// Database file names; each Get...DatabasePath method chooses the folder on every call.
        /// </summary>
        public static string mTranactionDatabaseName = "Sql-Transaction.db3";
        public static string mScheduledDatabaseName = "Sql-Scheduled.db3";
        public static string mHistoryDatabaseName = "Sql-History.db3";
        public static string mHistoryCdpDatabaseName = "Sql-HistoryCdp.db3";
        public static string mBackupDatabaseName = "Sql-Backup.db3";
        public static string mPauseDatabaseName = "Sql-Pause.db3";
        public static string mErrorsDatabaseName = "Sql-Errors.db3";
        public static string mShadowErrorsDatabaseName = "Sql-ShadowErrors.db3";
        public static string mCloudErrorsDatabaseName = "Sql-CloudErrors.db3";

        public static string mReportsDatabaseName = "Sql-Reports.db3";

        /// <summary>
        /// One unnamed mutex shared by all instances in this process, held around each append and
        /// around the whole PurgeLogs loop so that a write never lands on a path PurgeLogs has
        /// swapped in; because it is unnamed, it does not coordinate separate processes.
        /// </summary>
        public static System.Threading.Mutex mLogLock = new System.Threading.Mutex();
        /// <summary>
        /// Per-instance map from each LogFile to its file name; only the constructor fills it, and
        /// PurgeLogs enumerates it. Dictionary.Add throws on a duplicate key, so each value can be
        /// added only once.
        /// </summary>
        private Dictionary<LogFile, string> mLog = new Dictionary<LogFile, string>();

        /// <summary>
        /// Set once when the type loads, by calling the native system-info API; GetAppPath compares
        /// it with X64.
        /// </summary>
        static Platform mSysPlatform = GetPlatform();

        /// <summary>
        /// Starts as whether a debugger was attached when the type loaded; the IsDebuggingActive
        /// setter can change it later.
        /// </summary>
        private static bool _isDebuggingActive = System.Diagnostics.Debugger.IsAttached;
        /// <summary>
        /// An 8-byte IntPtr means the current process is running as 64-bit, whatever the OS
        /// architecture.
        /// </summary>
        private static bool m64BitProcess = IntPtr.Size == 8;
        /// <summary>
        /// Cache for GetCommonAppPath; an empty string means the path has not been built yet.
        /// </summary>
        private static string commonAppPath = string.Empty;

        /// <summary>
        /// Values 1 to 25; each one has a name entry in the constructor and a case in GetLogPath,
        /// and the three must stay in step.
        /// </summary>
        public enum LogFile
        {
            Server = 1,
            Backup = 2,
            TaskBarApp = 3,
            MainApp = 4,
            Setup = 5,
            ShadowCopy = 6,
            ScheduleLauncher = 7,
            BackupMonitor = 8,
            BackupStats = 9,
            BackupOptions = 10,
            EncryptionEngine = 11,
            CloudBackup = 12,
            CloudBackupEngine = 13,
            FolderBrowser = 14,
            DeviceList = 15,
            Formatter = 16,
            BackupRegistry = 17,
            RestoreData = 18,
            MessageWindow = 19,
            VhdManager = 20,
            Test1 = 21,
            Test2 = 22,
            Updater = 23,
            Activate = 24,
            PasswordPrompt = 25
        }

        /// <summary>
        /// Operating-system architecture as GetPlatform reports it.
        /// </summary>
        public enum Platform
        {
            X86,
            X64,
            Unknown
        }

        /// <summary>
        /// Releases nothing: the instance owns no handle, and the mutex is static and shared.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        /// <summary>
        /// Also empty; the instance can be used after Dispose just as before.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Step order matters: the name map must be filled before PurgeLogs can use it, and the
        /// Logs folder is created before the first append, because AppendText creates a missing
        /// file but not a missing folder.
        /// </summary>
        public Logging(LogFile logFile)
        {
            // If the executing assembly has no AssemblyProductAttribute, GetCustomAttribute
            // returns null and reading Product throws, so the constructor fails before any other
            // step runs.
            mProductString = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                typeof(AssemblyProductAttribute), false)).Product;

            // Twenty-five entries, one for each LogFile value; PurgeLogs visits them in the
            // dictionary's enumeration order.
            mLog.Add(LogFile.Server, mBackupServerLogName);
            mLog.Add(LogFile.Backup, mBackupLogName);
            mLog.Add(LogFile.TaskBarApp, mTaskBarLogName);
            mLog.Add(LogFile.MainApp, mMainAppLogName);
            mLog.Add(LogFile.Setup, mSetupLogName);
            mLog.Add(LogFile.ShadowCopy, mShadowCopyLogName);
            mLog.Add(LogFile.ScheduleLauncher, mScheduleLauncherLogName);
            mLog.Add(LogFile.BackupMonitor, mBackupMonitorLogName);
            mLog.Add(LogFile.BackupStats, mBackupStatsLogName);
            mLog.Add(LogFile.BackupOptions, mBackupOptionsLogName);
            mLog.Add(LogFile.EncryptionEngine, mEncryptionLogName);
            mLog.Add(LogFile.CloudBackup, mCloudLogName);
            mLog.Add(LogFile.CloudBackupEngine, mCloudBackupLogName);
            mLog.Add(LogFile.FolderBrowser, mFolderBrowserName);
            mLog.Add(LogFile.DeviceList, mDeviceListLogName);
            mLog.Add(LogFile.Formatter, mFormatterLogName);
            mLog.Add(LogFile.BackupRegistry, mBackupRegistryLogName);
            mLog.Add(LogFile.RestoreData, mRestoreDataLogName);
            mLog.Add(LogFile.MessageWindow, mMessageWindowLogName);
            mLog.Add(LogFile.VhdManager, mVhdManagerLogName);
            mLog.Add(LogFile.Test1, mTest1LogName);
            mLog.Add(LogFile.Test2, mTest2LogName);
            mLog.Add(LogFile.Updater, mUpdaterLogName);
            mLog.Add(LogFile.Activate, mActivateLogName);
            mLog.Add(LogFile.PasswordPrompt, mPasswordPromptLogName);

            // Uses GetAppPath(false), the plain working directory, which matches the folder every
            // Get...LogPath method builds on.
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(GetAppPath(false) + "\\Logs"))
            {
                Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(GetAppPath(false) + "\\Logs");
            }

            // Picks this instance's target log; an undefined enum value leaves mCurrentLogPath
            // null.
            GetLogPath(logFile);
        }

        /// <summary>
        /// Maps a LogFile to its full path and stores the result in mCurrentLogPath instead of
        /// returning it; for example, LogFile.Backup with working directory C:\App gives
        /// "C:\App\Logs\Backup.log". A value that no case matches leaves the field unchanged.
        /// </summary>
        public void GetLogPath(LogFile logFile)
        {
            switch (logFile)
            {
                case LogFile.Server:
                    mCurrentLogPath = GetServerLogPath();
                    break;
                case LogFile.Backup:
                    mCurrentLogPath = GetBackupLogPath();
                    break;
                case LogFile.TaskBarApp:
                    mCurrentLogPath = GetTaskBarLogPath();
                    break;
                case LogFile.MainApp:
                    mCurrentLogPath = GetMainAppLogPath();
                    break;
                case LogFile.Setup:
                    mCurrentLogPath = GetSetupLogPath();
                    break;
                case LogFile.ShadowCopy:
                    mCurrentLogPath = GetShadowCopyLogPath();
                    break;
                case LogFile.ScheduleLauncher:
                    mCurrentLogPath = GetScheduleLauncherLogPath();
                    break;
                case LogFile.BackupMonitor:
                    mCurrentLogPath = GetBackupMonitorLogPath();
                    break;
                case LogFile.BackupStats:
                    mCurrentLogPath = GetBackupStatsLogPath();
                    break;
                case LogFile.EncryptionEngine:
                    mCurrentLogPath = GetEncryptionLogPath();
                    break;
                case LogFile.CloudBackup:
                    mCurrentLogPath = GetCloudLogPath();
                    break;
                case LogFile.CloudBackupEngine:
                    mCurrentLogPath = GetCloudBackupLogPath();
                    break;
                case LogFile.FolderBrowser:
                    mCurrentLogPath = GetFolderBrowserLogPath();
                    break;
                case LogFile.BackupOptions:
                    mCurrentLogPath = GetBackupOptionsLogPath();
                    break;
                case LogFile.DeviceList:
                    mCurrentLogPath = GetDeviceListLogPath();
                    break;
                case LogFile.Formatter:
                    mCurrentLogPath = GetFormatterLogPath();
                    break;
                case LogFile.BackupRegistry:
                    mCurrentLogPath = GetBackupRegistryLogPath();
                    break;
                case LogFile.RestoreData:
                    mCurrentLogPath = GetRestoreDataLogPath();
                    break;
                case LogFile.MessageWindow:
                    mCurrentLogPath = GetMessageWindowLogPath();
                    break;
                case LogFile.VhdManager:
                    mCurrentLogPath = GetVhdManagerLogPath();
                    break;
                case LogFile.Test1:
                    mCurrentLogPath = GetTest1LogPath();
                    break;
                case LogFile.Test2:
                    mCurrentLogPath = GetTest2LogPath();
                    break;
                case LogFile.Updater:
                    mCurrentLogPath = GetUpdaterLogPath();
                    break;
                case LogFile.Activate:
                    mCurrentLogPath = GetActivateLogPath();
                    break;
                case LogFile.PasswordPrompt:
                    mCurrentLogPath = GetPasswordPromptLogPath();
                    break;
            }
        }

        /// <summary>
        /// Deletes every mapped log that exists when purgeAll is true, and otherwise only the logs
        /// over LogMax; for example, a 25 MB Backup.log is deleted and a 5 MB one is kept. Log
        /// names that are not in the map are never touched.
        /// </summary>
        public void PurgeLogs(bool purgeAll)
        {
            mLogLock.WaitOne();
            // Saved because each GetLogPath call in the loop overwrites the field this instance
            // writes to.
            string tempLogPath = mCurrentLogPath;

            try
            {
                foreach (var file in mLog)
                {
                    // Reuses GetLogPath to turn the key into a path, which changes mCurrentLogPath
                    // as a side effect.
                    GetLogPath(file.Key);

                    if (Alphaleonis.Win32.Filesystem.File.Exists(mCurrentLogPath))
                    {
                        // Size is read only when the file exists and purgeAll is false, because ||
                        // short-circuits.
                        if (purgeAll || new Alphaleonis.Win32.Filesystem.FileInfo(mCurrentLogPath).Length > LogMax)
                        {
                            Alphaleonis.Win32.Filesystem.File.Delete(mCurrentLogPath);
                        }
                    }
                }
            }
            catch (Exception emsg)
            {
                // Any exception from a check or a delete ends the loop early and leaves the
                // remaining logs unchecked; the message is read and dropped, and the finally block
                // still runs.
                _ = emsg.Message;
            }
            finally
            {
                // Restored before the mutex is released, so the next append from this instance
                // goes to its own log again.
                mCurrentLogPath = tempLogPath;
                mLogLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Managed copy of the native SYSTEM_INFO structure passed by reference to
        /// GetNativeSystemInfo; its field order and types set the memory layout, so they must not
        /// be reordered.
        /// </summary>
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        /// <summary>
        /// Architecture codes compared with wProcessorArchitecture; GetPlatform has no case for
        /// IA64, so IA64 falls to Unknown.
        /// </summary>
        internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF;

        /// <summary>
        /// GetNativeSystemInfo reports the machine's real architecture even to a 32-bit process
        /// running under WOW64, unlike GetSystemInfo.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Only the INTEL code maps to X86 and only the AMD64 code maps to X64; IA64 and every
        /// other code give Unknown.
        /// </summary>
        public static Platform GetPlatform()
        {
            Platform platform = Platform.Unknown;

            SYSTEM_INFO systemInfo = new SYSTEM_INFO();
            GetNativeSystemInfo(ref systemInfo);

            switch (systemInfo.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_INTEL:
                    platform = Platform.X86;
                    break;
                case PROCESSOR_ARCHITECTURE_AMD64:
                    platform = Platform.X64;
                    break;
                default:
                    platform = Platform.Unknown;
                    break;
            }

            return platform;
        }

        /// <summary>
        /// IsDetailedLogging decides whether LogText writes anything; LogError and LogVersion
        /// ignore it.
        /// </summary>
        public static bool IsDetailedLogging { get; set; }
        public static bool IsDetailedLoggingLevel2 { get; set; }

        /// <summary>
        /// Settable copy of the debugger flag captured at type load; setting it has no effect on
        /// the debugger.
        /// </summary>
        public static bool IsDebuggingActive
        {
            get
            {
                return _isDebuggingActive;
            }
            set
            {
                _isDebuggingActive = value;
            }
        }

        /// <summary>
        /// Fixed for the life of the process, because the pointer size cannot change.
        /// </summary>
        public static bool Is64BitProcess
        {
            get
            {
                return m64BitProcess;
            }
        }

        /// <summary>
        /// Built on first access as "&lt;common application data folder&gt;\&lt;product name&gt;",
        /// created on disk if missing, and cached; it depends on mProductString, so it should first
        /// be read after a Logging has been constructed, and later changes to the product name do
        /// not affect the cached value.
        /// </summary>
        public static string GetCommonAppPath
        {
            get
            {
                if (commonAppPath == string.Empty)
                {
                    commonAppPath = BackupUtilities.Shared.GetSpecialFolderPath.GetCommonAppDataFolder() + "\\" + mProductString;

                    if (!Alphaleonis.Win32.Filesystem.Directory.Exists(commonAppPath))
                    {
                        Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(commonAppPath);
                    }
                }

                return commonAppPath;
            }
        }

        /// <summary>
        /// Drops the last segment of GetAppPath(true); for example, C:\A\B\C becomes C:\A\B. If the
        /// path contains no backslash, LastIndexOf returns -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetPublisherPath()
        {
            string appPath = GetAppPath(true);

            return appPath.Substring(0, appPath.LastIndexOf('\\'));
        }

        /// <summary>
        /// The folder the programs run from, the same as GetAppPath(false).
        /// </summary>
        public static string GetAppPath()
        {
            return GetAppPath(false);
        }

        /// <summary>
        /// The root flag matters only when both the OS and the process are 64-bit; then the parent
        /// of the working directory is returned, so C:\App\Sub becomes C:\App. In every other case
        /// the working directory is returned as it is.
        /// </summary>
        public static string GetAppPath(bool root)
        {
            if ((root && mSysPlatform == Platform.X64 && m64BitProcess))
            {
                return Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(Environment.CurrentDirectory);
            }

            return Environment.CurrentDirectory;
        }

        public static string GetUserBackupPath()
        {
            string appPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            appPath = appPath.Substring(0, appPath.LastIndexOf("\\")) + "\\Backups";
            return appPath;
        }

        /// <summary>
        /// Every log path follows the same pattern, "&lt;working directory&gt;\Logs\&lt;name&gt;";
        /// none of these methods creates the folder, which the constructor does.
        /// </summary>
        public static string GetServerLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mBackupServerLogName;
        }

        public static string GetBackupLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mBackupLogName;
        }

        public static string GetTaskBarLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mTaskBarLogName;
        }

        public static string GetMainAppLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mMainAppLogName;
        }

        public static string GetShadowCopyLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mShadowCopyLogName;
        }

        public static string GetScheduleLauncherLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mScheduleLauncherLogName;
        }

        public static string GetBackupMonitorLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mBackupMonitorLogName;
        }

        public static string GetBackupStatsLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mBackupStatsLogName;
        }

        public static string GetBackupOptionsLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mBackupOptionsLogName;
        }

        public static string GetEncryptionLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mEncryptionLogName;
        }

        public static string GetCloudLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mCloudLogName;
        }

        public static string GetCloudBackupLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mCloudBackupLogName;
        }

        public static string GetFolderBrowserLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mFolderBrowserName;
        }

        public static string GetDeviceListLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mDeviceListLogName;
        }

        public static string GetFormatterLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mFormatterLogName;
        }

        public static string GetBackupRegistryLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mBackupRegistryLogName;
        }

        public static string GetRestoreDataLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mRestoreDataLogName;
        }

        public static string GetMessageWindowLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mMessageWindowLogName;
        }

        public static string GetUpdaterLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mUpdaterLogName;
        }

        public static string GetActivateLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mActivateLogName;
        }

        public static string GetPasswordPromptLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mPasswordPromptLogName;
        }

        /// <summary>
        /// Placed in the publisher folder, one level above the root path, rather than in the
        /// working directory.
        /// </summary>
        public static string GetUpdateXmlPath()
        {
            return GetPublisherPath() + @"\" + mUpdateXmlName;
        }

        public static string GetVhdManagerLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mVhdManagerLogName;
        }

        public static string GetTest1LogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mTest1LogName;
        }

        public static string GetTest2LogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mTest2LogName;
        }

        public static string GetSetupLogPath()
        {
            return GetAppPath(false) + @"\Logs\" + mSetupLogName;
        }

        /// <summary>
        /// The XML lists sit directly in the working directory, next to the Logs folder rather than
        /// inside it.
        /// </summary>
        public static string GetBackupJobsPath()
        {
            return GetAppPath(false) + @"\" + mBackupJobsName;
        }

        public static string GetRestoreJobPath()
        {
            return GetAppPath(false) + @"\" + mRestoreJobName;
        }

        public static string GetWatcherListPath()
        {
            return GetAppPath(false) + @"\" + mWatcherListName;
        }

        public static string GetSmallDriveExclusionsPath()
        {
            return GetAppPath(false) + @"\" + mSmallDriveExclusionsName;
        }

        public static string GetExcludedFolderListPath()
        {
            return GetAppPath(false) + @"\" + mExcludedFolderListName;
        }

        public static string GetExcludedDataListPath()
        {
            return GetAppPath(false) + @"\" + mExcludedDataListName;
        }

        public static string GetDeviceListPath()
        {
            return GetAppPath(false) + @"\" + mDeviceListName;
        }

        /// <summary>
        /// Starts from the root path and appends "\..\", leaving the ".." unresolved in the string;
        /// for example, on a 64-bit process with working directory C:\A\B\C, the result is
        /// C:\A\B\..\DeviceList.xml, which the file system resolves to C:\A\DeviceList.xml.
        /// </summary>
        public static string GetRansomwareDeviceListPath()
        {
            return GetAppPath(true) + @"\..\" + mDeviceListName;
        }

        public static string GetVhdListPath()
        {
            return GetAppPath(false) + @"\" + mVhdListName;
        }

        public static string GetCdpExtensionListPath()
        {
            return GetAppPath(false) + @"\" + mCdpExtensionListName;
        }

        public static string GetCdpExtensionListTempPath()
        {
            return GetAppPath(false) + @"\" + mCdpExtensionListTempName;
        }
        
        /// <summary>
        /// Unlike most XML files, this one uses the root path, so on a 64-bit process it sits one
        /// level above the working directory.
        /// </summary>
        public static string GetSoftwareSettingsPath()
        {
            return GetAppPath(true) + @"\" + mSoftwareSettingsName;
        }

        public static string GetPublisherSettingsPath()
        {
            return GetPublisherPath() + @"\" + mPublisherSettingsName;
        }

        public static string GetSkinSettingsPath()
        {
            return GetAppPath(false) + @"\" + mSkinSettingsName;
        }

        /// <summary>
        /// Searches for a boot-image location in three steps and returns the first hit, or an empty
        /// string if all three fail. The first step runs only when the entry assembly's full name
        /// contains the given marker, and it checks a fixed folder on the drive that holds the
        /// Windows folder. The second step checks an ISO folder under the root path. The third step
        /// checks each ready optical drive for BOOT\ETFSBOOT.COM.
        /// </summary>
        public static string GetWinPeIsoPath()
        {
            if (System.Reflection.Assembly.GetEntryAssembly().FullName.Contains("FlashDriveInstaller"))
            {
                // Character 0 of the Windows folder path is its drive letter, so "C" from
                // C:\Windows gives a path beginning "C:\".
                if (Alphaleonis.Win32.Filesystem.Directory.Exists(Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)[0].ToString() + ":\\ZendeRex\\Media"))
                {
                    return Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)[0].ToString() + ":\\ZendeRex\\Media";
                }
            }

            if (Alphaleonis.Win32.Filesystem.Directory.Exists(GetAppPath(true) + @"\ISO"))
            {
                return GetAppPath(true) + @"\ISO";
            }

            foreach (Alphaleonis.Win32.Filesystem.DriveInfo drive in Alphaleonis.Win32.Filesystem.DriveInfo.GetDrives())
            {
                // RootDirectory already ends in a backslash, so D:\ plus the relative name gives
                // D:\BOOT\ETFSBOOT.COM; the value returned at this step keeps that trailing
                // backslash, unlike the results of the other two steps.
                if (drive.IsReady && drive.DriveType == System.IO.DriveType.CDRom && Alphaleonis.Win32.Filesystem.File.Exists(drive.RootDirectory + @"BOOT\ETFSBOOT.COM"))
                {
                    return drive.RootDirectory.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces every "@" in the template with id; for example, id "5" gives "&lt;working
        /// directory&gt;\PartitionList - 5.xml". The id is inserted without any checking.
        /// </summary>
        public static string GetPartitionListPath(string id)
        {
            return GetAppPath(false) + @"\" + mPartitionListName.Replace("@", id);
        }

        public static string GetUserPartitionListPath(string id)
        {
            return GetAppPath(false) + @"\" + mUserPartitionListName.Replace("@", id);
        }

        /// <summary>
        /// Uses the root path, so on a 64-bit process the guide is looked up one level above the
        /// working directory.
        /// </summary>
        public static string GetDisasterGuidePath()
        {
            return GetAppPath(true) + @"\DisasterRecoveryGuide.pdf";
        }

        /// <summary>
        /// Each database path uses SiteLicenseConfig.Instance.DatabasePath when it is not empty and
        /// otherwise the working directory; the config is read again on every call, so a change to
        /// it takes effect on the next call.
        /// </summary>
        public static string GetTransDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mTranactionDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mTranactionDatabaseName;
            }
        }

        public static string GetScheduledDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mScheduledDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mScheduledDatabaseName;
            }
        }

        public static string GetHistoryDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mHistoryDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mHistoryDatabaseName;
            }
        }

        public static string GetHistoryCdpDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mHistoryCdpDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mHistoryCdpDatabaseName;
            }
        }

        public static string GetBackupDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mBackupDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mBackupDatabaseName;
            }
        }

        public static string GetPauseDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mPauseDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mPauseDatabaseName;
            }
        }

        public static string GetErrorDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mErrorsDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mErrorsDatabaseName;
            }
        }

        public static string GetShadowErrorsDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mShadowErrorsDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mShadowErrorsDatabaseName;
            }
        }

        public static string GetCloudErrorsDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mCloudErrorsDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mCloudErrorsDatabaseName;
            }
        }

        public static string GetReportsDatabasePath()
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\" + mReportsDatabaseName;
            }
            else
            {
                return GetAppPath(false) + @"\" + mReportsDatabaseName;
            }
        }

        /// <summary>
        /// The file name is built per job; for example, jobId "7" gives "SqlVersions-7.db3" in
        /// whichever folder the config rule selects.
        /// </summary>
        public static string GetVersionsDatabasePath(string jobId)
        {
            if (SiteLicenseConfig.Instance.DatabasePath != string.Empty)
            {
                return SiteLicenseConfig.Instance.DatabasePath + @"\SqlVersions-" + jobId + ".db3";
            }
            else
            {
                return GetAppPath(false) + @"\SqlVersions-" + jobId + ".db3";
            }
        }

        /// <summary>
        /// Reading GetCommonAppPath here may create the common application data folder on first
        /// use.
        /// </summary>
        public static string GetCloudRootDatabasePath()
        {
            return Logging.GetCommonAppPath + @"\root.db3";
        }

        /// <summary>
        /// Null until the first Logging instance has been constructed.
        /// </summary>
        public static string GetProductString
        {
            get { return mProductString; }
        }

        /// <summary>
        /// Writes nothing and gives no signal when detailed logging is off.
        /// </summary>
        public void LogText(string text)
        {
            if (Logging.IsDetailedLogging)
            {
                LogTextLocked(text);
            }
        }

        /// <summary>
        /// Appends one line of the form "MM:DD:YYYY-&gt;HH:MM:SS  text" to mCurrentLogPath,
        /// creating the file if it is missing; any failure to open or write is caught and dropped,
        /// so callers never see an exception from here.
        /// </summary>
        private void LogTextLocked(string text)
        {
            try
            {
                mLogLock.WaitOne();

                // The using block disposes the writer before the finally runs, so the line is
                // flushed to disk before the mutex is released.
                using (System.IO.StreamWriter sw = Alphaleonis.Win32.Filesystem.File.AppendText(mCurrentLogPath))
                {
                    if (sw != null)
                    {
                        string timeStr = GetTime();
                        string logStr = timeStr + "  " + text;

                        sw.WriteLine(logStr);
                    }
                }
            }
            catch (Exception emsg)
            {
                _ = emsg.Message;
            }
            finally
            {
                mLogLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Always writes, whatever the value of IsDetailedLogging.
        /// </summary>
        public void LogError(string text)
        {
            LogTextLocked(text);
        }

        /// <summary>
        /// Builds the local timestamp with month, day and year separated by colons, then "-&gt;",
        /// then hour, minute and second; each part below 10 gets a leading zero. For example, month
        /// 3, day 5, 09:07:03 gives "03:05:&lt;year&gt;-&gt;09:07:03".
        /// </summary>
        public string GetTime()
        {
            string logStr = "";
            int month = System.DateTime.Now.Month;
            int day = System.DateTime.Now.Day;
            int year = System.DateTime.Now.Year;
            int hour = System.DateTime.Now.Hour;
            int minute = System.DateTime.Now.Minute;
            int second = System.DateTime.Now.Second;

            logStr = logStr + ((month < 10) ? "0" + month.ToString() : month.ToString());
            logStr = logStr + ":" + ((day < 10) ? "0" + day.ToString() : day.ToString());
            // A four-digit year is never below 10, so no zero is added to it.
            logStr = logStr + ":" + ((year < 10) ? "0" + year.ToString() : year.ToString());
            logStr = logStr + "->";
            logStr = logStr + ((hour < 10) ? "0" + hour.ToString() : hour.ToString());
            logStr = logStr + ":" + ((minute < 10) ? "0" + minute.ToString() : minute.ToString());
            logStr = logStr + ":" + ((second < 10) ? "0" + second.ToString() : second.ToString());

            return logStr;
        }

        public void LogVersion()
        {
            try
            {
                mLogLock.WaitOne();
                using (System.IO.StreamWriter sw = Alphaleonis.Win32.Filesystem.File.AppendText(mCurrentLogPath))
                {
                    string Copyright = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                        typeof(AssemblyCopyrightAttribute), false)).Copyright;

                    string version = Assembly.GetEntryAssembly().GetName().Version.ToString();

                    sw.WriteLine(GetTime());
                    sw.WriteLine(GetTime() + "  " + mProductString + " " + Copyright + " - " + version);
                    sw.WriteLine(GetTime());
                }
            }
            catch (Exception emsg)
            {
                // Errors are dropped as in LogTextLocked, and the finally block still releases the
                // shared mutex.
                _ = emsg.Message;
            }
            finally
            {
                mLogLock.ReleaseMutex();
            }
        }
    }
}
