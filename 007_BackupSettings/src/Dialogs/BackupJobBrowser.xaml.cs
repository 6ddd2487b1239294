/*
 * A WPF window for building a new backup job or editing the current one. Each target gets its own
 * tab, and each tab's tree controllers talk through a Mediator instance chosen by tab position.
 * The window is a lazily built singleton reached through Inst, and the static dependency-property
 * wrappers also go through Inst. Window_Loaded either restores the job's switches and items or
 * picks an initial target. OK and Backup both end in UpdateJob, which collects items from the
 * mediators, checks and rewrites target paths, and then saves the job. The last tab is normally a
 * narrow "plus" tab (TabWidth 40) that turns into a real tab when selected, up to five tabs.
 */
using BackupUtilities;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using BackupSettings.TreeBrowser;
using BackupSettings.TreeBrowser.Controllers;
using BackupSettings.TreeBrowser.Views;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupSettings.DataAccess;
using System.IO;
using System.Windows.Threading;
using static PipeServer;

namespace BackupSettings.Dialogs
{
    public partial class BackupJobBrowser : Window
    {
        /// <summary>
        /// Set once when the type is first used. The `as` cast makes this null if the application's
        /// main window is not a MainWindow.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// The repository's current job, captured by Inst. Window_Loaded restores the switches from
        /// it when it is non-null and otherwise picks an initial target. UpdateJob declares a local
        /// of the same name, so it does not use this field.
        /// </summary>
        private static BackupJobs mJob = null;
        public static BackupJobBrowser mInst = null;
        /// <summary>
        /// Setting this makes the next Inst access build a fresh window; Inst clears it again.
        /// </summary>
        public static bool mReset = false;
        /// <summary>
        /// True edits MainWindow.mJobs.mCurrentJob; false makes Inst open two tabs and makes
        /// UpdateJob create a new job.
        /// </summary>
        public static bool mIsEdit = true;
        /// <summary>
        /// Filled in Window_Loaded from the switches after they are set from the job. UpdateJob
        /// compares the ransomware and realtime values against the switches on save, so only
        /// changed settings are pushed. They stay false for a new job.
        /// </summary>
        public bool mRansomInitialState = false;
        public bool mRealtimeInitialState = false;
        public bool mShutdownInitialState = false;
        /// <summary>
        /// Number of tabs created so far, used as the number for the next JobTargetItem.
        /// CloseCommandHandler lowers it, except when it re-creates the plus tab at the five-tab
        /// limit.
        /// </summary>
        public int mTabCounter = 0;
        /// <summary>
        /// Bound to tcBackupItems in Inst; a tab's position in this list is also its Mediator
        /// instance index.
        /// </summary>
        public ObservableCollection<JobTargetItem> JobTabs = new ObservableCollection<JobTargetItem>();
        /// <summary>
        /// False only while five real tabs exist and no plus tab is shown.
        /// </summary>
        private bool mIsNewItemTabDisplayed = true;
        /// <summary>
        /// Set by CloseCommandHandler so that TabControl_SelectionChanged ignores the selection
        /// changes caused by removing a tab.
        /// </summary>
        private bool mIsRemoveTabInProgress = false;

        #region Public Properties

        private int _returnCode;
        /// <summary>
        /// Read by the caller after the dialog closes: 0 for cancel, 1 for OK (saved), 2 for save
        /// and start a backup.
        /// </summary>
        public int Result
        {
            get { return _returnCode; }
            set { _returnCode = value; }
        }

        #endregion

        // constructor
        public BackupJobBrowser()
        {
            // Each new tab gets its view, whose controllers register in the mediator table the
            // tab has just added.
            JobTabs.CollectionChanged += (s, e) =>
            {
                // NewItems is null for removals and resets, so only added tabs get a view.
                if (e.NewItems != null)
                {
                    foreach (JobTargetItem item in e.NewItems)
                    {
                        item.TabView = new BackupItemsView();
                    }
                }
            };
        }

        #region Event Handlers
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Maximizing is done only after the content has rendered.
            WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// The static wrapper below reads and writes through Inst, so touching it builds the window
        /// if none exists, and it needs Inst to be non-null.
        /// </summary>
        public static readonly DependencyProperty IsTargetRemovableProperty =
            DependencyProperty.Register("IsTargetRemovable", typeof(bool), typeof(BackupJobBrowser), new PropertyMetadata(false));

