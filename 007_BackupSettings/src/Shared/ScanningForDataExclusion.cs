/*
 * Scans the source disk's drives to size the data a user could exclude from a backup, and compares
 * that with the target disk's capacity. CreateScanningDictionary runs the work off the UI thread.
 * It reads source used space and target capacity through the dispatcher and sums the
 * temporary-folder sizes. It then rewrites an exclusion XML file, loads it into mExludedPaths, and
 * walks the source drives and special folders through RecurseSourceDrive. That walk fills
 * mFolderBuckets with per-folder byte totals, which GetSizeOfDataAvailableToExclude and
 * GetDriveSizeAdjustment read later. One lazily built shared instance, reached through Inst, holds
 * all of this state.
 */
namespace BackupSettings.Shared
{
	using Alphaleonis.Win32.Filesystem;
	using BackupUtilities;
	using BackupUtilities.Shared;
	using BackupSettings.Dialogs;
	using BackupSettings.DataAccess;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Threading;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Windows.Controls;
	using System.Xml;
	using BackupSettings.Model;


	/// <summary>
	/// Used by the screen CtrlCreateExcludedFolders.xaml
	/// </summary>
	class ScanningForDataExclusion
	{
		/// <summary>
		/// Upper-cased executable paths used, with a trailing backslash added, as the keys of two
		/// aggregate entries in mFolderBuckets: one for library folders and one for all drives.
		/// Inst may replace DRIVES_ICON on XP or Windows 8.
		/// </summary>
		public string LIBRARY_ICON = $@"{GetSpecialFolderPath.GetWindowsFolder()}\explorer.exe".ToUpper(); // Libaries
		public string DRIVES_ICON = $@"{GetSpecialFolderPath.GetSystemFolder()}\AdapterTroubleshooter.exe".ToUpper(); // Drives
		/// <summary>
		/// Maps an upper-cased path to its show flag as read from the exclusion XML.
		/// RecurseSourceDrive compares upper-cased FullName values against these keys, so matching
		/// ignores case.
		/// </summary>
		public IDictionary mExludedPaths = new Dictionary<string, bool>();
		/// <summary>
		/// Maps an upper-cased folder path ending in a backslash (for example "C:\USERS\") to a
		/// DictFolderBucket with that tree's byte total. Drive roots such as "D:\" and the two icon
		/// keys are stored the same way.
		/// </summary>
		public IDictionary mFolderBuckets = new Dictionary<string, DictFolderBucket>();
		/// <summary>
		/// Maps a drive letter to the summed capacity of the VHD backups stored on it.
		/// GetDriveSizeAdjustment subtracts this amount from that drive's used bytes.
		/// </summary>
		public IDictionary mVhdExclusions = new Dictionary<char, UInt64>(); // { drive': [size, drivespace]}
		private string vhdWindowsFolder = string.Empty;
		/// <summary>
		/// Called with false as scanning progresses and with true once GetTempFolderSizes finishes,
		/// after which it is cleared.
		/// </summary>
		public DisplayTempFolderTotalDelegate mDisplayTempFolderCallback;
		/// <summary>
		/// Receives the current folder path every UPDATE_FREQUENCY subdirectories during a
		/// recursion.
		/// </summary>
		public ScanningLauncher.UpdateScanningPathDelegate mUpdateScanningPathCallback;
		/// <summary>
		/// Set at the end of a successful CreateScanningDictionary. As an AutoResetEvent it
		/// releases one waiter and then resets itself.
		/// </summary>
		public AutoResetEvent mLock = new AutoResetEvent(false);
		/// <summary>
		/// Windows attribute bit marking files whose data is recalled from remote storage on
		/// access. Such files are not counted.
		/// </summary>
		private int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x400000;
		/// <summary>
		/// Special folders on the Windows drive, built once in Inst. IterateSourceDrives sizes them
		/// into the library bucket.
		/// </summary>
		public IList<DirInfoSpecial> mSpecialFolderList = new List<DirInfoSpecial>();

		public const ulong OVERHEAD_DISK = 1024UL * 1024 * 1024;  // 1Gb

		// Only updated on the timer thread.
		public UInt32 mFileTotal;
		public UInt32 mFolderTotal;
		public UInt64 mByteTotal;
		public UInt64 mSourceDataTotal;
		public UInt64 mTargetCapacity;
		/// <summary>
		/// Bytes that must be excluded for the source to fit the target. For example, source 600 GB
		/// and target 500 GB give 100 GB, and any target at least as large as the source gives 0.
		/// </summary>
		public UInt64 mExclusionTotal;
		public UInt64 mSelectedTotal;
		public UInt64 mTempFolderTotal;
		public UInt64 mRecycleBinTotal;
		public UInt64 mTrailingMaintSize;

		private static ScanningForDataExclusion mInst;
		private Logging mLog;
		/// <summary>
		/// Shared across recursion levels. Callers reset it to zero before each top-level walk, so
		/// the callback fires on every 50th subdirectory visited.
		/// </summary>
		private Int32 mUpdateCounter;
		private const Int32 UPDATE_FREQUENCY = 50; // How often to update screen

