/*
 * Builds and maintains the list of places a restore can target: ready local drives, locked
 * devices, mapped network letters, locked job target letters and an optional network entry.
 * mTargetLookup is kept in step with that list, keyed by RootDir. A selection change in any
 * ListBox reaches ItemSelected, which prompts for a password on a locked entry and broadcasts
 * "targetChanged". Mediator messages for device connection and target selection rebuild or
 * reselect the list, and mOriginalTarget remembers the path the user began with. Every rebuild
 * goes through GetRestoreTargets, which clears and refills mTargetLookup, so the indexer reflects
 * the latest list.
 */
namespace RestoreData.TreeBrowser.Controllers
{
    #region using...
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
    using Alphaleonis.Win32.Filesystem;
    using BackupUtilities;
    using BackupSettings.Model;
    using RestoreData.Resources;
    using RestoreData.TreeBrowser;
    using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;

    #endregion

    public class TargetSelectorController : BaseController, INotifyPropertyChanged
    {
        #region Data Members...

        /// <summary>
        /// Read once, before the type is first used; a main window of another type leaves this
        /// null.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// Reassigned to a fresh collection on every rebuild, so anything still holding an earlier
        /// collection keeps the earlier items.
        /// </summary>
        public ObservableCollection<BackupTargets> mRestoreTargets = new ObservableCollection<BackupTargets>();
        /// <summary>
        /// Uses the default case-sensitive comparer, so a lower-case locked root such as "e:\" does
        /// not clash with "E:\". Add throws on a repeated key.
        /// </summary>
        private Dictionary<string, BackupTargets> mTargetLookup = new Dictionary<string, BackupTargets>();
        private BackupTargets mCurrentListItem;
        /// <summary>
        /// Holds the path the current target started from. Empty means none yet, and code that
        /// reads its first character needs it set.
        /// </summary>
        private string mOriginalTarget = String.Empty;
        /// <summary>
        /// Only ever assigned SetTargetDriveItem's index variable, which is 0. On a reconnect the
        /// first entry is therefore marked before SetTargetDriveItem selects the matching one.
        /// </summary>
        private int mSelectedDisconnectIndex;
        private int mTabNumber;
            private MultiDictionary<string, IColleague> mCurrentList;
        /// <summary>
        /// Count of targets found when the most recent instance was built; all instances share it.
        /// </summary>
        public static int mSelectorCount = 0;

        public delegate void DeviceConnectedDelegate();
        /// <summary>
        /// Raised after the list is rebuilt by a successful password prompt or a device change. It
        /// is invoked directly, so a handler must be attached before either path runs.
        /// </summary>
        public event DeviceConnectedDelegate DeviceConnectedRoutine;

        #endregion

        #region Ctor/Destructor...

        /// <summary>
        /// Registers for the four mediator messages before building the list. mCurrentList is taken
        /// from the master list for whichever tab is current at construction, and later locates the
        /// "targetChanged" and "setTargetPath" colleagues.
        /// </summary>
        public TargetSelectorController()
        {
            Mediator.Register(this,
                new string[]
                {
                    "selectTargetDevice",
                    "externalDeviceConnected",
                    "setTargetDriveItem",
                    "getDisconnectPath"
                });

            mCurrentListItem = null;
            mRestoreTargets = GetRestoreTargets();
            mSelectorCount = mRestoreTargets.Count;
            mTabNumber = TreeBrowser.Mediator.mCurrentMediator;
            mCurrentList = TreeBrowser.Mediator.mMasterList[mTabNumber];

            // Trap when the list selection has changed
            EventManager.RegisterClassHandler(typeof(ListBox), Selector.SelectionChangedEvent,
                new RoutedEventHandler(this.ItemSelected));
        }

        #endregion

        #region Properties...

        /// <summary>
        /// Looks up a target by RootDir in the latest rebuild; an unknown root throws
        /// KeyNotFoundException.
        /// </summary>
        public BackupTargets this[string root]
        {
            get
            {
                return mTargetLookup[root];
            }
        }
        #endregion

        #region Functions...