        public static bool IsTargetRemovable
        {
            get { return (bool)Inst.GetValue(IsTargetRemovableProperty); }
            set { Inst.SetValue(IsTargetRemovableProperty, value); }
        }

        /// <summary>
        /// Instance properties bound from XAML through DataContext = mInst; tsRealtime_Checked and
        /// btnSchedule_Click keep them from both being true.
        /// </summary>
        public bool IsRealtimeTurnedOn
        {
            get { return (bool)GetValue(IsRealtimeTurnedOnProperty); }
            set { SetValue(IsRealtimeTurnedOnProperty, value); }
        }

        public bool IsSchedulingTurnedOn
        {
            get { return (bool)GetValue(IsSchedulingTurnedOnProperty); }
            set { SetValue(IsSchedulingTurnedOnProperty, value); }
        }

        public static readonly DependencyProperty IsRealtimeTurnedOnProperty =
            DependencyProperty.Register("IsRealtimeTurnedOn", typeof(bool), typeof(BackupJobBrowser), new PropertyMetadata(false));

        public static readonly DependencyProperty IsSchedulingTurnedOnProperty =
            DependencyProperty.Register("IsSchedulingTurnedOn", typeof(bool), typeof(BackupJobBrowser), new PropertyMetadata(false));

        public static readonly DependencyProperty IsBackupItemsCheckedProperty =
            DependencyProperty.Register("IsBackupItemsChecked", typeof(bool), typeof(BackupJobBrowser), new PropertyMetadata(false));

        /// <summary>
        /// Set true by Inst in edit mode; static like the other wrappers, so it always targets the
        /// singleton.
        /// </summary>
        public static bool IsBackupItemsChecked
        {
            get { return (bool)Inst.GetValue(IsBackupItemsCheckedProperty); }
            set { Inst.SetValue(IsBackupItemsCheckedProperty, value); }
        }

        public static readonly DependencyProperty IsSourceItemsCheckedProperty =
            DependencyProperty.Register("IsSourceItemsChecked", typeof(bool),
            typeof(BackupJobBrowser), new PropertyMetadata(false));

        /// <summary>
        /// Recomputed in CloseCommandHandler as "any remaining tab has source items".
        /// </summary>
        public static bool IsSourceItemsChecked
        {
            get { return (bool)Inst.GetValue(IsSourceItemsCheckedProperty); }
            set { Inst.SetValue(IsSourceItemsCheckedProperty, value); }
        }

        public static readonly DependencyProperty IsTrialSoftwareBrowserProperty =
            DependencyProperty.Register("IsTrialSoftwareBrowser", typeof(bool),
            typeof(BackupJobBrowser), new PropertyMetadata(false));
        /// <summary>
        /// Copied from SoftwareTrial.IsTrial each time the window loads.
        /// </summary>
        public static bool IsTrialSoftwareBrowser
        {
            get { return (bool)Inst.GetValue(IsTrialSoftwareBrowserProperty); }
            set { Inst.SetValue(IsTrialSoftwareBrowserProperty, value); }
        }