		// This updated on the GUI thread.  Used to determine if we show all excluded folders and
		// to determine if we do normal VSS or if we do Full Volume Backups for VSS configurations.
		public bool AreFoldersExcluded
		{
			// True when the user has selected any bytes to exclude or any VHD exclusion was
			// recorded by GetSourceDataTotal.
			get { return (((mSelectedTotal != 0) || (mVhdExclusions.Count != 0)) ? true : false); }
		}


		/// <summary>
		/// Singleton Accessor
		/// </summary>
		public static ScanningForDataExclusion Inst
		{
			get
			{
				// The first access builds the instance, elevates backup privileges, and collects
				// the special folders. Later accesses return the same object.
				if (mInst == null)
				{
					BackupUtil.SetProcessBackupPrivileges(); // Force contructor an elevation because called once from XAML

					mInst = new ScanningForDataExclusion();
					mInst.mLog = new Logging(Logging.LogFile.Test1); // Debug Log

					// Only the DRIVES_ICON key changes per OS; all code that builds or reads the
					// drives bucket goes through this field, so the key stays consistent.
					if (OSVersionInfo.IsWinXp32or64)
					{
						mInst.DRIVES_ICON = $@"{GetSpecialFolderPath.GetSystemFolder()}\compmgmt.msc".ToUpper();
					}
					else if (OSVersionInfo.IsWin8)
					{
						mInst.DRIVES_ICON = $@"{GetSpecialFolderPath.GetSystemFolder()}\MSchedExe.exe".ToUpper();
					}
					string warmup = string.Empty;
					// mIsWinPeXp is compared against null and true, so it is a nullable flag. The
					// profile lookup runs only under a WinPE configuration while the flag is still
					// null.
					if (MainWindow.mBackupConfig.ConfigWinPE == true &&
								GetSpecialFolderPath.mIsWinPeXp == null)
					{
						warmup = GetSpecialFolderPath.GetProfileFolder();
					}
					// Only special folders whose first character matches the Windows folder's
					// drive letter are listed. Folders on other drives are sized through their
					// drive's own scan.
					char drive = GetSpecialFolderPath.GetWindowsFolder()[0];
					string folder = string.Empty;
					// Downloads, Videos, Music, Pictures and SkyDrive are skipped on XP and on a
					// WinPE-XP configuration. Any exception stops the rest of this group, but
					// Desktop and Documents below are still tried.
					if (OSVersionInfo.IsWinXp32or64 == false)
					{
						if (MainWindow.mBackupConfig.ConfigWinPE == true &&
											GetSpecialFolderPath.mIsWinPeXp == true)
						{ }
						else
						{
							try
							{
								folder = GetSpecialFolderPath.GetDownloadsFolder();
								if (folder[0] == drive)
								{
									mInst.mSpecialFolderList.Add(new DirInfoSpecial(new DirectoryInfo(folder),
										GetSpecialFolderPath.GetFolderDisplayName(folder, MainWindow.mAppLog)));
								}

								folder = GetSpecialFolderPath.GetVideoFolder();
								if (folder[0] == drive)
								{
									mInst.mSpecialFolderList.Add(new DirInfoSpecial(new DirectoryInfo(folder),
										GetSpecialFolderPath.GetFolderDisplayName(folder, MainWindow.mAppLog)));
								}

								folder = GetSpecialFolderPath.GetMusicFolder();
								if (folder[0] == drive)
								{
									mInst.mSpecialFolderList.Add(new DirInfoSpecial(new DirectoryInfo(folder),
										GetSpecialFolderPath.GetFolderDisplayName(folder, MainWindow.mAppLog)));
								}

								folder = GetSpecialFolderPath.GetPicturesFolder();
								if (folder[0] == drive)
								{
									mInst.mSpecialFolderList.Add(new DirInfoSpecial(new DirectoryInfo(folder),
										GetSpecialFolderPath.GetFolderDisplayName(folder, MainWindow.mAppLog)));
								}

								// The SkyDrive lookup can return an empty string, so emptiness is
								// checked before indexing the first character.
								folder = GetSpecialFolderPath.GetSkyDriveFolder(MainWindow.mAppLog);
								if (folder != string.Empty && folder[0] == drive)
								{
									mInst.mSpecialFolderList.Add(new DirInfoSpecial(new DirectoryInfo(folder),
										GetSpecialFolderPath.GetFolderDisplayName(folder, MainWindow.mAppLog)));
								}
							}
							catch (Exception ex)
							{
								MainWindow.mAppLog.LogText($@"ScanningForDataExclusion.Inst: Exception error={ex.Message}");
							}
						}
					}
					// Desktop and Documents are read outside the try above, so an exception from
					// these lookups leaves the getter.
					folder = GetSpecialFolderPath.GetDesktopFolder();
					if (folder[0] == drive)
					{
						mInst.mSpecialFolderList.Add(new DirInfoSpecial(new DirectoryInfo(folder), 
							GetSpecialFolderPath.GetFolderDisplayName(folder, MainWindow.mAppLog)));
					}
					folder = GetSpecialFolderPath.GetDocumentsFolder();
					if (folder[0] == drive)
					{
						mInst.mSpecialFolderList.Add(new DirInfoSpecial(new DirectoryInfo(folder),
							GetSpecialFolderPath.GetFolderDisplayName(folder, MainWindow.mAppLog)));
					}
				}
				return mInst;
			}
		}
		/// <summary>
		/// Explicit 16-byte layout with the two 64-bit totals at offsets 0 and 8. Only Size is
		/// written in this class.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 16)]
		public class DictFolderBucket
		{
			[FieldOffset(0)]
			public UInt64 Size;