        /// <summary>
        /// Gathers targets in four passes: drives, unlisted mapped letters, locked job target
        /// letters, then the optional network entry. It returns a new collection and refills
        /// mTargetLookup as a side effect; callers assign the result to mRestoreTargets.
        /// </summary>
        public ObservableCollection<BackupTargets> GetRestoreTargets()
        {
            ObservableCollection<BackupTargets> backupTargets = new ObservableCollection<BackupTargets>();

            // Cleared first so stale roots from a previous rebuild are dropped and the Add calls
            // below cannot collide with them.
            mTargetLookup.Clear();
            DriveInfo[] drives = DriveInfo.GetDrives();

            for (int i = 0; i < drives.Length;i++)
            {
                DriveInfo di = drives[i];
                BackupTargets backupTarget = null;
                bool isLockedDevice = false;
                // A drive that is not ready, but whose letter appears in DeviceRepository's letter
                // map, is checked against the known devices.
                if (!di.IsReady && DeviceRepository.mDriveLetterLookup.ContainsValue(di.Name[0]))
                {
                    // Probably bit-locked
                    string key = DeviceRepository.mDriveLetterLookup.FirstOrDefault(x => x.Value == di.Name[0]).Key;
                    // Cuts the map key at its last '-' to get the signature used by
                    // mDeviceSigLookup. An unknown signature throws out of this method.
                    key = key.Substring(0, key.LastIndexOf('-'));

                    // See if we have a device connected
                    Devices dev = MainWindow.Instance.devices.mDeviceSigLookup[key];
                    if (dev.IsDeviceConnected)
                    {
                        // Only if we are the original device
                        isLockedDevice = dev.IsVhdDevice ? false : true;

                        backupTarget = new BackupTargets(di.Name, dev.IsVhdDevice ? "Inaccessible" : "Locked", 0, 0, DeviceInterfaces.Usb, true);
                    }
                }

                if (isLockedDevice || di.IsReady)
                {
                    // See if it is a device we even want or care about
                    if (di.DriveType != DriveType.CDRom && di.DriveType != DriveType.NoRootDirectory && di.DriveType != DriveType.Ram && di.DriveType != DriveType.Unknown)
                    {
                        if (!isLockedDevice)
                        {
                            // Reading the label and sizes can throw for an inaccessible volume,
                            // which is logged and skipped. Only "RECOVERY" is compared
                            // case-insensitively. The size rule needs both parts: a 1 GiB drive
                            // with 100 MiB free is dropped, while the same drive with 600 MiB free
                            // is kept. Locked entries bypass this filter.
                            try
                            {
                                // Ignore these drives
                                if (di.VolumeLabel == "SYSTEM" || di.VolumeLabel.ToUpper() == "RECOVERY" ||
                                    di.VolumeLabel == "IBM_SERVICE" ||
                                    di.VolumeLabel == "HP_TOOLS" || (di.TotalSize < (1024 * 1024 * 1024 * 2L) && di.TotalFreeSpace < (1024 * 1024 * 500L)))
                                    continue;
                            }
                            catch (Exception e1)
                            {
                                MainWindow.Instance.mAppLog.LogText("GetBackupTargets: Error accessing drive " + di.Name + " -> " + e1.Message);
                                continue;
                            }

                            backupTarget = new BackupTargets(di.Name, di.VolumeLabel, di.TotalSize, di.TotalFreeSpace, DeviceInterfaces.Usb, true);
                        }

                        // A locked entry arrives here already built, with the "Locked" label and
                        // zero sizes.
                        backupTargets.Add(backupTarget);
                        mTargetLookup.Add(backupTarget.RootDir, backupTarget);
                    }
                }
            }

            // Add in any mapped drives that may not be there
            for (char drive = 'A'; drive <= 'Z'; drive++)
            {
                // Skipping letters already listed keeps a ready mapped drive from appearing twice
                // and from colliding in mTargetLookup.
                if (mTargetLookup.ContainsKey(drive + ":\\"))
                    continue;

                StringBuilder sb = new StringBuilder(512);
                // The capacity is passed as the buffer length. The call's result code is ignored;
                // whether the buffer comes back non-empty decides if the letter is mapped.
                int size = sb.Capacity;

                NativeMethods.WNetGetConnection(drive + ":", sb, ref size);

                if (sb.Length > 0)
                {
                    BackupTargets backupTarget = new BackupTargets(sb.ToString(), drive + ":\\", sb.ToString(), 0, 0, DeviceInterfaces.None, true);
                    backupTargets.Add(backupTarget);
                    mTargetLookup.Add(backupTarget.RootDir, backupTarget);
                    MainWindow.Instance.mAppLog.LogText("GetBackupTargets: Mapped network drive found=" + drive + ":\\");
                }
            }

            // Add in any external jobs that may have been brought in, so we just don't find the original job
            if (MainWindow.Instance.mJobs.mCurrentJob != null)
            {
                foreach (BackupJobItem bji in MainWindow.Instance.mJobs.mCurrentJob.JobItems)
                {
                    // If it's a locked path, add its device as a target
                    if (Char.IsLower(bji.TargetPath[0]))
                    {
                        Devices dev1 = null;
                        try
                        {
                            // The partition is found by the upper-cased letter, and its device ID
                            // minus the last two characters keys mDeviceSigLookup. A missing key
                            // in either lookup is logged and leaves dev1 null.
                            string deviceID = DeviceRepository.mPartitionLookup[Char.ToUpper(bji.TargetPath[0])];
                            deviceID = deviceID.Remove(deviceID.Length - 2, 2);
                            dev1 = mMainWin.devices.mDeviceSigLookup[deviceID];
                        }
                        catch (Exception e1)
                        {
                            MainWindow.Instance.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error=" + e1.Message);
                        }

                        // The root is the path's first three characters, keeping the lower-case
                        // letter, e.g. "e:\". Device figures are scaled by 512, and a null dev1
                        // gives 0 for both sizes. Example: capacity 1,000,000 and used 400,000
                        // give 512,000,000 total and 307,200,000 free.
                        BackupTargets bt = new BackupTargets(bji.TargetPath.Substring(0, 3), String.Empty,
                            (long)(dev1 == null ? 0 : dev1.DeviceCapacity * 512),
                            (long)(dev1 == null ? 0 : (dev1.DeviceCapacity - dev1.DeviceUsedSpace) * 512), DeviceInterfaces.Sata,
                            false);

                        // Adds the drive only if its letter is not listed yet (a mapped drive
                        // shows its letter in Display), which keeps the letters unique.
                        // SingleOrDefault relies on that uniqueness, since it throws on two
                        // matches.
                        if (backupTargets.SingleOrDefault(x => String.Equals(x.Display, bt.RootDir, StringComparison.OrdinalIgnoreCase)) == null)
                        {
                            backupTargets.Add(bt);
                            mTargetLookup.Add(bt.RootDir, bt);
                        }
                    }
                }
            }

            // Add the option to run the backup locally
            if (BackupConfig.Instance.ConfigExecutiveSoftware ||
                BackupConfig.Instance.ConfigSurvivalSoftware ||
                BackupConfig.Instance.ConfigExpressSoftware)
            {
                // Added only when one of the three product flags is set. For a target starting
                // with a backslash, SetTargetDriveItem looks for an entry whose Display equals
                // this same string.
                BackupTargets runLocal = new BackupTargets(AppStrings.ItemBrowser_NodeNetwork, String.Empty, 0, 0, DeviceInterfaces.Network, true);
                backupTargets.Add(runLocal);
                mTargetLookup.Add(runLocal.RootDir, runLocal);
            }

            return backupTargets;
        }

