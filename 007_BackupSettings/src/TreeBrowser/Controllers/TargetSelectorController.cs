/*
 * Builds and keeps the list of backup targets shown in a tab's target ListBox. The list holds
 * ready local drives (minus service and small partitions), BitLocker-locked drives, mapped network
 * drive letters, offline targets saved in the current job, and a backup server entry when the
 * configuration allows it. The constructor registers with the Mediator, fixes the controller to
 * the tab active at that moment, and installs a selection handler for every ListBox. A user
 * selection can unlock a locked drive through an external prompt and then broadcasts
 * "targetChanged". Other colleagues select targets through SetTargetDriveItem and
 * MessageNotification, and those calls rebuild the list when a device connects, using
 * mOriginalTarget to restore the remembered path.
 */
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupSettings.TreeBrowser;
using BackupSettings.TreeBrowser.Controllers;
using BackupUtilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BackupSettings.TreeBrowser.Controllers
{
    public class TargetSelectorController : BaseController, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// The item last broadcast as "targetChanged"; ItemSelected compares roots against it so
        /// that reselecting the same root sends nothing.
        /// </summary>
        private BackupTargets mCurrentListItem;
        /// <summary>
        /// Index that the "externalDeviceConnected" path reselects after rebuilding the list;
        /// SetTargetDriveItem assigns it.
        /// </summary>
        private int mSelectedDisconnectIndex;
        /// <summary>
        /// Tab index taken from Mediator.mCurrentMediator at construction; ItemSelected ignores
        /// selections while any other tab is active.
        /// </summary>
        private int mTabNumber;
        /// <summary>
        /// This tab's colleagues keyed by message name; the code always addresses the first
        /// colleague registered for a message.
        /// </summary>
        private MultiDictionary<string, IColleague> mCurrentList;
	    /// <summary>
	    /// Evaluated once for the type, so the application's main window must already be a
	    /// MainWindow when the first controller is created, or this stays null.
	    /// </summary>
	    private static readonly MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Replaced rather than refilled on every rebuild; ItemSelected matches a ListBox's
        /// ItemsSource against the current instance by reference.
        /// </summary>
        public ObservableCollection<BackupTargets> mBackupTargets = new ObservableCollection<BackupTargets>();
        /// <summary>
        /// Keyed by RootDir and rebuilt together with the list by GetBackupTargets; Add throws if
        /// two entries share a RootDir.
        /// </summary>
        private Dictionary<string, BackupTargets> mTargetLookup = new Dictionary<string, BackupTargets>();
        public delegate void DeviceConnectedDelegate();
        public event DeviceConnectedDelegate DeviceConnectedRoutine;
        /// <summary>
        /// Throws KeyNotFoundException for a root not in the current lookup, so callers check
        /// mTargetLookup first.
        /// </summary>
        public BackupTargets this[string root] => mTargetLookup[root];
        /// <summary>
        /// First target path remembered for this tab; empty means none has been chosen yet.
        /// </summary>
        private string mOriginalTarget = string.Empty;
        #endregion

        public TargetSelectorController()
        {
            Mediator.Register(this, "selectTargetDevice", "externalDeviceConnected", "setTargetDriveItem", "getDisconnectPath");
            mCurrentListItem = null;
            mBackupTargets = GetBackupTargets();
            // The tab number and its colleague list are captured once, tying this controller to a
            // single tab for its lifetime.
            mTabNumber = Mediator.mCurrentMediator;
            mCurrentList = Mediator.mMasterList[mTabNumber];
	        // This is a class handler, so it fires for every ListBox in the application, and it
	        // stays registered after its editor closes. ItemSelected filters by the active tab and by its own list.
	        EventManager.RegisterClassHandler(typeof(ListBox), Selector.SelectionChangedEvent, new RoutedEventHandler(ItemSelected));
        }

        /// <summary>
        /// Returns a new collection and, as a side effect, clears and refills mTargetLookup, so
        /// callers assign the result to mBackupTargets to keep both in step. Entries are added in a
        /// fixed order: drives, mapped letters, offline job targets, server entry.
        /// </summary>
        public ObservableCollection<BackupTargets> GetBackupTargets()
        {
            ObservableCollection<BackupTargets> targets = new ObservableCollection<BackupTargets>();
            mTargetLookup.Clear();
            DeviceList deviceList = new DeviceList(false, false, MainWindow.mAppLog);

            foreach (Alphaleonis.Win32.Filesystem.DriveInfo drive in Alphaleonis.Win32.Filesystem.DriveInfo.GetDrives())
            {
                var isReady = drive.IsReady;
                var isEncrypted = false;
                var volLabel = drive.VolumeLabel;
                if (!isReady)
                {
                    try
                    {
                        // A drive that reports not ready is looked up as a device. Any failure
                        // here drops that drive from the list.
                        DeviceList.BackupDevice tgtDevice = deviceList.BackupDeviceFromDriveLetter(drive.Name[0]);

                        // A disconnected VHD will cause a Not Ready error
                        if (tgtDevice?.IsVhdDevice == true)
                        {
                            volLabel = "Inaccessible";
                        }
                        else if (tgtDevice?.IsDeviceConnected == true && BackupConfig.Instance.BitLockerEnabled)
                        {
                            // A connected device on a BitLocker-enabled configuration is treated
                            // as ready but locked; ItemSelected looks for the "Locked" label to
                            // launch the unlock prompt.
                            isReady = true;
                            isEncrypted = true;
                            volLabel = "Locked";
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogText("GetBackupTargets: Error accessing BitLocker drive " + drive.Name + " -> " + ex.Message);
                        continue;
                    }
                }

                // Only ready drives of a type other than optical, RAM, unknown or missing root are
                // offered.
                if (isReady && 
                    drive.DriveType != DriveType.CDRom && 
                    drive.DriveType != DriveType.NoRootDirectory && 
                    drive.DriveType != DriveType.Ram && 
                    drive.DriveType != DriveType.Unknown)
                {
                    try
                    {
                        // Service partitions are dropped by label, with only RECOVERY matched
                        // regardless of case. Small drives are also dropped: under 2 GiB total
                        // with under 500 MB free, unless locked. For example, 1 GiB total with 300
                        // MB free is skipped, but 1 GiB with 600 MB free is kept.
                        if (drive.VolumeLabel == "SYSTEM" || 
                            drive.VolumeLabel.ToUpper() == "RECOVERY" || 
                            drive.VolumeLabel == "IBM_SERVICE" || 
                            drive.VolumeLabel == "HP_TOOLS" ||
                            (!isEncrypted && drive.TotalSize < 0x80000000L && drive.TotalFreeSpace < 524288000))
                        {
                            // 500 MB == 524288000
                            continue;
                        }
                    }
                    catch(Exception ex)
                    {
                        // Reading the label or sizes can throw on an odd volume; such a drive is
                        // logged and omitted.
                        MainWindow.mAppLog.LogText("GetBackupTargets: Error accessing drive " + drive.Name + " -> " + ex.Message);
                        continue;
                    }

                    // Target item within the target list.
                    BackupTargets target = new BackupTargets(drive.Name, volLabel, drive.TotalSize, drive.TotalFreeSpace, DeviceInterfaces.Sata, true);
                    targets.Add(target);
                    mTargetLookup.Add(target.RootDir, target);
                }
            }

            // Add mapped network drive letters
            for (char drv='A'; drv <= 'Z'; drv++)
            {
                // Letters already listed as drives are skipped, so a mapped drive enumerated above
                // is not added twice.
                if (mTargetLookup.ContainsKey(drv + ":\\"))
                {
                    continue;
                }

                StringBuilder sb = new StringBuilder(512);
                int nBufferSize = sb.Capacity;
                // Fills sb with the remote name mapped to the letter. Only whether the buffer came
                // back non-empty decides if the letter is treated as a mapped drive.
                NativeMethods.WNetGetConnection(string.Concat(drv, ":"), sb, ref nBufferSize);
                if (sb.Length > 0)
                {
                    // Mapped entries use the seven-argument constructor, with the remote name plus
                    // the letter root, and zero sizes.
                    BackupTargets target = new BackupTargets(sb.ToString(), drv + ":\\", sb.ToString(), 0, 0, DeviceInterfaces.NetworkMap, true);
                    targets.Add(target);
                    mTargetLookup.Add(target.RootDir, target);
                    MainWindow.mAppLog.LogText("GetBackupTargets: Mapped network drive found=" + drv + ":\\");
                }
            }

            // Add any network target directories that are saved in the current
            // backup job just as long as they aren't already added
            if (MainWindow.mJobs.mCurrentJob != null)
            {
                foreach (var job in MainWindow.mJobs.mCurrentJob.JobItems)
                {
                    // A lowercase drive letter in a saved target path marks a target stored while
                    // its device was offline. MessageNotification writes such lowercase paths when
                    // the drive is not ready.
                    if( char.IsLower(job.TargetPath[0]) )
                    {
                        Devices dev = null;
                        try
                        {
                            // The partition ID for the letter, minus its last two characters, is
                            // the key for the device signature lookup. A failure is logged, and
                            // the entry gets zero sizes.
                            string partitionID = DataAccess.DeviceRepository.mPartitionLookup[job.TargetPath.ToUpper()[0]];
                            partitionID = partitionID.Remove(partitionID.Length - 2, 2);
                            dev = mMainWin.devices.mDeviceSigLookup[partitionID]; 
                        }
                        catch(Exception ex)
                        {
                            MainWindow.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error=" + ex.Message);
                        }

                        // Capacity and used space are in 512-byte units. For example, a capacity
                        // of 1,000,000 becomes 512,000,000 bytes. This entry alone is built with
                        // false as the last argument.
                        var tgtInfo = new BackupTargets(job.TargetPath.Substring(0, 3), string.Empty, (long)(dev == null ? 0 : dev.DeviceCapacity * 512), (long)(dev == null ? 0 : (dev.DeviceCapacity - dev.DeviceUsedSpace) * 512), DeviceInterfaces.Usb, false);
                        // Added only if no existing entry's Display equals this root, ignoring
                        // case; SingleOrDefault throws if two entries match.
                        if (targets.SingleOrDefault(x => string.Equals(x.Display, tgtInfo.RootDir, StringComparison.OrdinalIgnoreCase)) == null)
                        {
                            targets.Add(tgtInfo);
                            mTargetLookup.Add(tgtInfo.RootDir, tgtInfo);
                        }
                    }
                }
            }

            // Backup Server target item within the target list
            if (BackupConfig.Instance.ConfigExecutiveSoftware ||
                BackupConfig.Instance.ConfigSurvivalSoftware ||
                BackupConfig.Instance.ConfigExpressSoftware)
            {
                // SetTargetDriveItem finds this entry by its Display text when given a path
                // starting with a backslash.
                var tgtInfo = new BackupTargets(AppStrings.ItemBrowser_NodeNetwork, string.Empty, 0, 0, DeviceInterfaces.Network, true);
                targets.Add(tgtInfo);
                mTargetLookup.Add(tgtInfo.RootDir, tgtInfo);
            }

            return targets;
        }

        /// <summary>
        /// Class-wide SelectionChanged handler. It reacts only to this tab's own target ListBox,
        /// and it logs instead of rethrowing any exception.
        /// </summary>
        private void ItemSelected(object sender, RoutedEventArgs e)
        {
	        try
	        {
		        // Ignores selection changes raised by ListBoxes that belong to other tabs, or that
		        // show another controller's targets.
		        if (BackupJobBrowser.Inst.tcBackupItems.SelectedIndex != mTabNumber || (e.OriginalSource as ListBox)?.ItemsSource != mBackupTargets)
		        {
			        return;
		        }

		        BackupTargets listItem = (e.OriginalSource as ListBox).SelectedItem as BackupTargets;
		        if (listItem == null)
		        {
			        return;
		        }

		        // The unlock prompt runs synchronously, so the UI waits until it exits. A non-zero
		        // exit code rebuilds the list, selects the entry at the sender's selected index,
		        // and raises DeviceConnectedRoutine. An unsubscribed event throws here and is
		        // logged by the catch.
		        if (listItem.VolumeLabel == "Locked")
		        {
                    MainWindow.mAppLog.LogText("ItemSelected: Launch PasswordPrompt");
                    Process exeProcess = new Process();
			        exeProcess.StartInfo.FileName = "PasswordPrompt.exe";
			        exeProcess.StartInfo.Arguments = "/LockStatus";
			        exeProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
			        exeProcess.Start();
			        exeProcess.WaitForExit();

			        if (exeProcess.ExitCode != 0)
			        {
				        mBackupTargets = GetBackupTargets();
				        mBackupTargets[(sender as ListBox).SelectedIndex].IsTargetSelected = true;
                        DeviceConnectedRoutine();
			        }
		        }

		        // Broadcasts only when the root differs from the last one sent, so repeated
		        // selections of the same drive cause no extra "targetChanged".
		        if (mCurrentListItem == null || (listItem.RootDir != mCurrentListItem.RootDir))
		        {
                    mCurrentListItem = listItem;

			        if (mTabNumber == 0)   // Backup Tab
			        {
				        BackupJobBrowser.IsTargetRemovable = true;
			        }

			        if (listItem != null)
			        {
				        Mediator.NotifyColleagues("targetChanged", listItem);
			        }
		        }
	        }
	        catch (Exception ex)
	        {
		        MainWindow.mAppLog.LogError("ItemSelected: Exception error=" + ex.Message);
	        }
        }

        /// <summary>
        /// Needs a non-empty target and entries with non-empty Display, or indexing throws.
        /// </summary>
        public override void SetTargetDriveItem(string target)
        {
            if (mBackupTargets == null)
            {
                return;
            }

            int index = 0;
            // A path starting with a backslash selects the backup server entry. Anything else
            // matches an entry of the same kind (drive or not) on its first letter, ignoring
            // case. SingleOrDefault throws if two such entries share that letter.
            var listItem = target[0] != '\\' ? 
                                mBackupTargets.SingleOrDefault(x => (char.ToUpper(x.Display[0]) == char.ToUpper(target[0])) && (x.Display.Length > 1 && x.Display[1] == ':') == (target.Length > 1 && target[1] == ':')) :
                                mBackupTargets.SingleOrDefault(x => (x.Display == AppStrings.ItemBrowser_NodeNetwork));
            if (listItem != null)
            {
                // Notifies the first "targetChanged" colleague directly rather than broadcasting,
                // then records the item and path as this tab's remembered target.
                mCurrentList["targetChanged"][0].MessageNotification("targetChanged", listItem);
                mCurrentListItem = listItem;
                listItem.IsTargetSelected = true;
                mSelectedDisconnectIndex = index;
                mOriginalTarget = target;
            }
        }

        /// <summary>
        /// Returns the remembered path with its drive letter uppercased, for example "e:\Backup"
        /// becomes "E:\Backup". Throws if no target has been remembered yet.
        /// </summary>
        public override string GetDisconnectedPath()
        {
            return char.ToUpper(mOriginalTarget[0]) + mOriginalTarget.Substring(1);
        }

        public override void MessageNotification(string message, object args)
        {
            int msg = -1;

            if (message == "externalDeviceConnected")
            {
                try
                {
                    bool targetSelected = false;
                    string selectTarget = string.Empty;
                    // Looks only at the first selected entry, and has three outcomes. If it is the
                    // remembered drive, it restores that drive. If it is not ready, it restores
                    // the original and marks the entry disconnected. If it is a ready drive, it
                    // keeps that drive.
                    foreach (BackupTargets tgt in mBackupTargets)
                    {
                        if (tgt.IsTargetSelected)
                        {
                            targetSelected = true;
                            if (char.ToLower(tgt.RootDir[0]) == char.ToLower(mOriginalTarget[0]))
                            {
                                break;
                            }

                            Alphaleonis.Win32.Filesystem.DriveInfo drive = new Alphaleonis.Win32.Filesystem.DriveInfo(tgt.RootDir);
                            if (!drive.IsReady)
                            {
                                selectTarget = mOriginalTarget;
                                tgt.IsConnected = false;
                                break;
                            }
                            else
                            {
                                // A ready drive other than the remembered one stays selected.
                                targetSelected = false;
                                selectTarget = tgt.RootDir;
                                break;
                            }
                        }
                    }

                    // The list is rebuilt after the scan because the scan needs the old entries'
                    // selection state.
                    mBackupTargets = null;
                    mBackupTargets = GetBackupTargets();

                    // For the remembered drive, the tree path passed to the first "setTargetPath"
                    // colleague keeps the saved-path convention: an uppercase letter if the drive
                    // is ready, lowercase if not. For example, "e:\Data" on a ready drive is
                    // passed as "E:\Data".
                    if (targetSelected)
                    {
                        DeviceConnectedRoutine();
                        mBackupTargets[mSelectedDisconnectIndex].IsTargetSelected = true;
                        SetTargetDriveItem(char.ToUpper(mOriginalTarget[0]) + mOriginalTarget.Substring(1));
                        IColleague ctrl = mCurrentList["setTargetPath"][0];
                        string newPath = new Alphaleonis.Win32.Filesystem.DriveInfo(mOriginalTarget).IsReady ? char.ToUpper(mOriginalTarget[0]) + mOriginalTarget.Substring(1) :
                                                              char.ToLower(mOriginalTarget[0]) + mOriginalTarget.Substring(1);
                        ctrl.SetTargetTreePath(newPath, mTabNumber);
                    }
                    else
                    {
                        // Selection handling in TargetRootController is suppressed while the new
                        // entry is marked. With no usable root, including an empty selectTarget,
                        // the first entry is chosen; an empty list throws and is logged.
                        TargetRootController._IgnoreSelections = true;
                        if (mTargetLookup.ContainsKey(selectTarget))
                        {
                            this[selectTarget].IsTargetSelected = true;
                        }
                        else
                        {
                            mBackupTargets[0].IsTargetSelected = true;
                        }

                        DeviceConnectedRoutine();
                        TargetRootController._IgnoreSelections = false;
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error=" + ex.Message);
                }
            }
            else if (message == "selectTargetDevice")
            {
                try
                {
                    // Out-of-range indexes and -1 fall back to entry 0. For example, args 7 with
                    // five entries gives 0; other negative values throw and are logged with the
                    // count.
                    msg = ((int)args) >= mBackupTargets.Count || ((int)args) == -1 ? 0 : ((int)args);
                    // Clearing before setting makes the property go through a change even when the
                    // entry was already selected.
                    mBackupTargets[msg].IsTargetSelected = false;
                    mBackupTargets[msg].IsTargetSelected = true;

                    // With nothing remembered yet, an offline saved target wins over the chosen
                    // index. The first such target is used.
                    if (mOriginalTarget == string.Empty)
                    {
                        // An offline saved target takes precedence as the remembered target. If
                        // there is more than one, the first is used.
                        BackupTargets tgt = mBackupTargets.FirstOrDefault(x => (!x.IsConnected));
                        if (tgt != null)
                        {
                            mOriginalTarget = tgt.RootDir;
                        }
                    }

                    if (mOriginalTarget == string.Empty)
                    {
                        mOriginalTarget = mBackupTargets[msg].RootDir;
                    }

                    // Notifies the first "targetChanged" colleague in Mediator.mCurrentList
                    // directly with the chosen entry.
                    Mediator.mCurrentList["targetChanged"][0].MessageNotification("targetChanged", mBackupTargets[msg]);
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("MessageNotification: SelectTargetDevice error=" + ex.Message);
                    MainWindow.mAppLog.LogError($"Target count={mBackupTargets.Count} index={msg}");
                }
            }
        }
    }
}