			[FieldOffset(8)]
			public UInt64 SizeSelected;
		}
		public class DirInfoSpecial
		{
			public Alphaleonis.Win32.Filesystem.DirectoryInfo mDirInfo;
			public string mDisplayName;

			public DirInfoSpecial(Alphaleonis.Win32.Filesystem.DirectoryInfo dirInfo, string displayName)
			{
				this.mDirInfo = dirInfo;
				this.mDisplayName = displayName;
			}
		}


		/// <summary>
		/// Get all the data that is available to potentially exclude.
		/// </summary>
		public UInt64 GetSizeOfDataAvailableToExclude()
		{
			// Adds library bytes, drive bytes, recycle bin, temporary folders and trailing
			// maintenance size. A missing bucket key makes the non-generic IDictionary indexer
			// return null, so the .Size access throws; that is caught and the part stays 0.
			UInt64 sizeLibraries = 0;
			UInt64 sizeDrives = 0;
			UInt64 sizeRecycleBin = 0;

			try
			{
				sizeLibraries = (mFolderBuckets[LIBRARY_ICON + $@"\"] as DictFolderBucket).Size;
				MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Library size available for exclusion=".PadRight(70) + sizeLibraries.ToString("#,#").PadLeft(18));
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError($@"GetSizeOfDataAvailableToExclude: Get Library size exception={ex.Message}");
			}
			try
			{
				sizeDrives = (mFolderBuckets[DRIVES_ICON + $@"\"] as DictFolderBucket).Size;
				MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Drive size available for exclusion=".PadRight(70) + sizeDrives.ToString("#,#").PadLeft(18));
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError($@"GetSizeOfDataAvailableToExclude: Get source drive sizes exception={ex.Message}");
			}

			// The recycle bin query has separate 32-bit and 64-bit native entry points and is made
			// for the boot drive only.
			if (Logging.GetPlatform() == Logging.Platform.X64)
			{
				sizeRecycleBin = NativeMethods.InvokeSHQueryRecycleBin64(CtrlReduceTransfer.mBootDrive);
			}
			else
			{
				sizeRecycleBin = NativeMethods.InvokeSHQueryRecycleBin32(CtrlReduceTransfer.mBootDrive);
			}
			MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Recycle bin size=".PadRight(70) + sizeRecycleBin.ToString("#,#").PadLeft(18));
			MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Temporary folders size=".PadRight(70) + mTempFolderTotal.ToString("#,#").PadLeft(18));
			MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Trailing maint part size=".PadRight(70) + mTrailingMaintSize.ToString("#,#").PadLeft(18));
			return sizeLibraries + sizeDrives + sizeRecycleBin + mTempFolderTotal + mTrailingMaintSize;
		}


		/// <summary>
		/// Get the special folder list call from CtrlCreateExcludedFolders.xaml class
		/// </summary>
		public IList<DirInfoSpecial> GetSpecialFolderList()
		{
			// Returns a new list so callers cannot change mSpecialFolderList, though the
			// DirInfoSpecial elements are shared.
			return mSpecialFolderList.ToList();
		}


		/// <summary>
		/// Called bu CtrlCreateExcludedFolders.xaml class on a thread.
		/// </summary>
		public void CreateScanningDictionary()
		{
			try
			{
				// The main window and its devices are UI objects, so capacities are read through
				// the dispatcher. GetSourceDataTotal also reads a checkbox on the main window.
				// DeviceCapacity is multiplied by 512 to turn sectors into bytes.
				Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate ()
				{
					MainWindow mainWin = Application.Current.MainWindow as MainWindow;

					PartitionList plTarget = new PartitionList(mainWin.mDevice.DeviceSignature, mLog);
					mTargetCapacity = GetTargetCapacity(mainWin.mDevice.DeviceCapacity * 512, plTarget);
					MainWindow.mAppLog.LogText("CreateScanningDictionary: Target capacity =".PadRight(58) + mTargetCapacity.ToString("#,#").PadLeft(18));
					PartitionList plSource = new PartitionList(mainWin.devices.mSourceDevicePtr.DeviceSignature, mLog);
					mSourceDataTotal = GetSourceDataTotal(plSource);
				});
				// Temporary-folder sizes are computed only while the total is still zero, so a
				// repeat call reuses the earlier sum.
				if (mTempFolderTotal == 0)
				{
					GetTempFolderSizes();
				}
				mExclusionTotal = (mTargetCapacity > mSourceDataTotal) ? 0 : mSourceDataTotal - mTargetCapacity;
				// Buckets are filled only by IterateSourceDrives, so an empty dictionary means no
				// scan has run yet. The XML file must be written before it is loaded, and loaded
				// before the walk uses the exclusions.
				if (mFolderBuckets.Count == 0) // Load only once
				{
					CreateTreeViewFolderExclusions();
					LoadFolderExclusions();
					IterateSourceDrives();
				}
				// Signals whoever waits for the scan. An exception earlier in the try skips this
				// signal.
				mLock.Set();
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError($@"CreateScanningDictionary: Exception={ex.Message}");
			}
		}


		/// <summary>
		/// Called by CtrEnumerateFolderFiles.xaml class
		/// </summary>
		public UInt64 GetDriveSizeAdjustment(string drive)
		{
			// Returns the bytes a drive contributes to the source total: used space minus VHD
			// backups, or the scanned bucket size for a non-Windows drive. An empty drive string
			// returns 0.
			UInt64 driveSize = 0;
			string bootDriveLit = "Boot Drive ";

			if (drive == string.Empty)
			{
				return (UInt64)0;
			}

			try
			{
				DriveInfo dfo = new DriveInfo(drive);
				// For example, a 500 GB drive with 200 GB free gives 300 GB used. A 50 GB VHD
				// entry then lowers it to 250 GB, while a VHD entry at least as large as the used
				// space is logged and ignored.
				driveSize = (UInt64)(dfo.TotalSize - dfo.TotalFreeSpace);
				if (mVhdExclusions.Contains(drive[0]))
				{
					if ((UInt64)mVhdExclusions[drive[0]] < driveSize)
					{
						driveSize -= (UInt64)mVhdExclusions[drive[0]];
					}
					else
					{
						MainWindow.mAppLog.LogError($@"GetDriveSizeAdjustment: Error -> VHD exclusion larger then source drive size!");
					}
				}
				//////////// Start - Adjust off Windows Boot Drive Information
				if (GetSpecialFolderPath.GetWindowsFolder()[0] != drive[0])
				{
					// This is a data drive, so use its scanned size if there is one
					if (mFolderBuckets.Contains(drive.ToUpper()))
					{
						driveSize = (mFolderBuckets[drive.ToUpper()] as DictFolderBucket).Size;
					}
					bootDriveLit = "Data Drive ";
				}
				/////////// End - Adjust off Windows Boot Drive Information
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError($@"GetDriveSizeAdjustment: Exception={ex.Message}");
			}
			MainWindow.mAppLog.LogText($@"GetDriveSizeAdjustment: {bootDriveLit}{drive} Used space=".PadRight(58) + driveSize.ToString("n0").PadLeft(18));
			return driveSize;
		}


		/// <summary>
		/// Does this drive contain an windows folder.
		/// </summary>
		bool IsWinDrive(string drive)
		{
			// The drive string must end with a backslash, as in "C:\", for the path to form
			// "C:\Windows".
			if (Directory.Exists(drive + "Windows"))
			{
				return true;
			}
			return false;
		}


		/// <summary>
		/// Get the total size of the files and folders that are available for us to remove.
		/// </summary>
		public UInt64 GetSourceDataTotal(PartitionList plSource)
		{
			// Partition lengths are in 512-byte sectors. A maintenance partition counts whole, and
			// lettered partitions count through GetDriveSizeAdjustment; partitions with no letter
			// or a blank letter add nothing.
			UInt64 dataTotal = 0;

			try
			{
				// Cleared first so VHD sizes from an earlier call are not added twice.
				mVhdExclusions.Clear();
				foreach (PartitionList.DevicePartition dp in plSource.GetDevicePartitions())
				{
					if (dp.isMaintenance == true)
					{ // Count the whole maintenance partition
						dataTotal += dp.length * 512;
						MainWindow.mAppLog.LogText("GetSourceDataTotal: Maintenance partition size=".PadRight(58) + (dp.length * 512).ToString("#,#").PadLeft(18));
						continue;
					}
					if (dp.driveLetter != (char)0x00 && dp.driveLetter != ' ')
					{   // Don't include raw partitions or the maint partition
						if (BackupConfig.Instance.ConfigExecutiveSoftware == true && VhdRepository.Instance._vhds != null)
						{
							foreach (Vhds cVhds in BackupSettings.DataAccess.VhdRepository.Instance.GetVhdBackups())
							{
								if (cVhds.VhdPath[0] == dp.driveLetter)
								{
									// The first VHD on a letter is recorded only if its file
									// exists. Once the letter has an entry, further VHDs on that
									// drive add their capacity without that check.
									if (mVhdExclusions.Contains(dp.driveLetter))
									{
										mVhdExclusions[dp.driveLetter] = (UInt64)mVhdExclusions[dp.driveLetter] + cVhds.VhdCapacity;
									}
									else if (File.Exists(cVhds.VhdPath))
									{
										mVhdExclusions.Add(dp.driveLetter, cVhds.VhdCapacity);
									}
								}
							}
						}
						dataTotal += GetDriveSizeAdjustment(dp.driveLetter.ToString() + @":\");
					}
				}

				// User can enable/disable f drive creation on the CtrlSysDataBackupOption.xaml screen
				CtrlSysDataBackupOption lor = (Application.Current.MainWindow as MainWindow).mSysDataBackupPage;
				if (lor != null && lor.toggleCreateDataDrive.IsChecked == true)
				{ // Reserve room for the VSS Data drive. It's 72g or so - good enough size
					// 72 × 1,073,741,824 = 77,309,411,328 bytes reserved when the data-drive
					// option is on. An exception anywhere above returns whatever was summed so
					// far.
					dataTotal += 77309411328UL;
				}
				MainWindow.mAppLog.LogText("GetSourceDataTotal: Total used space=".PadRight(58) + dataTotal.ToString("n0").PadLeft(18));
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogText($@"GetSourceDataTotal: Exception error={ex.Message}");
			}
			return dataTotal;
		}


		private string GetWindowsFolder()
		{
			// For a VHD device, returns the cached vhdWindowsFolder when set. Otherwise it logs
			// once per non-maintenance partition and returns an empty string. Other devices use
			// the system Windows folder.
			if ((Application.Current.MainWindow as MainWindow).mDevice.IsVhdDevice == true)
			{
				if (vhdWindowsFolder != string.Empty)
				{
					return vhdWindowsFolder;
				}
				PartitionList plSource = new PartitionList((Application.Current.MainWindow as MainWindow).devices.mSourceDevicePtr.DeviceSignature, mLog);
				foreach (PartitionList.DevicePartition dp in plSource.GetDevicePartitions())
				{
					if (dp.isMaintenance == false)
					{
						MainWindow.mAppLog.LogText($@"GetWindowsFolder: Memory dump file size=");
					}
				}
				return string.Empty;
			}
			else
			{
				return GetSpecialFolderPath.GetWindowsFolder();
			}
		}


		/// <summary>
		/// Get the size of a complete file/folder tree.
		/// </summary>
		public UInt64 GetSize(string path)
		{
			UInt64 total = 0;
			UInt64 folderTotal = 0;

			// A wildcard path such as "C:\TEMP\*.*" is walked as a tree; any other path is read as
			// one file's length. A missing file makes FileInfo.Length throw out of this method.
			if (path.Contains($@"\*"))
			{
				mUpdateCounter = 0;
				RecurseSourceDrive(path.ToUpper(), false, true, ref folderTotal);
				total += folderTotal;
			}
			else
			{
				folderTotal = (UInt64)(new FileInfo(path)).Length;
				total += folderTotal;
				if (mDisplayTempFolderCallback != null)
				{
					mDisplayTempFolderCallback(false);
				}
			}
			return total;
		}


		/// <summary>
		/// Get the total size of c:\temp
		/// </summary>
		public void GetTempFolderSizes()
		{
			// Resets before summing, so each call recomputes from scratch. The final callback with
			// true is followed by clearing the callback, so later scans make no temp-folder
			// progress calls.
			mTempFolderTotal = 0;
			foreach (string path in BackupUtil.GetExclusionList(false))
			{
				mTempFolderTotal += GetSize(path);
			}
			if (mDisplayTempFolderCallback != null)
			{
				mDisplayTempFolderCallback(true);
				mDisplayTempFolderCallback = null;
			}
			MainWindow.mAppLog.LogText("GetTempFolderSizes: TOTAL SIZE OF TEMP FOLDERS=".PadRight(58) + mTempFolderTotal.ToString("#,#").PadLeft(18));
		}


		public delegate void DisplayTempFolderTotalDelegate(bool done);


		/// <summary>
		/// Get the expected size of the target for backup.
		/// </summary>
		private UInt64 GetTargetCapacity(UInt64 deviceCapacity, PartitionList plTarget)
		{
			// Returns the byte capacity passed in, unchanged.
			UInt64 capacity = deviceCapacity;

			return capacity;
		}


		/// <summary>
		/// Write the folder exclusion XML file.
		/// </summary>
		private void CreateTreeViewFolderExclusions()
		{
			// Always recreate
			File.Delete(Logging.GetExcludedFolderListPath());
			// The delete just above means this branch always runs unless the delete fails
			// silently. Each entry is written as a path element with a name and show set to "0",
			// so LoadFolderExclusions reads every entry here as hidden.
			if (File.Exists(Logging.GetExcludedFolderListPath()) == false)
			{
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Indent = true;
				settings.IndentChars = "  ";
				try
				{
					using (XmlWriter writer = XmlWriter.Create(Logging.GetExcludedFolderListPath(), settings))
					{
						writer.WriteStartElement("folderexclusions");

						MainWindow mainWin = null;
						// The main window is fetched through the dispatcher because this runs on a
						// worker thread. Its device list is then read outside the dispatcher.
						Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate ()
						{
							mainWin = Application.Current.MainWindow as MainWindow;
						});
						foreach (char drive in mainWin.devices.mSourceDevicePtr.GetDriveLetters())
						{
							string folder = string.Empty;

							// VHD exclusions
							if (BackupConfig.Instance.ConfigExecutiveSoftware == true && VhdRepository.Instance._vhds != null)
							{
								foreach (Vhds cVhds in BackupSettings.DataAccess.VhdRepository.Instance.GetVhdBackups())
								{
									if (cVhds.IsVhdAvailable)
									{
										if (cVhds.VhdPath[0].Equals(drive))
										{
											writer.WriteStartElement("path");
											writer.WriteElementString("name", cVhds.VhdPath.ToUpper());
											writer.WriteElementString("show", "0");
											writer.WriteEndElement();
										}
									}
								}
							}

							if (GetSpecialFolderPath.GetWindowsFolder()[0] == drive)
							{	// Boot drive

								// Eight system locations are written for the boot drive. Case 5
								// trims the last path segment, for example "C:\Users\Name" to
								// "C:\Users", so the whole profile parent is excluded. The three
								// paging files are written whether or not they exist.
								for (int i = 1; i <= 8; i++)
								{
									folder = string.Empty;
									switch (i)
									{
										case 1:
											folder = GetSpecialFolderPath.GetWindowsFolder();
											break;
										case 2:
											folder = GetSpecialFolderPath.GetProgramFilesFolder();
											break;
										case 3:
											folder = GetSpecialFolderPath.GetProgramFilesX86Folder();
											break;
										case 4:
											folder = GetSpecialFolderPath.GetCommonAppDataFolder();
											break;
										case 5:
											folder = GetSpecialFolderPath.GetProfileFolder();
											folder = folder.Remove(folder.LastIndexOf('\\'));
											break;
										case 6:
											folder = GetSpecialFolderPath.GetWindowsFolder()[0].ToString() + @":\pagefile.sys";
											break;
										case 7:
											folder = GetSpecialFolderPath.GetWindowsFolder()[0].ToString() + @":\hiberfil.sys";
											break;
										case 8:
											folder = GetSpecialFolderPath.GetWindowsFolder()[0].ToString() + @":\swapfile.sys";
											break;
									}
									if (folder != string.Empty)
									{
										writer.WriteStartElement("path");
										writer.WriteElementString("name", folder.ToUpper());
										writer.WriteElementString("show", "0");
										writer.WriteEndElement();
									}
								}
							}

							// Do boot folders
							for (int i = 1; i <= 10; i++)
							{
								folder = string.Empty;
								switch (i)
								{
									case 1:
										folder = drive + @":\Boot";
										if (Directory.Exists(folder))
										{
											writer.WriteStartElement("path");
											writer.WriteElementString("name", folder.ToUpper());
											writer.WriteElementString("show", "0");
											writer.WriteEndElement();
										}
										// "Boot" is a directory, so it is checked with
										// Directory.Exists and the loop continues. That skips the
										// File.Exists test below, which would be false for a
										// folder.
										continue;
									case 2:
										folder = drive + @":\autoexec.bat";
										break;
									case 3:
										folder = drive + @":\config.sys";
										break;
									case 4:
										folder = drive + @":\ntldr";
										break;
									case 5:
										folder = drive + @":\bootmgr";
										break;
									case 6:
										folder = drive + @":\boot.ini";
										break;
									case 7:
										folder = drive + @":\io.sys";
										break;
									case 8: 
										folder = drive + @":\MSDOS.SYS";
										break;
									case 9:
										folder = drive + @":\NTDETECT.COM";
										break;
									case 10:
										folder = drive + @":\BOOTSECT.DAT";
										break;
								}
								// We start with the root folder - exclude the specific folders off the root
								if (File.Exists(folder))
								{
									writer.WriteStartElement("path");
									writer.WriteElementString("name", folder.ToUpper());
									writer.WriteElementString("show", "0");
									writer.WriteEndElement();
								}
							}

							//////////////////////// Recover System Exclusions

							if (File.Exists(drive + @":\RP.ini") &&
								Directory.Exists(drive + @":\RecoveryImage"))
							{
								folder = drive + @":\*.*";
								writer.WriteStartElement("path");
								writer.WriteElementString("name", folder);
								writer.WriteElementString("show", "0");
								writer.WriteEndElement();
							} else
							{
								for (int dr = 1; dr <= 4; dr++)
								{
									switch (dr)
									{
										case 1:
											folder = drive + @":\SYSTEM VOLUME INFORMATION";
											break;
										case 2:
											folder = drive + @":\$RECYCLE.BIN";
											break;
										case 3:
											folder = drive + @":\RECYCLED";
											break;
										case 4:
											folder = drive + @":\RECYCLER";
											break;
									}
									writer.WriteStartElement("path");
									writer.WriteElementString("name", folder);
									writer.WriteElementString("show", "0");
									writer.WriteEndElement();
								}
							}
						}
						// Add exclusions added in the site license
						try
						{
							// Site-license paths have their own try, so a failure there still lets
							// the root element close and the file flush.
							foreach (string path in SiteLicenseConfig.Instance.SiteExclusions)
							{
								writer.WriteStartElement("path");
								writer.WriteElementString("name", path.ToUpper());
								writer.WriteElementString("show", "0");
								writer.WriteEndElement();
							}
						}
						catch (Exception ex)
						{
							MainWindow.mAppLog.LogError($@"CreateTreeViewFolderExclusions: Site license exception={ex.Message}");
						}

						writer.WriteEndElement();
						writer.Flush();
					}
				}
				catch (Exception ex)
				{
					MainWindow.mAppLog.LogError($@"CreateTreeViewFolderExclusions: Exception={ex.Message}");
				}
			}
		}


		/// <summary>
		/// Read in the xml that defines the folder exclusion list.
		/// </summary>
		public void LoadFolderExclusions()
		{
			// Exluded Path {name, show}
			using (XmlReader reader = new XmlTextReader(Logging.GetExcludedFolderListPath()) { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null })
			{
				try
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.XmlResolver = null;
					xmlDocument.Load(reader);
					XmlElement root = xmlDocument.DocumentElement;
					// Walks siblings starting from the first path element. Each show text equal to
					// "0" becomes false, and anything else becomes true.
					XmlNode node = root["path"];

					if (root.ChildNodes.Count > 0)
					{
						do
						{
							string path = node["name"].InnerText;
							{
								bool show = (node["show"].InnerText == "0" ? false : true);

								try
								{
									// A duplicate name makes Add throw. The catch logs it and
									// keeps the first entry, and the loop goes on with the next
									// sibling.
									mExludedPaths.Add(path, show);
									mLog.LogText("LoadFolderExclusions: Exclusion added=" + path);
								}
								catch (Exception ex)
								{
									mLog.LogError($@"LoadFolderExclusions: Add dictionary exception error={ex.Message}");
								}
							}

							node = node.NextSibling;
						} while (node != null);
					}
				}
				catch (Exception ex)
				{
					// Any load failure leaves mExludedPaths with the entries added before the
					// error.
					mLog.LogError($@"LoadFolderExclusions: Exception error={ex.Message}");
				}
			}
		}


		/// <summary>
		/// Iterate through the source drives and remove the excluded folders and
		/// generate the summary information for CtrlCreateExcludedFolders.xaml class.
		/// </summary>
		private void IterateSourceDrives()
		{
			UInt64 driveTotal = 0;
			UInt64 driveSize = 0;

			MainWindow mainWin = null;
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate ()
			{
				mainWin = Application.Current.MainWindow as MainWindow;
			});
				driveTotal = 0;
				driveSize = 0;
				foreach (char drive in mainWin.devices.mSourceDevicePtr.GetDriveLetters())
				{
					driveSize = 0;
					try
					{
						// The "X:\*.*" key written for recovery drives marks a drive to skip.
						// Other drives are walked with bucket saving and exclusion checks on, and
						// each drive's total feeds the drives aggregate.
						if (mExludedPaths.Contains(drive.ToString() + $@":\*.*") == false)
						{
							mUpdateCounter = 0;
							RecurseSourceDrive((drive.ToString() + @":\").ToUpper(), true, true, ref driveSize);
							MainWindow.mAppLog.LogText($@"IterateSourceDrives: {drive.ToString()}:\ -> Data available for exclusion=".PadRight(58) +
								driveSize.ToString("#,#").PadLeft(18));
						}
						else
						{
							MainWindow.mAppLog.LogText($@"IterateSourceDrives: {drive.ToString()}: -> Recovery drive skipped");
						}
					}
					catch (Exception ex)
					{
						MainWindow.mAppLog.LogError($@"IterateSourceDrives: {drive.ToString()}:\ -> Exception={ex.Message}");
					}
					driveTotal += driveSize;
				}

			// Add Driveviewitem as a shortcut
			DictFolderBucket bucket = new DictFolderBucket();
			bucket.Size = driveTotal;
			// Stores the summed drive totals under the drives icon key. Add throws on an existing
			// key, which does not occur here because this runs only when mFolderBuckets started
			// empty.
			mFolderBuckets.Add(DRIVES_ICON + $@"\", bucket);

			// Add Libaries item as a shortcut
			UInt64 specialTotal = 0;
			DictFolderBucket bucketSpecial;
			foreach (DirInfoSpecial dirInfoSpecial in GetSpecialFolderList())
			{
				driveSize = 0;
				try
				{
					// Each special folder is walked from its own root. The root itself is not
					// checked against exclusions, only the entries beneath it, so a folder under
					// an excluded parent such as the profile parent is still sized here.
					RecurseSourceDrive(dirInfoSpecial.mDirInfo.FullName.ToUpper() + @"\", true, true, ref driveSize);
					MainWindow.mAppLog.LogText("IterateSourceDrives: Data size=".PadRight(58) + driveSize.ToString("#,#").PadLeft(18) + " -> " + dirInfoSpecial.mDirInfo.FullName);

				}
				catch (Exception ex)
				{
					MainWindow.mAppLog.LogError($@"IterateSourceDrives: {dirInfoSpecial.mDirInfo.FullName} -> Exception={ex.Message}");
				}
				specialTotal += driveSize;
			}
			bucketSpecial = new DictFolderBucket();
			try
			{
				bucketSpecial.Size = specialTotal;
				// The library aggregate is the sum of all special folder sizes. A failed folder
				// walk contributes whatever it summed before its exception.
				mFolderBuckets.Add(LIBRARY_ICON + $@"\", bucketSpecial);
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError($@"IterateSourceDrives: Libraries exception={ex.Message}");
			}
		}


		/// <summary>
		/// Recurse the complete file system tree skipping exclusion folders.
		/// </summary>
		private int RecurseSourceDrive(string sourcePath, bool saveBuckets, bool chkExclusions, ref UInt64 totalSize)
		{
			// Returns the last HRESULT from a failed section at this level, or 0. Parents ignore
			// their children's return values, so errors deeper in the tree are only logged.
			int error = 0;
			IEnumerable<FileInfo> dFiles = null;
			IEnumerable<DirectoryInfo> dDirs = null;
			DirectoryInfo dirInfo;
			string searchAll = string.Empty;

			// A wildcard path such as "C:\TEMP\*.*" splits into the folder "C:\TEMP" and the
			// pattern "*.*". The pattern filters files at this level only, because subfolders are
			// recursed without one.
			if (sourcePath.Contains('*'))
			{
				searchAll = sourcePath.Substring(sourcePath.LastIndexOf('\\') + 1);
				sourcePath = sourcePath.Substring(0, sourcePath.LastIndexOf('\\'));
			}

			// Now recurse the files and folders
			dirInfo = new DirectoryInfo(sourcePath);
			try
			{
				UInt64 expectedSize = 0;

				dFiles = dirInfo.EnumerateFiles(searchAll);
				foreach (FileInfo fileInfo in dFiles)
				{
					// Excluded files, reparse points and files whose data is recalled on access
					// are skipped. Every other file adds its length to the instance totals and to
					// totalSize.
					if (chkExclusions == true && mExludedPaths.Contains(fileInfo.FullName.ToUpper()) == true)
					{   // This folder/file is excluded
						continue;
					}
					if ((fileInfo.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
					{   // Skip if a link
						continue;
					}
					if (((int)fileInfo.Attributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) == FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS)
					{   // Skip files whose data is not stored locally
						continue;
					}
					long fileSize = fileInfo.Length;
					mByteTotal += (UInt64)fileSize;
					totalSize += (UInt64)fileSize;
					expectedSize += (UInt64)fileSize;
					mFileTotal++;
				}
				if (mDisplayTempFolderCallback != null)
				{
					mDisplayTempFolderCallback(false);
				}
			}
			catch (Exception ex)
			{
				error = Marshal.GetHRForException(ex);
				mLog.LogText($@"RecurseSourceDrive: File section -> Exception={ex.Message}, error={error}, for path: {sourcePath}");
			}
			try
			{
				// Excluded folders and reparse points are skipped so linked trees are not counted
				// twice. Each child is summed into its own recTotal and then added to this level's
				// total.
				dDirs = dirInfo.EnumerateDirectories();
				foreach (DirectoryInfo dirInfoInner in dDirs)
				{
					if (chkExclusions == true && mExludedPaths.Contains(dirInfoInner.FullName.ToUpper()) == true)
					{   // This folder/file is excluded
						continue;
					}
					if ((dirInfoInner.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
					{   // Skip if a link
						continue;
					}

					mUpdateCounter++;
					if (mUpdateCounter == UPDATE_FREQUENCY)
					{
						mUpdateCounter = 0;
						if (mUpdateScanningPathCallback != null)
						{
							mUpdateScanningPathCallback(dirInfoInner.FullName);
						}
					}
					mFolderTotal++;
					UInt64 recTotal = 0;
					// For example, "C:\A\" holding a 10-byte file and subfolder B with 5 bytes
					// stores "C:\A\B\" = 5 and then "C:\A\" = 15.
					RecurseSourceDrive(dirInfoInner.FullName.ToUpper() + @"\", saveBuckets, chkExclusions, ref recTotal);
					totalSize += recTotal;
				}
			}
			catch (Exception ex)
			{
				// A folder whose enumeration fails still counts once in mFolderTotal. Children
				// already walked before the failure stay in totalSize.
				mFolderTotal++;
				error = Marshal.GetHRForException(ex);
				mLog.LogText($@"RecurseSourceDrive: Folder section -> Exception={ex.Message}, error={error}, for path: {sourcePath}");
			}
			try
			{
				if (saveBuckets == true)
				{
					DictFolderBucket bucket = new DictFolderBucket();
					bucket.Size = totalSize;
					// Saving a path that already has a bucket makes Add throw. The catch logs
					// that, and the earlier bucket is kept.
					mFolderBuckets.Add(sourcePath, bucket);
				}
			}
			catch (Exception ex)
			{
				error = Marshal.GetHRForException(ex);
				mLog.LogText($@"RecurseSourceDrive: Folder section -> Dictionary Exception={ex.Message}, error={error}, for path: {sourcePath}");
			}
			return error;
		}
	}
}