        /// <summary>
        /// Refreshes each entry still labelled "Locked" in place with its current label, tooltip
        /// header and sizes, e.g. a header of "E: &lt;Data&gt;". Once relabelled, the entry no
        /// longer matches on later scans. Because the try surrounds the loop, the first exception
        /// is logged and ends the whole scan.
        /// </summary>
        public void ScanVolumesForUnlockedDrives()
        {
            try
            {
                foreach (BackupTargets mrt in mRestoreTargets)
                {
                    if (mrt.VolumeLabel == "Locked")
                    {
                        DriveInfo di = new DriveInfo(mrt.RootDir);
                        mrt.VolumeLabel = new DriveInfo(mrt.RootDir).VolumeLabel;
                        mrt.TooltipHeader = mrt.RootDir.Substring(0, 2) + " <" + mrt.VolumeLabel + ">";
                        mrt.CapacityStr = ((ulong)di.TotalSize).ToFileSize();
                        mrt.FreeSpaceStr = ((ulong) di.TotalFreeSpace).ToFileSize();
                    }
                }
            }
            catch (Exception ex1)
            {
                MainWindow.Instance.mAppLog.LogError("ScanVolumesForUnlockedDrives: Exception error=" + ex1.Message);
            }
        }

        /// <summary>
        /// As a class handler, this runs for a selection change in any ListBox in the application.
        /// List boxes whose selection is not a BackupTargets, and empty selections, return early. A
        /// SelectionChanged whose source is not a ListBox leaves listBoxView null, and the
        /// resulting exception is logged.
        /// </summary>
        private void ItemSelected(object sender, RoutedEventArgs e)
        {
            ListBox listBoxView = e.OriginalSource as ListBox;

            try
            {
                BackupTargets selectedItem = listBoxView.SelectedItem as BackupTargets;

                if (selectedItem == null)
                    return;

                // Reselecting the same root, compared by RootDir, does nothing.
                if (mCurrentListItem == null || selectedItem.RootDir != mCurrentListItem.RootDir)
                {
                    mCurrentListItem = selectedItem;

                    // Password prompt must be modal, so it will give us input focus
                    if (mCurrentListItem.VolumeLabel == "Locked")
                    {
                        // Starts the prompt from the current directory and blocks the UI thread
                        // until it exits. A non-zero exit code triggers the rebuild; zero leaves
                        // the list unchanged.
                        Process getPassword = new Process { StartInfo = {
                            FileName = "PasswordPrompt.exe",
                            Arguments = "/LockStatus /NoOptions",
                            WorkingDirectory = Environment.CurrentDirectory
                            } };
                        getPassword.Start();
                        getPassword.WaitForExit();

                        if (getPassword.ExitCode != 0)
                        {
                            mOriginalTarget = mCurrentListItem.RootDir;
                            mRestoreTargets = GetRestoreTargets();
                            // Reselects by the ListBox's index, which relies on the rebuilt list
                            // keeping the same order.
                            mRestoreTargets[(sender as ListBox).SelectedIndex].IsTargetSelected = true;
                            DeviceConnectedRoutine();
                        }
                    }

                    // Sent for every newly chosen target, locked or not, after any prompt has
                    // finished.
                    if (selectedItem != null)
                        TreeBrowser.Mediator.NotifyColleagues("targetChanged", selectedItem);
                }
            }
            catch (Exception e1)
            {
                MainWindow.Instance.mAppLog.LogError("ItemSelected: Exception error=" + e1.Message);
            }
        }

