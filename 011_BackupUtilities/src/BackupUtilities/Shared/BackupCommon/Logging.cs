/*
 * Gives the backup programs one place to build the paths of their log files, XML settings files
 * and SQLite databases, and writes timestamped lines to one chosen log file. Most paths start from
 * the process's current directory through GetAppPath. The database paths switch to
 * SiteLicenseConfig.Instance.DatabasePath when that is non-empty. The constructor records the
 * product name, lists every log kind in mLog, ensures the Logs folder exists and calls GetLogPath
 * to choose mCurrentLogPath. LogText, LogError, LogVersion and PurgeLogs then use that path under
 * the shared mLogLock mutex. GetCommonAppPath and GetProductString use the static product name, so
 * a Logging must be constructed before they are called.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using BackupUtilities.Shared;
using BackupUtilities.Shared.BackupCommon;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
namespace BackupUtilities.Shared.BackupCommon
{
	public class Logging : IDisposable
	{
		/// <summary>
		/// 20 × 1024 × 1024 bytes; when PurgeLogs is not purging everything, it deletes only log
		/// files longer than this.
		/// </summary>
		private const int LogMax = 20971520; // 20 MB
		/// <summary>
		/// The file that LogTextLocked and LogVersion append to; GetLogPath sets it, and PurgeLogs
		/// changes it for a while and then puts it back.
		/// </summary>
		protected string mCurrentLogPath;
		/// <summary>
		/// Static, so every instance shares it, and the most recently constructed Logging sets its
		/// value.
		/// </summary>
		private static string mProductString;

		/// <summary>
		/// Values that Win32 puts in wProcessorArchitecture; GetPlatform maps only INTEL and AMD64,
		/// so IA64 and any other value become Platform.Unknown.
		/// </summary>
		internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
		internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
		internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
		internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF;

		/// <summary>
		/// Marshaled field by field into the Win32 SYSTEM_INFO, so the field order and types must
		/// stay as declared or GetNativeSystemInfo will fill in the wrong fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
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
		/// GetNativeSystemInfo reports the machine's real architecture, even when a 32-bit process
		/// runs under WOW64 on 64-bit Windows.
		/// </summary>
		[DllImport("kernel32.dll")]
		internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		// This method is required by the IDisposable interface.
		void IDisposable.Dispose()
		{
		}

		/// <summary>
		/// Does nothing because the class holds no per-instance resource; the static mutex stays
		/// alive, and a call made through IDisposable goes to the explicit implementation above.
		/// </summary>
		public void Dispose()
		{
		}

		public enum Platform
		{
			X86 = 0,
			X64,
			Unknown
		};

		/// <summary>
		/// Numbering starts at 1; each value that has an entry in mLog and a case in GetLogPath
		/// maps to its own file name below.
		/// </summary>
		public enum LogFile
		{
			Server = 1,
			Backup,
			TaskBarApp,
			MainApp,
			Setup,
			ShadowCopy,
			ScheduleLauncher,
			BackupMonitor,
			BackupStats,
			BackupOptions,
			EncryptionEngine,
			CloudBackup,
			CloudBackupEngine,
			FolderBrowser,
			DeviceList,
			Formatter,
			BackupRegistry,
			RestoreData,
			MessageWindow,
			VhdManager,
			Updater,
			Activate,
		}

		/// <summary>
		/// Bare file names; the Get...LogPath methods join each one to "&lt;current
		/// directory&gt;\Logs\".
		/// </summary>
		public static string mBackupServerLogName = @"BackupServer.log";
		public static string mBackupLogName = @"Backup.log";
		public static string mTaskBarLogName = @"TaskBarApp.log";
		public static string mMainAppLogName = @"Settings.log";
		public static string mShadowCopyLogName = @"ShadowCopy.log";
		public static string mSetupLogName = @"Setup.log";
		public static string mScheduleLauncherLogName = @"ScheduleLauncher.log";
		public static string mBackupOptionsLogName = @"BackupOptions.log";
		public static string mBackupMonitorLogName = @"BackupMonitor.log";
		public static string mBackupStatsLogName = @"BackupStatistics.log";
		public static string mEncryptionLogName = @"EncrptionEngine.log";
		public static string mCloudLogName = @"CloudBackup.log";
		public static string mCloudBackupLogName = @"CloudBackupEngine.log";
		public static string mFolderBrowserName = @"FolderBrowser.log";

		public static string mDeviceListLogName = @"DeviceList.log";
		public static string mFormatterLogName = @"Formatter.log";
		public static string mBackupRegistryLogName = @"BackupRegistry.log";
		public static string mRestoreDataLogName = @"RestoreData.log";
		public static string mVhdManagerLogName = @"VhdManager.log";
		public static string mUpdaterLogName = @"Updater.log";
		public static string mActivateLogName = @"Activate.log";

		/// <summary>
		/// Joined straight to the application folder, except Settings.xml, which uses the root
		/// folder, and PublisherSettings.xml, which uses the publisher folder.
		/// </summary>
		public static string mBackupJobsName = @"BackupJobs.xml";
		public static string mRestoreJobName = @"RestoreJob.xml";
		public static string mWatcherListName = @"WatcherList.xml";
		public static string mSmallDriveExclusionsName = @"DriveExclusions.xml";
		public static string mExcludedFolderListName = @"ExcludedFolderList.xml";
		public static string mExcludedDataListName = @"ExcludedDataList.xml";
		public static string mDeviceListName = @"DeviceList.xml";
		public static string mVhdListName = @"VhdBackupList.xml";
		public static string mSoftwareSettingsName = @"Settings.xml";
		public static string mPublisherSettingsName = @"PublisherSettings.xml";
		public static string mCdpExtensionListName = @"ExtensionList.xml";
		public static string mCdpExtensionListTempName = @"ExtensionListTemp.xml";
		public static string mSkinSettingsName = @"SkinSettings.resources";
		/// <summary>
		/// The '@' in these two names stands for a place that GetPartitionListPath and
		/// GetUserPartitionListPath fill with an id.
		/// </summary>
		public static string mPartitionListName = @"PartitionList - @.xml";
		public static string mUserPartitionListName = @"PartitionList User - @.xml";

		public static string mUpdateXmlName = @"Update.xml";

		/// <summary>
		/// Each database name goes under SiteLicenseConfig.Instance.DatabasePath when that is
		/// non-empty, and under the application folder otherwise.
		/// </summary>
		public static string mTranactionDatabaseName = @"Sql-Transaction.db3";
		public static string mScheduledDatabaseName = @"Sql-Scheduled.db3";
		public static string mHistoryDatabaseName = @"Sql-History.db3";
		public static string mHistoryCdpDatabaseName = @"Sql-HistoryCdp.db3";
		public static string mBackupDatabaseName = @"Sql-Backup.db3";
		public static string mPauseDatabaseName = @"Sql-Pause.db3";
		public static string mErrorsDatabaseName = @"Sql-Errors.db3";
		public static string mShadowErrorsDatabaseName = @"Sql-ShadowErrors.db3";
		public static string mCloudErrorsDatabaseName = @"Sql-CloudErrors.db3";
		public static string mReportsDatabaseName = @"Sql-Reports.db3";

		/// <summary>
		/// Unnamed and not owned at first, so it orders threads only inside this process; the
		/// thread that calls WaitOne must be the one that calls ReleaseMutex.
		/// </summary>
		public static Mutex mLogLock = new Mutex(false);

		/// <summary>
		/// Only LogText checks this; LogError and LogVersion write whatever its value.
		/// </summary>
		public static bool IsDetailedLogging { get; set; } = false;
		public static bool IsDetailedLoggingLevel2 { get; set; } = false;

		/// <summary>
		/// Lists each log kind with its file name; only PurgeLogs reads it, to walk through every
		/// log file.
		/// </summary>
		private Dictionary<LogFile, string> mLog = new Dictionary<LogFile, string>();
		/// <summary>
		/// Worked out once when the type is initialized, through the P/Invoke call in GetPlatform.
		/// </summary>
		private static Platform mSysPlatform = GetPlatform();

		/// <summary>
		/// Read once when the type is initialized, so a debugger attached later is not seen.
		/// </summary>
		private static readonly bool _isDebuggingActive = Debugger.IsAttached;
		/// <summary>
		/// IntPtr is 8 bytes only in a 64-bit process.
		/// </summary>
		private static bool m64BitProcess = (IntPtr.Size == 8);

		public Logging(LogFile logFile)
		{
			// Reads the product attribute of the assembly that holds this class; if that attribute
			// is missing, GetCustomAttribute returns null and reading .Product throws.
			mProductString = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;

			// List logging files
			mLog.Add(LogFile.Server, mBackupServerLogName);
			// Dictionary.Add throws on a duplicate key, so each log kind may be added only once
			// per instance.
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
			mLog.Add(LogFile.VhdManager, mVhdManagerLogName);
			mLog.Add(LogFile.Updater, mUpdaterLogName);
			mLog.Add(LogFile.Activate, mActivateLogName);

			// Log files go into this folder, so it is created here before any append can target
			// it; the static path getters never create it themselves.
			if (!Directory.Exists(GetAppPath(false) + @"\Logs"))
			{
				Directory.CreateDirectory(GetAppPath(false) + @"\Logs");
			}

			// Sets the target file for this instance; the constructor returns nothing else.
			GetLogPath(logFile);
		}

		/// <summary>
		/// Stores its result in mCurrentLogPath and returns nothing; a value with no case leaves
		/// the previous path in place.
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
				case LogFile.VhdManager:
					mCurrentLogPath = GetVhdManagerLogPath();
					break;
				case LogFile.Updater:
					mCurrentLogPath = GetUpdaterLogPath();
					break;
				case LogFile.Activate:
					mCurrentLogPath = GetActivateLogPath();
					break;
			}
		}

		/// <summary>
		/// Holds the mutex for the whole loop so that no append in this process can run while files
		/// are deleted. With purgeAll false, a 25 MB Backup.log is deleted and a 5 MB one is kept.
		/// The first exception ends the loop, so later files are left unchecked. The finally block
		/// restores the caller's target path in every case.
		/// </summary>
		public void PurgeLogs(bool purgeAll)
		{
			mLogLock.WaitOne();

			var current = mCurrentLogPath;

			try
			{
				foreach (KeyValuePair<LogFile, string> item in mLog)
				{
					GetLogPath(item.Key);

					if (File.Exists(mCurrentLogPath))
					{
						if (purgeAll || new FileInfo(mCurrentLogPath).Length > LogMax)
						{
							File.Delete(mCurrentLogPath);
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				mCurrentLogPath = current;
				mLogLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// Maps the native processor architecture to Platform, as described at the constants above.
		/// </summary>
		public static Platform GetPlatform()
		{
			Platform result = Platform.Unknown;

			var sysInfo = new SYSTEM_INFO();
			GetNativeSystemInfo(ref sysInfo);

			var procInfo = sysInfo.wProcessorArchitecture;

			switch (procInfo)
			{
				case PROCESSOR_ARCHITECTURE_INTEL:
					result = Platform.X86;
					break;
				case PROCESSOR_ARCHITECTURE_AMD64:
					result = Platform.X64;
					break;
				default:
					result = Platform.Unknown;
					break;
			}

			return result;
		}

		public static bool IsDebuggingActive => _isDebuggingActive;

		public static bool Is64BitProcess => m64BitProcess;

		/// <summary>
		/// Holds the result of the first GetCommonAppPath call, which later calls reuse.
		/// </summary>
		private static string commonAppPath = string.Empty;

		/// <summary>
		/// The machine-wide application-data folder plus the product name, created on first use; it
		/// depends on mProductString, which the constructor sets.
		/// </summary>
		public static string GetCommonAppPath
		{
			get
			{
				if (commonAppPath == string.Empty)
				{
					commonAppPath = GetSpecialFolderPath.GetCommonAppDataFolder() + @"\" + mProductString;

					if (!Directory.Exists(commonAppPath))
					{
						Directory.CreateDirectory(commonAppPath);
					}
				}

				return commonAppPath;
			}
		}

		/// <summary>
		/// Cuts the last segment from the root path: a root of "C:\Apps\Pub\Product" gives
		/// "C:\Apps\Pub". A path with no backslash makes LastIndexOf return -1, and Substring then
		/// throws.
		/// </summary>
		public static string GetPublisherPath()
		{
			var result = GetAppPath(true);

			return result.Substring(0, result.LastIndexOf('\\'));
		}

		/// <summary>
		/// With root true on 64-bit Windows in a 64-bit process, returns the parent of the current
		/// directory: "C:\Apps\Product\x64" gives "C:\Apps\Product". In every other case it returns
		/// the current directory itself, so changing the working directory moves every path built
		/// from this method.
		/// </summary>
		public static string GetAppPath(bool root)
		{
			if (root && mSysPlatform == Platform.X64 && m64BitProcess)
			{
				return Path.GetDirectoryName(Environment.CurrentDirectory);
			}
			else
			{
				return Environment.CurrentDirectory;
			}
		}

		public static string GetUserBackupPath()
		{
			var result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			result = result.Substring(0, result.LastIndexOf(@"\")) + @"\Backups";

			return result;
		}

		/// <summary>
		/// This getter and the log getters below it are static and need no instance; each joins the
		/// application folder, "\Logs\" and one name.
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

		public static string GetVhdManagerLogPath()
		{
			return GetAppPath(false) + @"\Logs\" + mVhdManagerLogName;
		}

		public static string GetUpdaterLogPath()
		{
			return GetAppPath(false) + @"\Logs\" + mUpdaterLogName;
		}

		public static string GetActivateLogPath()
		{
			return GetAppPath(false) + @"\Logs\" + mActivateLogName;
		}

		public static string GetSetupLogPath()
		{
			return GetAppPath(false) + @"\Logs\" + mSetupLogName;
		}

		/// <summary>
		/// These getters place XML files straight in the application folder, not in Logs.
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
		/// Adds a literal "..\" to the root path instead of resolving it, so Windows moves one
		/// level up only when the path is opened.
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
		/// The publisher folder is one level above the root, as GetPublisherPath builds it.
		/// </summary>
		public static string GetUpdateXmlPath()
		{
			return GetPublisherPath() + @"\" + mUpdateXmlName;
		}

		/// <summary>
		/// Uses the root folder, so on 64-bit Windows with a 64-bit process this file is one level
		/// above the other XML files.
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
		/// When the entry assembly's name contains "FlashDriveInstaller", first tries FtPE\Media on
		/// the drive that holds the Windows folder. It then falls back to an ISO folder under the
		/// root. Any exception is swallowed, such as a null entry assembly, and an empty string
		/// means no folder was found.
		/// </summary>
		public static string GetWinPeIsoPath()
		{
			try
			{
				if (Assembly.GetEntryAssembly().FullName.Contains("FlashDriveInstaller"))
				{
					if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0].ToString() + @":\FtPE\Media"))
					{
						return Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0].ToString() + @":\FtPE\Media";
					}
				}

				if (Directory.Exists(GetAppPath(true) + @"\ISO"))
				{
					return GetAppPath(true) + @"\ISO";
				}
			}
			catch (Exception)
			{
			}

			return string.Empty;
		}

		/// <summary>
		/// Replace changes every '@', so id "3" gives "PartitionList - 3.xml" in the application
		/// folder.
		/// </summary>
		public static string GetPartitionListPath(string id)
		{
			return GetAppPath(false) + @"\" + mPartitionListName.Replace(@"@", id);
		}

		public static string GetUserPartitionListPath(string id)
		{
			return GetAppPath(false) + @"\" + mUserPartitionListName.Replace(@"@", id);
		}

		public static string GetDisasterGuidePath()
		{
			return GetAppPath(true) + @"\DisasterRecoveryGuide.pdf";
		}

		/// <summary>
		/// The same folder choice as the other database getters reads SiteLicenseConfig.Instance on
		/// each call, so a change to DatabasePath affects the next path built.
		/// </summary>
		public static string GetTransDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mTranactionDatabaseName;
		}

		public static string GetScheduledDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mScheduledDatabaseName;
		}

		public static string GetHistoryDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mHistoryDatabaseName;
		}

		public static string GetHistoryCdpDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mHistoryCdpDatabaseName;
		}

		public static string GetBackupDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mBackupDatabaseName;
		}

		public static string GetPauseDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mPauseDatabaseName;
		}

		public static string GetErrorDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mErrorsDatabaseName;
		}

		public static string GetShadowErrorsDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mShadowErrorsDatabaseName;
		}

		public static string GetCloudErrorsDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mCloudErrorsDatabaseName;
		}

		public static string GetReportsDatabasePath()
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\" + mReportsDatabaseName;
		}

		/// <summary>
		/// One database per job, for example "SqlVersions-7.db3" for jobId "7".
		/// </summary>
		public static string GetVersionsDatabasePath(string jobId)
		{
			return (SiteLicenseConfig.Instance.DatabasePath != string.Empty ? SiteLicenseConfig.Instance.DatabasePath : GetAppPath(false)) + @"\SqlVersions-" + jobId + ".db3";
		}

		/// <summary>
		/// Sits in the machine-wide folder from GetCommonAppPath, not in the database folder.
		/// </summary>
		public static string GetCloudRootDatabasePath()
		{
			return GetCommonAppPath + @"\root.db3";
		}

		public static string GetProductString
		{
			get { return mProductString; }
		}

		/// <summary>
		/// Writes only when IsDetailedLogging is on; otherwise the text is dropped without opening
		/// the file.
		/// </summary>
		public void LogText(string text)
		{
			if (IsDetailedLogging)
			{
				LogTextLocked(text);
			}
		}

		/// <summary>
		/// Each call opens the file, appends one line and closes it, so no handle stays open that
		/// would block PurgeLogs from deleting the file. Any I/O error is swallowed, so logging
		/// never throws to the caller. The finally block releases the mutex after each write.
		/// </summary>
		private void LogTextLocked(string text)
		{
			try
			{
				mLogLock.WaitOne();

				using (var log = File.AppendText(mCurrentLogPath))
				{
					if (log != null)
					{
						// The line is the timestamp, two spaces, then the caller's text.
						var logText = GetTime() + @"  " + text;
						log.WriteLine(logText);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{ 
				mLogLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// Ignores IsDetailedLogging, so errors are always written.
		/// </summary>
		public void LogError(string text)
		{
			LogTextLocked(text);
		}

		/// <summary>
		/// Builds month:day:year-&gt;hour:minute:second with two-digit fields on a 24-hour clock:
		/// month 3, day 5, hour 9, minute 7, second 3 give "03:05:&lt;year&gt;-&gt;09:07:03".
		/// </summary>
		public string GetTime()
		{
			string hh = "";
			int mm = DateTime.Now.Month;
			int dd = DateTime.Now.Day;
			int yyyy = DateTime.Now.Year;
			int h = DateTime.Now.Hour;
			int m = DateTime.Now.Minute;
			int s = DateTime.Now.Second;

			hh = (mm < 10 ? "0" + mm.ToString() : mm.ToString()) + @":" +
				 (dd < 10 ? "0" + dd.ToString() : dd.ToString()) + @":" +
				 (yyyy < 10 ? "0" + yyyy.ToString() : yyyy.ToString()) + @"->" +
				 (h < 10 ? "0" + h.ToString() : h.ToString()) + @":" +
				 (m < 10 ? "0" + m.ToString() : m.ToString()) + @":" +
				 (s < 10 ? "0" + s.ToString() : s.ToString());

			return hh;
		}

		public void LogVersion()
		{
			try
			{
				mLogLock.WaitOne();
				using (var log = File.AppendText(mCurrentLogPath))
				{
					string debugLogFileName = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyCopyrightAttribute), false)).Copyright;

					string version = Assembly.GetEntryAssembly().GetName().Version.ToString();

					log.WriteLine(GetTime());
					log.WriteLine(GetTime() + @"  " + mProductString + @" " + debugLogFileName + @" - " + version);
					log.WriteLine(GetTime());
				}
			}
			catch (Exception)
			{
			}
			finally
			{ 
				mLogLock.ReleaseMutex();
			}
		}
	}
}