        // singleton instance
        public static BackupJobBrowser Inst
        {
            get
            {
                // Builds the window on first use, or again after mReset was set.
                if (mInst == null || mReset)
                {
                    // exit here if we are cloning as this window is not allowed but only there for porting
                    if (MainWindow.mBackupConfig.ConfigCloningSoftware)
                    {
                        // When cloning is configured no window is built and callers get null,
                        // including the static property wrappers above.
                        return null;
                    }

                    // create new browser dialog
                    mInst = new BackupJobBrowser();

                    // constants
                    try  // only required for design tools
                    {
                        mInst.Owner = (Window)mMainWin;
                    }
                    catch (Exception ) { }
                    // InitializeComponent is called here rather than in the constructor, so named
                    // elements such as columnSchedule and tcBackupItems exist only after going
                    // through Inst.
                    mInst.InitializeComponent();
                    mInst.DataContext = mInst;
                    mInst.Title = mMainWin.GetTitle();
                    // Collapses the schedule column to zero width when ArgsIsLoadJobEditor is set;
                    // otherwise it takes a star share of the grid.
                    mInst.columnSchedule.Width = MainWindow.ArgsIsLoadJobEditor ? new GridLength(0) : new GridLength(1, GridUnitType.Star);

                    // reset the mReset flag to prevent erroneous re-loads
                    mReset = false;

                    // populate the backup items if we are in edit mode which is the default mode
                    try
                    {
                        // create tab controls for backup
                        if (mIsEdit == false)
                        {
                            // New job: tab 1 is a real tab and tab 2 is the plus tab, leaving
                            // mTabCounter at 2.
                            mInst.JobTabs.Add(new JobTargetItem(++mInst.mTabCounter, true));
                            mInst.JobTabs.Add(new JobTargetItem(++mInst.mTabCounter, false));
                        }
                        else
                        {
                            // Edit mode opens one real tab per unique target. For example, 3
                            // targets give tabs 1 to 3 and then plus tab 4, with the counter at 4.
                            // With 5 targets the counter reaches 5 and no plus tab is added.
                            MainWindow.mJobs.mCurrentJob.mUniqueTargets.ForEach(s =>
                            {
                                mInst.JobTabs.Add(new JobTargetItem(++mInst.mTabCounter, true));
                            });
                            if (mInst.mTabCounter < 5)
                            {
                                mInst.JobTabs.Add(new JobTargetItem(++mInst.mTabCounter, false));
                            }

                            // An existing job already has items, so both checked flags start true.
                            IsBackupItemsChecked = true;
                            IsSourceItemsChecked = true;
                        }

                        // Captured in both modes; for a new job this is whatever the repository
                        // currently holds.
                        mJob = BackupJobRepository.Instance.mCurrentJob;
                        mInst.tcBackupItems.DataContext = mInst.JobTabs;
                    }
                    catch (System.Exception e)
                    {
                        // Errors are logged and the partly populated window is still returned.
                        MainWindow.mAppLog.LogError("BackupJobBrowser: Exception error=" + e.Message);
                    }

                    // reset the mReset flag to prevent erroneous re-loads
                    mReset = false;
                }
                return mInst;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IsTrialSoftwareBrowser = SoftwareTrial.IsTrial;

            // Only an existing job restores device, switches and items; otherwise a default target
            // is chosen.
            if (mJob != null)
            {
                string deviceSignature;

                // assign current device
                try
                {
                    // Looks up the partition by the upper-cased drive letter of the first item's
                    // target; for example, a target "e:\Backup" uses key 'E'. The last two
                    // characters are then cut off to get the device-signature key. A missing key
                    // is caught below and only logged.
                    deviceSignature = DeviceRepository.mPartitionLookup[char.ToUpper(mJob[0].TargetPath[0])];

                    // remove partition from Signature
                    deviceSignature = deviceSignature.Remove(deviceSignature.Length - 2, 2);

                    // update current device
                    mMainWin.mDevice = mMainWin.devices.mDeviceSigLookup[deviceSignature];
                }
                catch (System.Exception ex)
                {
                    MainWindow.mAppLog.LogError("Window_Loaded: Exception error looking up target device=" + ex.Message);
                }

                // ransomware protection state
                mInst.tsRansom.IsChecked = mJob.IsRansomwareProtection;

                // shutdown in progress state
                mInst.tsShutdown.IsChecked = mJob.IsShutdownOnComplete;

                // scheduling state
                IsSchedulingTurnedOn = (mJob.Schedule.triggerCount > 0);

                // realtime backup selector
                IsRealtimeTurnedOn = (mJob.IsRealTimeBackup);

                // save the ransomware state
                mRansomInitialState = mInst.tsRansom.IsChecked == true;

                // save the realtime state
                mRealtimeInitialState = mInst.tsRealtime.IsChecked == true;

                // save the shutdown state
                mShutdownInitialState = mInst.tsShutdown.IsChecked == true;

                // Invoke at Send priority runs the delegate synchronously on the UI thread before
                // Window_Loaded returns. A new Mediator fills the tabs from
                // MainWindow.mJobs.mCurrentJob.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send,
                new ThreadStart(() =>
                {
                    try
                    {
                        // load backup items
                        Mediator med = new Mediator();
                        med.PopulateBackupJobItems(MainWindow.mJobs.mCurrentJob);
                    }
                    catch (Exception w)
                    {
                        MainWindow.mAppLog.LogError("Window_Loaded: Exception error populating backup items=" + w.Message);
                    }
                }));
            }
            else
            {
                SetInitialBackupTarget();
            }
        }