        /// <summary>
        /// Maps a path to a listed target. A path starting with a backslash goes to the network
        /// entry; otherwise the first letters must match ignoring case, and both strings must agree
        /// on having ':' second. For example "d:\Docs" matches an entry shown as "D:\", while
        /// "Data" does not. The target must be non-empty, SingleOrDefault throws if two entries
        /// match, and a null list after a failed rebuild returns early.
        /// </summary>
        public override void SetTargetDriveItem(string target)
        {
            if (mRestoreTargets == null)
                return;

            int index = 0;
            BackupTargets driveItem =
                target[0] == '\\'
                    ? mRestoreTargets.SingleOrDefault(x => x.Display == AppStrings.ItemBrowser_NodeNetwork)
                    : mRestoreTargets.SingleOrDefault(x => Char.ToUpper(x.Display[0]) == Char.ToUpper(target[0]) && (x.Display.Length > 1 && x.Display[1] == ':') == (target.Length > 1 && target[1] == ':'));

            if (driveItem != null)
            {
                // Notifies the first colleague registered for "targetChanged" directly, then marks
                // the entry selected and records the path as mOriginalTarget.
                mCurrentList["targetChanged"][0].MessageNotification("targetChanged", driveItem);
                driveItem.IsTargetSelected = true;
                mSelectedDisconnectIndex = index;
                mOriginalTarget = target;
            }
        }

        /// <summary>
        /// Returns mOriginalTarget with its letter upper-cased, e.g. "e:\Data" becomes "E:\Data".
        /// It throws when mOriginalTarget is empty.
        /// </summary>
        public override string GetDisconnectedPath()
        {
            return Char.ToUpper(mOriginalTarget[0]) + mOriginalTarget.Substring(1);
        }

        public override void MessageNotification(string message, object args)
        {
            switch (message)
            {
                case "externalDeviceConnected":
                    // fConnected ends true only when the selected target sits on the same letter
                    // as mOriginalTarget. Otherwise backupSourcePath keeps the selected root, or
                    // falls back to mOriginalTarget when that drive is no longer ready.
                    bool fConnected = false;
                    string backupSourcePath = String.Empty;

                    // First - clear out any selected targets and see if we even care about this device
                    try
                    {
                        foreach (BackupTargets mrt in mRestoreTargets)
                        {
                            if (mrt.IsTargetSelected)
                            {
                                fConnected = true;
                                // Example: selected "E:\" with mOriginalTarget "e:\Data" keeps
                                // fConnected true and stops the scan. An empty mOriginalTarget
                                // throws here and is logged as error1.
                                if (Char.ToLower(mrt.RootDir[0]) == Char.ToLower(mOriginalTarget[0]))
                                    break;

                                fConnected = false;
                                if (!new DriveInfo(mrt.RootDir).IsReady)
                                {
                                    backupSourcePath = mOriginalTarget; // restore to original path
                                    mrt.IsConnected = false;        // don't show this target if we lose it
                                }
                                else
                                {
                                    backupSourcePath = mrt.RootDir;
                                }
                                break;
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        MainWindow.Instance.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error1=" + e1.Message);
                    }

                    // Now look up our device
                    try
                    {
                        // If the rebuild throws, mRestoreTargets stays null and SetTargetDriveItem
                        // returns early until the next rebuild.
                        mRestoreTargets = null; // Force a complete refresh
                        mRestoreTargets = GetRestoreTargets();

                        if (fConnected)
                        {
                            DeviceConnectedRoutine();
                            // Order matters: subscribers see the new list first, then the first
                            // entry is marked, SetTargetDriveItem selects the matching one, and
                            // the "setTargetPath" colleague receives the tree path.
                            mRestoreTargets[mSelectedDisconnectIndex].IsTargetSelected = true;
                            SetTargetDriveItem(Char.ToUpper(mOriginalTarget[0]) + mOriginalTarget.Substring(1));
                            IColleague targetPath = mCurrentList["setTargetPath"][0];
                            // The letter's case signals readiness: "e:\Data" is passed as
                            // "E:\Data" when the volume is ready and as "e:\Data" when it is not.
                            // This is the same lower-case form job paths use for locked targets.
                            String source = new DriveInfo(mOriginalTarget).IsReady ? Char.ToUpper(mOriginalTarget[0]) + mOriginalTarget.Substring(1) : Char.ToLower(mOriginalTarget[0]) + mOriginalTarget.Substring(1);
                            targetPath.SetTargetTreePath(source, mTabNumber);
                        }
                        else
                        {
                            // The static flag stays raised while the selection and the event
                            // handlers run, and is lowered afterwards. When backupSourcePath is
                            // not in the lookup, the first entry is selected, and an empty list
                            // throws into the log below.
                            TargetRootController._IgnoreSelections = true;
                            // Let's select our last target device, or the first one in the list
                            if (mTargetLookup.ContainsKey(backupSourcePath))
                                this[backupSourcePath]
                                    .IsTargetSelected = true;
                            else
                                mRestoreTargets[0].IsTargetSelected = true;
                            DeviceConnectedRoutine();
                            TargetRootController._IgnoreSelections = false;
                        }
                    }
                    catch (Exception e1)
                    {
                        MainWindow.Instance.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error2=" + e1.Message);
                    }
                    break;

                case "selectTargetDevice":
                    try
                    {
                        // args must be an int index into the current list; a wrong type or range
                        // is logged. Setting false before true forces a change even when the entry
                        // was already selected.
                        int index = (int)args;
                        mRestoreTargets[index].IsTargetSelected = false;
                        mRestoreTargets[index].IsTargetSelected = true;
                        // mOriginalTarget is filled only when empty: with the first disconnected
                        // target's root if there is one, otherwise with the chosen target's root.
                        if (mOriginalTarget == String.Empty)
                        {
                            // Select first inactive target
                            BackupTargets d = mRestoreTargets.FirstOrDefault(x => x.IsConnected == false);
                            if (d != null)
                                mOriginalTarget = d.RootDir;
                        }
                        if (mOriginalTarget == String.Empty)
                            mOriginalTarget = mRestoreTargets[index].RootDir;


                        // Uses the mediator's current list at message time, not the list captured
                        // for this tab at construction.
                        TreeBrowser.Mediator.mCurrentList["targetChanged"][0].MessageNotification("targetChanged", mRestoreTargets[index]);
                    }
                    catch (Exception e1)
                    {
                        MainWindow.Instance.mAppLog.LogError("MessageNotification: SelectTargetDevice error=" + e1.Message);
                    }
                break;
            }
        }

        #endregion
    }
}