        /// <summary>
        /// Picks the first target in the current tab's selector list that is neither the network
        /// node nor the Windows drive root. Path.GetDirectoryName("C:\Windows") gives "C:\". For
        /// example, the list [network, C:\, E:\] with Windows on C: selects index 2. If nothing
        /// qualifies, index 0 is selected and the target tree is pointed at the user backup path.
        /// </summary>
        private void SetInitialBackupTarget()
        {
            try
            {
                bool mSelectedItem = false;
                int i = 0;

                // this will not be null
                foreach (BackupTargets item in (Mediator.mCurrentList["setTargetDriveItem"][0] as TargetSelectorController).mBackupTargets)
                {
                    // i is only incremented for skipped entries, so after the break it is the
                    // index of the match.
                    if (item.RootDir != AppStrings.ItemBrowser_NodeNetwork &&
                        item.RootDir != Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
                    {
                        mSelectedItem = true;
                        break;
                    }
                    i++;
                }

                if (!mSelectedItem)
                {
                    i = 0;
                }

                // this will select First valid path from combo box in Target Drive to use
                TreeBrowser.Mediator.NotifyColleagues("selectTargetDevice", i);

                if (!mSelectedItem)
                {
                    // Queued at ApplicationIdle so the target tree is set after the pending load
                    // and layout work has run.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                        new ThreadStart(() =>
                        {
                            // create missing backup path on first run only
                            string mUserBackupPath = Logging.GetUserBackupPath();
                            if (!Directory.Exists(mUserBackupPath))
                            {
                                Directory.CreateDirectory(mUserBackupPath);
                            }

                            (Mediator.mCurrentList["setTargetPath"][0] as TargetRootController).SetTargetTreePath(Logging.GetUserBackupPath(), 0);
                        }));
                }
            }
            catch (Exception e)
            {
                MainWindow.mAppLog.LogError("SetInitialBackupTarget: Exception error=" + e.Message);
            }
        }

        /// <summary>
        /// The command parameter is the 1-based tab number. The tab and its Mediator instance are
        /// removed at the same index, then selection, the counter and captions are adjusted.
        /// </summary>
        private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter != null)
            {
                try
                {
                    // do not update the tabcounter in item removal function
                    mIsRemoveTabInProgress = true;

                    // The cast assumes the parameter is a boxed Int32; any other type throws and
                    // is logged by the catch below.
                    Int32 indx = ((Int32)e.Parameter) - 1;
                    JobTabs.RemoveAt(indx);
                    Mediator.RemoveInstance(indx);
                    IsSourceItemsChecked = Mediator.mMasterList.Exists(m => m["getSourceItems"][0].GetSourceTreeItems().Count > 0);

                    // set the current instance and switch tabs if neccessary
                    if (mTabCounter == 5 && mIsNewItemTabDisplayed == false)
                    {
                        // select the previous tab
                        Mediator.SetCurrentInstance(mInst.mTabCounter - 2);

                        // re-create the plus sign
                        mInst.JobTabs.Add(new JobTargetItem(mInst.mTabCounter + 1, false));
                        mIsNewItemTabDisplayed = true;
                    }
                    else
                    {
                        // For example, with tabs [1, 2, plus 3] and tab 1 closed, the counter
                        // drops to 2; the list [2, plus 3] is renumbered below to [1, plus 2].
                        mTabCounter -= 1;
                    }

                    // check if currently selected tab
                    if ((JobTabs[mInst.mTabCounter - 1].TabWidth == 40) || (mTabCounter == 5))
                    {
                        JobTabs[mInst.mTabCounter - 1].IsTabSelected = false;
                        JobTabs[mInst.mTabCounter - 2].IsTabSelected = true;
                    }

                    // adjust indexes
                    foreach (JobTargetItem item in JobTabs)
                    {
                        // update
                        if (item.TabIndx > indx)
                        {
                            // Each tab after the removed one shifts down by one. Real tabs get a
                            // caption rebuilt from the new index; the plus tab keeps an empty
                            // caption.
                            item.TabIndx -= 1;

                            // add title
                            if (item.mTabWidth != 40)
                            {
                                item.TabCaption = AppStrings.ItemBrowser_BackupTab + item.mTabIndex;
                            }
                            else  // remove title
                            {
                                item.TabCaption = String.Empty;
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    MainWindow.mAppLog.LogError("TabControl_SelectionChanged: Exception error=" + ex.Message);
                }
                finally
                {
                    // Always cleared so later selection changes are handled again, even if removal
                    // threw.
                    mIsRemoveTabInProgress = false;
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Mediator state is static, so it is cleaned up here when the window closes.
            Mediator.Clean();
        }

        /// <summary>
        /// Reloads jobs and devices, then sends "externalDeviceConnected" to every tab's mediator
        /// so each tab refreshes its device lists. Nothing is sent when Mediator.mCurrentMediator
        /// is -1.
        /// </summary>
        public void BrowserUpdateDriveList()
        {
            try
            {
                BackupJobRepository.Instance.LoadBackupJobs();
                mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, true, true);
                mMainWin.devices.ConvertJobItemsFromStringsToLetters();

                int mCurrentInstance = Mediator.mCurrentMediator;
                if (mCurrentInstance != -1)
                {
                    // Saved first, because selecting tabs in the loop changes the selection and,
                    // through TabControl_SelectionChanged, the current Mediator instance.
                    int mCurrentSelectedTab = tcBackupItems.SelectedIndex;
                    for (int i = 0; i < Mediator.mMasterList.Count; i++)
                    {
                        // The plus tab is not selected, since selecting it would turn it into a
                        // real tab.
                        if (JobTabs[i].mTabWidth != 40)
                        {
                            JobTabs[i].IsTabSelected = true;
                        }
                        Mediator.SetCurrentInstance(i);
                        Mediator.NotifyColleagues("externalDeviceConnected", null);
                    }
                    // Restores the mediator instance and tab that were current before the loop.
                    Mediator.SetCurrentInstance(mCurrentInstance);
                    JobTabs[mCurrentSelectedTab].IsTabSelected = true;
                }
            }
            catch (System.Exception e)
            {
                MainWindow.mAppLog.LogError("BrowserUpdateDriveList: Exception error=" + e.Message);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = 0;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // check for program files, windows and other directories which are not allowed in data-only mode
            try
            {
                bool mIsError = false;

                // Warns, without blocking, when any tab's source items sit in system locations.
                for (int j = 0; j < Mediator.mMasterList.Count; j++)
                {
                    foreach (string src in TreeBrowser.Mediator.mMasterList[j]["getSourceItems"][0].GetSourceTreeItems())
                    {
                        // Takes the item's parent folder, lower-cased; for example "C:\Program
                        // Files\App\x.dll" becomes "c:\program files\app". An item without a
                        // backslash makes Substring throw, and the check then stops at the catch
                        // below.
                        string sourcePath = src.Substring(0, src.LastIndexOf('\\')).ToLower();

                        if (sourcePath.Contains(BackupUtilities.Shared.GetSpecialFolderPath.GetProgramFilesFolder().ToLower()) ||
                            sourcePath.Contains(BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder().ToLower()) ||
                            sourcePath.Contains(BackupUtilities.Shared.GetSpecialFolderPath.GetProgramFilesX86Folder().ToLower()) ||
                            sourcePath.Contains(BackupUtilities.Shared.GetSpecialFolderPath.GetProfileFolder().ToLower() + @"\appdata") ||
                            sourcePath.Contains(BackupUtilities.Shared.GetSpecialFolderPath.GetCommonAppDataFolder().ToLower()))
                        {
                            mIsError = true;
                        }
                        else if ((sourcePath.Equals(BackupUtilities.Shared.GetSpecialFolderPath.GetProfileFolder().ToLower())) ||
                          sourcePath.Equals(BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder().ToLower()[0] + @":\users") ||
                          sourcePath.Equals(BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder().ToLower()[0] + @":"))
                        {
                            mIsError = true;
                        }
                    }
                }

                if (mIsError == true)
                {
                    bool? result = (new PopupDialog(global::Shared.SkinSettingsAccess.ProductName,
                        "Selecting system folders is not recommended for data-only backups.\r\n\r\nAre you sure you want to continue?",
                        true)).ShowDialog();
                    // Only an explicit false cancels; true or null continues with the save.
                    if (result == false)
                    {
                        return;
                    }
                }
            }
            catch (System.Exception ex)
            {
                MainWindow.mAppLog.LogError("BrowserUpdateDriveList: System folder warning exception error=" + ex.Message);
            }

            // update service with ransomware setting
            try
            {
                // Runs only when the ransomware switch is off for an existing job. If the job's
                // target device is marked protected, a TargetStatus message carrying the device's
                // AlternateId goes to the service pipe. A missing signature key is caught and
                // logged, and saving goes on.
                if (tsRansom.IsChecked == false && mJob != null)
                {
                    Devices dev = mMainWin.devices.mDeviceSigLookup[mJob.TargetSignature];
                    if (dev.IsDeviceProtected)
                    {
                        MessageStruct msg;

                        msg = new MessageStruct()
                        {
                            id = MessageFlag.TargetStatus,
                            message = "/L 0 /T " + dev.AlternateId
                        };
                        MainWindow.mServicePipe.SendMessage(msg);

                        MainWindow.mAppLog.LogText("Initialize: SendMessage=TargetStatus -> " + dev.AlternateId);
                    }
                }
            }
            catch (System.Exception z)
            {
                MainWindow.mAppLog.LogError("BrowserUpdateDriveList: Ransomware protection exception error=" + z.Message);
            }

            // update the job and store it in the database
            if (UpdateJob() == true)
            {
                // once we exit here everything is saved sucessfully and we are free to quit
                Result = 1;
                DialogResult = true;
            }
        }

        /// <summary>
        /// Saves the same way as OK but skips the system-folder warning and the ransomware message,
        /// and reports 2 so the caller starts a backup.
        /// </summary>
        private void btnBackup_Click(object sender, RoutedEventArgs e)
        {
            if (UpdateJob() == true)
            {
                Result = 2;
                DialogResult = true;
            }
        }

        /// <summary>
        /// Builds or updates the job from the switches and the tabs' items, checks and rewrites
        /// each item's target path, saves the job and reloads the repository. It returns false only
        /// when an item's source folder equals its target; the wait cursor is reset on both return
        /// paths.
        /// </summary>
        private bool UpdateJob()
        {
            // long running task - so show that
            Mouse.OverrideCursor = Cursors.Wait;
            // create a new backup job if it doesn't already exist
            BackupJobs mJob = null;
            bool mIsNetworkDriveUsed = false;
            if (mIsEdit == false)
            {
                // create a new job since doesn't exist
                mJob = new BackupJobs();
                // A new job gets a fresh Guid, which is also used in its schedule name and passed
                // to AppendVersionFolder.
                mJob.JobId = Guid.NewGuid();
                mJob.JobName = AppStrings.JobName_Data;

                // scheduling properties
                mJob.Schedule = new BackupSchedule();
                mJob.Schedule.type = BackupConfig.JobScheduleType.EveryDay;
                mJob.Schedule.name = global::Shared.SkinSettingsAccess.ProductName + " - Backup Job {" + mJob.JobId + "}";
                // A new job gets a daily schedule with a 39-element trigger array.
                mJob.Schedule.triggers = new int[39];

                // add monitoring to job
                mJob.IsBackupMonitoring = true;
                mJob.BackupCreationStatus = 1;
            }
            else
            {
                mJob = MainWindow.mJobs.mCurrentJob;
                mJob.IsInitialBackupComplete = false;
                // In edit mode the job's pending changes are flushed before its items are
                // collected again.
                mJob.FlushJobChanges();
            }

            // update job properties
            mJob.IsRealTimeBackup = (mInst.tsRealtime.IsChecked == true ? true : false);
            mJob.IsShutdownOnComplete = (mInst.tsShutdown.IsChecked == true ? true : false);

            // items
            TreeBrowser.Mediator med = new TreeBrowser.Mediator();
            // A fresh Mediator fills mJob.JobItems from the tabs.
            med.RetrieveBackupItems(mJob);

            foreach (BackupJobItem item in mJob.JobItems)
            {
                // Compares the source item's parent folder with the target, both ending in a
                // backslash. Drive roots (length 3 or less, like "D:\") already have one. For
                // example, source "D:\Docs\a.txt" gives "D:\Docs\", and target "D:\Docs" becomes
                // "D:\Docs\", which is rejected.
                string item_path = item.SourcePath.Substring(0, item.SourcePath.LastIndexOf('\\')) + '\\';
                string target = (item.TargetPath.Length > 3 ? item.TargetPath + '\\' : item.TargetPath);

                // prevent source and target items from being same for a data-only backup job
                if (item_path == target)
                {
                    MessageBox.Show(AppStrings.Errors_SourceTargetSame, global::Shared.SkinSettingsAccess.ProductName);
                    Mouse.OverrideCursor = null;
                    return false;
                }

                // check for a network target and replace it with a legacy path
                try
                {
                    // we should never be null here
                    BackupTargets bt = (TreeBrowser.Mediator.mCurrentList["setTargetDriveItem"][0] as TargetSelectorController).mBackupTargets.FirstOrDefault(x => target.StartsWith(x.RootDir));

                    // not null and not a physical device
                    if (bt != default(BackupTargets) && bt.RootDir != bt.Display)
                    {
                        // save network drive usage state
                        mIsNetworkDriveUsed = true;

                        // revert the network path to local drive since network is not supported
                        item.TargetPath = item.TargetPath.Replace(bt.RootDir, bt.Display[0] + ":");
                        if (item.TargetPath.EndsWith(":"))
                        {
                            item.TargetPath = item.TargetPath + @"\";
                        }
                        MainWindow.mAppLog.LogError("UpdateJob: Network target replaced -> " + bt.RootDir + " for " + bt.Display);
                    }
                    // a UNC target is a network drive
                    if (target.StartsWith(@"\\"))
                    {
                        // save network drive usage state
                        mIsNetworkDriveUsed = true;
                    }
                }
                catch (System.Exception e)
                {
                    MainWindow.mAppLog.LogError("UpdateJob: Backup target exception error=" + e.Message);
                }

                DateTime now = DateTime.Now;

                // create a version folder at the end of the target path
                item.TargetPath = BackupUtil.AppendVersionFolder(mJob.JobId, item.TargetPath, (mJob.IsRealTimeBackup ? 0 : 2), now, MainWindow.mAppLog) + "\\" + item.SourcePath[0];
            }

            if (mIsEdit == true)
            {
                mJob.BackupCreationStatus = 1;
                mJob.FlushJobChanges();
            }
            else
            {
                // A new job is appended with the network flag, selected, and made the current job
                // with its Guid.
                mJob.AppendNewJob(true, mIsNetworkDriveUsed);
                mJob.IsJobSelected = true;
                MainWindow.mJobs.mCurrentJob = mJob;
                MainWindow.mJobs.mCurrentJobGuid = MainWindow.mJobs.mCurrentJob.JobId;
            }

            // Reloaded after saving so MainWindow.mJobs reflects the stored job before the
            // signature and ransomware updates below.
            BackupJobRepository.Instance.LoadBackupJobs();
            mMainWin.devices.ConvertJobItemsFromStringsToLetters();

            if (mIsNetworkDriveUsed == true)
            {
                // A job using a network target gets this fixed signature literal instead of a
                // device signature.
                MainWindow.mJobs.mCurrentJob.TargetSignature = "0x87654321";
            }

            if (MainWindow.mJobs.mCurrentJob.TargetSignature != null && mMainWin.devices.mDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.TargetSignature))
            {
                Devices tmp = mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.TargetSignature];
            }

            bool enabled = (mInst.tsRansom.IsChecked == true ? true : false);
            // The ransomware setting is written only when the switch differs from its load-time
            // state; for a new job the initial state is false, so turning it on is written.
            if (mRansomInitialState != enabled)
            {
                MainWindow.mJobs.mCurrentJob.IsRansomwareProtection = (mInst.tsRansom.IsChecked == true ? true : false);
            }

            bool realtime = (mInst.tsRealtime.IsChecked == true ? true : false);
            // The server is told about the job only when the realtime switch changed since load.
            if (mRealtimeInitialState != realtime)
            {
                mJob.ServerUpdateJob(false);
            }

            // flag job created
            BackupConfig.Instance.IsBackupJobCreated = true;

            Mouse.OverrideCursor = null;

            return true;
        }

        private void btnSchedule_Click(object sender, RoutedEventArgs e)
        {
            // Turning scheduling on turns realtime off, matching tsRealtime_Checked, which turns
            // scheduling off.
            if (tsSchedule.IsChecked == true)
            {
                IsRealtimeTurnedOn = false;
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // this event will happen for all types of controls which have the e.OriginalSource property set
                if (e.OriginalSource is TabControl)
                {
                    e.Handled = true;

                    // -1 occurs while the list is changing; changes during tab removal are handled
                    // by CloseCommandHandler.
                    if (tcBackupItems.SelectedIndex == -1 || mIsRemoveTabInProgress == true)
                    {
                        return;
                    }

                    // set the current instance for Mediator
                    Mediator.SetCurrentInstance(tcBackupItems.SelectedIndex);

                    // add new tab on new tab click
                    JobTargetItem tmp = (JobTargetItem)mInst.JobTabs[tcBackupItems.SelectedIndex];
                    // Selecting the plus tab makes it a real tab. For example, with [1, 2, plus]
                    // the plus at index 2 becomes tab 3 and a new plus tab 4 is added because 3 <
                    // 5. With four real tabs plus one, the fifth tab is converted and no plus tab
                    // follows.
                    if (tmp.TabWidth == 40)
                    {
                        // rebind dialog                        
                        tmp.TabWidth = 150;
                        tmp.TabCaption = AppStrings.ItemBrowser_BackupTab + (tcBackupItems.SelectedIndex + 1).ToString();

                        // max tab control count of 5                        
                        if (mInst.JobTabs.Count < 5)
                        {
                            mInst.JobTabs.Add(new JobTargetItem(++mInst.mTabCounter, false));
                            // The selected tab's instance is set again after the Add and before
                            // the notification below.
                            Mediator.SetCurrentInstance(tcBackupItems.SelectedIndex);

                            mIsNewItemTabDisplayed = true;
                        }
                        else
                        {
                            mIsNewItemTabDisplayed = false;
                        }

                        // select first choice
                        Mediator.NotifyColleagues("selectTargetDevice", 0);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MainWindow.mAppLog.LogError("TabControl_SelectionChanged: Exception error=" + ex.Message);
            }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (e.OriginalSource is Button)
                {
                    e.Handled = true;
                    // add new tab if there is a max count of 5 controls
                    if (mIsNewItemTabDisplayed == false && (mInst.JobTabs.Count == 5))
                    {
                        // add new tab
                        mInst.JobTabs.Add(new JobTargetItem(++mInst.mTabCounter, false));
                        Mediator.SetCurrentInstance(tcBackupItems.SelectedIndex);

                        mIsNewItemTabDisplayed = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                MainWindow.mAppLog.LogError("Remove_Click: Exception error=" + ex.Message);
            }
        }

        private void tsRansom_Checked(object sender, RoutedEventArgs e)
        {
            // Ransomware protection and realtime cannot both be on. Re-enabling the realtime grid
            // also waits until scheduling is off.
            if (tsRansom.IsChecked == true)
            {
                tsRealtime.IsChecked = false;
                gridRealtime.IsEnabled = false;
            }
            else
            {
                if (IsSchedulingTurnedOn == false)
                {
                    gridRealtime.IsEnabled = true;
                }
            }
        }

        private void tsRealtime_Checked(object sender, RoutedEventArgs e)
        {
            // Realtime excludes both scheduling and ransomware, so turning it on clears both and
            // locks the ransomware grid until realtime is turned off.
            if (tsRealtime.IsChecked == true)
            {
                IsSchedulingTurnedOn = false;
                tsRansom.IsChecked = false;
                gridRansom.IsEnabled = false;
            }
            else
            {
                gridRansom.IsEnabled = true;
            }
        }
        #endregion
    }
}
