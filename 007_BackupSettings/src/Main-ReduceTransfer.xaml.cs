/*
 * Lets the user choose data to leave out of a transfer when the source data is larger than the
 * target. The running totals live in the shared ScanningForDataExclusion.Inst object: source data
 * total, target capacity, exclusion total (what still has to go) and selected total. Checkbox
 * handlers and the recycle-bin poll change those totals and then call UpdateDataSelected, which
 * redraws the two size bars, shows the remaining amount and enables the main window's Next button
 * only when that amount displays as "0.0 B". The bin size is read once in the constructor and,
 * outside Windows XP, every 8 seconds from a timer, with UI work sent through the dispatcher.
 * ReduceTransferNextHandler first has CreateUserExclusionList open mXmlWriter, walk both tree
 * roots to write path patterns, and close the writer; it then stores the maintenance flag, adjusts
 * VHD capacity and opens the formatter screen.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupSettings.Shared;
using BackupSettings.TreeBrowser.Controllers;
using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlReduceTransfer.xaml
    /// </summary>
    public partial class CtrlReduceTransfer : UserControl
    {
        #region Fields
        /// <summary>
        /// Static, so this is read once for the type from Application.Current.MainWindow; the
        /// as-cast yields null if that window is not a MainWindow.
        /// </summary>
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// First three characters of the Windows folder path, e.g. "C:\Windows" gives "C:\"; used
        /// as the recycle-bin drive and compared with tree node names to spot the boot drive.
        /// </summary>
        public static string mBootDrive = BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder().Substring(0, 3);
        /// <summary>
        /// Created only when not on Windows XP; its Elapsed event runs GetTrashCanSize, which sends
        /// all UI work through the dispatcher.
        /// </summary>
        public System.Timers.Timer mTrashCanTimer;
        /// <summary>
        /// Data context of the caption; assigning FlashingText switches between the data-fits and
        /// data-does-not-fit messages.
        /// </summary>
        public FlashingCaption mFlashingTextBinding;
        /// <summary>
        /// Data context of the whole control; its mRootItem[0] and mRootItem[1] are the two tree
        /// roots that the defaults, reset and exclusion-list code work on (the log texts call them
        /// libraries and source drives).
        /// </summary>
        public BackupSettings.TreeBrowser.Controllers.DirectorySelectorController ControllerMini { get; set; }
        /// <summary>
        /// Open only while CreateUserExclusionList runs; RecurseSelectedTreeNodes and
        /// GetExcludedItemsForBootDrive write into it, so they may only be called inside that
        /// window of time.
        /// </summary>
        private XmlWriter mXmlWriter;
        /// <summary>
        /// Snapshot of the trailing maintenance size taken in the constructor; the maintenance
        /// checkbox handlers add and subtract exactly this amount, so both directions stay
        /// symmetric.
        /// </summary>
        private ulong mMaintTotal;
        /// <summary>
        /// Default checked state for both tree roots and the temp checkbox, used by the constructor
        /// and by ResetTreeSelections.
        /// </summary>
        private bool mCheckState;
        /// <summary>
        /// Registered as a dependency property with default false; gridReduceOptions uses this
        /// control as its data context, so bindings in that grid can read it.
        /// </summary>
        public static readonly DependencyProperty IsTrailingMaintPartProperty =
            DependencyProperty.Register("IsTrailingMaintPart", typeof(bool), typeof(CtrlReduceTransfer),
                                    new PropertyMetadata(false));

        /// <summary>
        /// The wrapper goes through GetValue and SetValue so that bindings are notified when the
        /// value changes.
        /// </summary>
        public bool IsTrailingMaintPart
        {
            get { return (bool)GetValue(IsTrailingMaintPartProperty); }
            set { SetValue(IsTrailingMaintPartProperty, value); }
        }
        #endregion Fields

        #region Constructor
        /// <summary>
        /// Order matters here: static controller flags, controller and data context come first,
        /// then InitializeComponent builds the named elements that every later step uses.
        /// </summary>
        public CtrlReduceTransfer()
        {
            // Created before InitializeComponent because the caption's data context is set to it
            // right after.
            mFlashingTextBinding = new FlashingCaption();
            // Example: professional software in a normal (non-restore) run gives true; any restore
            // run gives false.
            mCheckState = ((MainWindow.mBackupConfig.ConfigProfessionalSoftware ||
                            MainWindow.mBackupConfig.ConfigSecureBootSoftware) && !MainWindow.ArgsIsRestoreProcess);

            // Everything is inside one try, so an exception at any step leaves the control partly
            // set up and is only logged.
            try
            {
                //hack for specific data size calculations
                DirectorySelectorController.mFullTree = false;
                // These static flags are set before the controller below is built, and the
                // Advanced dialog later switches mFullTree to true.
                DirectorySelectorController.mIsTabs = false;
                DirectorySelectorController.mPublicJobBrowser = false;

                // If the new controller has no saved root, the failure is logged and one more
                // controller is built; that second result is not checked again.
                ControllerMini = new DirectorySelectorController();
                if (null == ControllerMini || null == ControllerMini.mRootItemSaved)
                {
                    MainWindow.mAppLog.LogError("CtrlReduceTransfer: ControllerMini exception");
                    ControllerMini = new DirectorySelectorController();
                }
                // Static callback, so the control constructed last is the one that receives
                // data-selected updates from the controller.
                DirectorySelectorController.mDataSelectedCallback = UpdateDataSelected;
                ControllerMini.DataSource = ControllerMini.mRootItemSaved;
                ControllerMini.FontType = MainWindowBindingSettings.Instance.FontType;
                // Set before InitializeComponent so XAML bindings resolve against the controller
                // as soon as the elements exist.
                this.DataContext = ControllerMini;

                InitializeComponent();
                // The AOS button style is applied only for cloning software with the AOS skin;
                // otherwise btnAdvanced keeps its XAML style.
                if (BackupConfig.Instance.ConfigCloningSoftware && global::Shared.SkinSettingsAccess.IsAosUi)
                {
                    btnAdvanced.Style = FindResource("AOSButtonStyle") as Style;
                }
                ReduceTransferCaption.DataContext = mFlashingTextBinding;
                // Points the options grid at this control so it can read IsTrailingMaintPart.
                gridReduceOptions.DataContext = this;

                // Formatting texts
                mMainWin.FormatText(ref ReduceTransferCaption, MainWindow.UiType.SmallCaption);
                // FormatText takes the elements by ref and applies the caption and header text
                // styles.
                mMainWin.FormatText(ref tbTargetCaption, MainWindow.UiType.Header);
                
                // add handlers for expanding/collapsing nodes
                MiniFolderTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(ControllerMini.ItemExpanded));
                // Handlers are attached on the tree itself, so expand and selection events raised
                // by any child item route to the controller.
                MiniFolderTree.AddHandler(TreeView.SelectedItemChangedEvent, new RoutedEventHandler(ControllerMini.ItemSelected));

                // Retrieve Trash can data
                GetTrashCanSize(null, null);
                if (!OSVersionInfo.IsWinXp32or64)
                {
                    // 8000 ms polling interval; the first reading has already been taken above, so
                    // the display does not wait for the first tick.
                    mTrashCanTimer = new System.Timers.Timer(8000);
                    mTrashCanTimer.Elapsed += GetTrashCanSize;
                    mTrashCanTimer.Enabled = true;
                }

                // Cleared every time the control is built; ReduceTransferNextHandler sets it again
                // from the checkbox.
                MainWindow.mBackupConfig.ConfigExcludeMaintParts = false;
                mMaintTotal = ScanningForDataExclusion.Inst.mTrailingMaintSize;
                // for WinPE or if there's no maintenance part don't show the checkbox
                IsTrailingMaintPart = (0 == mMaintTotal || MainWindow.mBackupConfig.ConfigWinPE) ? false : true;
                tbExcludeMaint.Text = mMaintTotal.ToFileSize();

                // Computes the bars, remaining amount and Next state for the first time; the text
                // "0" is shown until Init passes a real selected total.
                UpdateDataSelected("0");

                // Setting IsChecked raises the checkboxes' Checked events when the value changes,
                // so whatever handlers are attached run from inside the constructor.
                if (mCheckState)
                {
                    ControllerMini.mRootItem[0].IsChecked = true;
                    ControllerMini.mRootItem[1].IsChecked = true;
                    chkEmptyRecycleBin.IsChecked = mMainWin.mLaunchOptionsPage.mSurvivalEmptyTrash;
                    chkRemoveTemp.IsChecked = true;
                }
            }
            catch (Exception exc)
            {
                MainWindow.mAppLog.LogError(string.Format("CtrlReduceTransfer: Exception={0}", exc.Message));
            }
        }
        #endregion Constructor

        #region Methods
        // this gets invoked by MainWin when the tab gets selected
        // to minimize traffic over the network we already compute
        // the total size
        public void Init()
        {
            // Only the label text comes from the argument; bars, remaining amount and Next state
            // are recomputed from the shared totals.
            UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
            mMainWin.TabItem2ReduceTransfer.IsSelected = true;
        }

        // handling NEXT-Click; passing total selected data and remaining size on HDD
        public void ReduceTransferNextHandler()
        {
            try
            {
                // The list file is written before anything else, so the formatter screen opened
                // below always finds the current selection on disk.
                CreateUserExclusionList();
                // IsChecked is a nullable bool; comparing with true treats the indeterminate state
                // as unchecked.
                MainWindow.mBackupConfig.ConfigExcludeMaintParts = (chkExcludeMaint.IsChecked == true);

                // Only for a VHD target and only when something had to be excluded is the device
                // capacity replaced by the scanned target capacity.
                if (0 < ScanningForDataExclusion.Inst.mExclusionTotal &&
                    mMainWin.mDevice.IsVhdDevice)
                {
                    mMainWin.mDevice.DeviceCapacity = ScanningForDataExclusion.Inst.mTargetCapacity;
                    // The text is built while the capacity is still in bytes; the next line
                    // converts it to 512-byte units, e.g. 68,719,476,736 bytes becomes
                    // 134,217,728.
                    mMainWin.mDevice.DeviceCapacityStr = mMainWin.mDevice.DeviceCapacity.ToFileSize();
                    mMainWin.mDevice.DeviceCapacity /= 512;
                }
                mMainWin.LaunchFormatterScreen();
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError(string.Format("ReduceTransferNextHandler: Exception={0}", Exc.Message));
            }
        }

        // handling Advanced-Click
        private void btnAdvancedExc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog shows the full tree rather than the reduced one used on this screen.
                DirectorySelectorController.mFullTree = true;
                DirectorySelectorController.mPublicJobBrowser = false;
                FolderList.Inst.Owner = mMainWin;
                // ShowDialog blocks until the singleton dialog closes; Close is called afterwards
                // on the same instance.
                FolderList.Inst.ShowDialog();
                FolderList.Inst.Close();
                // in every case require resetting tree-checked when revisiting the screen
                FolderList.mReset = true;

                // The caption follows the Next button, which UpdateDataSelected enables only when
                // nothing remains to exclude.
                if (mMainWin.btnNext.IsEnabled)
                {
                    mFlashingTextBinding.FlashingText = AppStrings.Ssd_Msg_DataFits;
                }
                else
                {
                    mFlashingTextBinding.FlashingText = AppStrings.Ssd_Msg_DataFitsNot;
                }
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("" +
                    "btnAdvancedExc_Click: Exception=" + Exc.Message);
            }
        }

        // resets checked contents in tree
        public void ResetTreeSelections()
        {
            try
            {
                // Both roots and the temp checkbox go back to mCheckState, while the maintenance
                // and bin checkboxes always go back to unchecked.
                ControllerMini.mRootItem[0].IsChecked = mCheckState;
                ControllerMini.mRootItem[1].IsChecked = mCheckState;
                chkRemoveTemp.IsChecked = mCheckState;
                chkExcludeMaint.IsChecked = false;
                chkEmptyRecycleBin.IsChecked = false;
                // Zeroed after the checkbox states are set, so any handler those changes raise
                // still sees the previous temp total.
                ScanningForDataExclusion.Inst.mTempFolderTotal = 0;
                // Only the text totals are refreshed here; bars and the Next state are left as
                // they are.
                UpdateDisplayTotals();
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("" +
                    "ResetTreeSelections: Exception=" + Exc.Message);
            }
        }

        // Get current Trash Can size
        private void GetTrashCanSize(object source, ElapsedEventArgs e)
        {
            try
            {
                // Saved before the new reading so that the delegate below can apply only the
                // difference.
                ulong previousTotal = ScanningForDataExclusion.Inst.mRecycleBinTotal;
                // The 64-bit and 32-bit native calls are chosen by the platform Logging reports.
                if (Logging.GetPlatform() == Logging.Platform.X64)
                {
                    ScanningForDataExclusion.Inst.mRecycleBinTotal = NativeMethods.InvokeSHQueryRecycleBin64(mBootDrive);
                }
                else
                {
                    ScanningForDataExclusion.Inst.mRecycleBinTotal = NativeMethods.InvokeSHQueryRecycleBin32(mBootDrive);
                }
                // UI elements may only be touched on the dispatcher's thread; Invoke at Send
                // priority blocks the timer thread until the delegate has run.
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(delegate
                {
                    #region main code of thread start
                    // The source and exclusion totals change only while the bin checkbox is
                    // ticked, because only then has the bin size been taken out of the source
                    // total.
                    if (null != chkEmptyRecycleBin &&
                        chkEmptyRecycleBin.IsChecked == true)
                    {
                        if (previousTotal > ScanningForDataExclusion.Inst.mRecycleBinTotal)
                        {
                            // Only while the recycle bin checkbox is ticked, shifts the source
                            // total by the change in bin size since the last poll and recomputes
                            // the needed exclusion, so the totals track the live bin content.
                            // Example: 300 MB before and 100 MB now adds 200 MB back to the source.
                            ScanningForDataExclusion.Inst.mSourceDataTotal += (previousTotal - ScanningForDataExclusion.Inst.mRecycleBinTotal);
                            ScanningForDataExclusion.Inst.mExclusionTotal = ScanningForDataExclusion.Inst.mSourceDataTotal > ScanningForDataExclusion.Inst.mTargetCapacity ? ScanningForDataExclusion.Inst.mSourceDataTotal - ScanningForDataExclusion.Inst.mTargetCapacity : 0;
                            UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
                        }
                        else if (previousTotal < ScanningForDataExclusion.Inst.mRecycleBinTotal)
                        {
                            // The bin grew, so the increase is taken out of the source; e.g. 100
                            // MB before and 300 MB now subtracts 200 MB, and the exclusion below
                            // is clamped at 0.
                            ScanningForDataExclusion.Inst.mSourceDataTotal -= (ScanningForDataExclusion.Inst.mRecycleBinTotal - previousTotal);
                            ScanningForDataExclusion.Inst.mExclusionTotal = ScanningForDataExclusion.Inst.mSourceDataTotal > ScanningForDataExclusion.Inst.mTargetCapacity ? ScanningForDataExclusion.Inst.mSourceDataTotal - ScanningForDataExclusion.Inst.mTargetCapacity : 0;
                            UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
                        }
                    }
                    if (null != tbEmptyRecycleBin)
                    {
                        // The displayed bin size is refreshed on every poll, whether or not the
                        // checkbox is ticked.
                        tbEmptyRecycleBin.Text = ScanningForDataExclusion.Inst.mRecycleBinTotal.ToFileSize();
                    }
                    #endregion main code of thread start
                }));
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("" +
                    "GetTrashCanSize: Exception=" + Exc.Message);
            }
        }

        // Empty the trash can
        public void EmptyTrashCan()
        {
            try
            {
                // Same drive root as mBootDrive, worked out again from the Windows folder.
                string driveLetter = BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder().Substring(0, 3);
                // IntPtr.Zero gives no owner window, and the flags suppress the confirmation
                // prompt, progress UI and sound.
                NativeMethods.SHEmptyRecycleBin(IntPtr.Zero,
                                                driveLetter,
                                                NativeMethods.EMPTY_RECYCLEBIN.NOCONFIRMATION |
                                                NativeMethods.EMPTY_RECYCLEBIN.NOPROGRESSUI |
                                                NativeMethods.EMPTY_RECYCLEBIN.NOSOUND);
                MainWindow.mAppLog.LogText("EmptyTrashCan: Recycle bin emptied -> " + driveLetter);
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("" +
                    "EmptyTrashCan: Exception=" + Exc.Message);
            }
        }

        /// <summary>
        /// Returns true when the easy sources cover the exclusion total: temp alone, bin alone,
        /// temp plus bin, or those two plus special folders in list order until enough is reached.
        /// Example: exclusion 10 GB with temp 2 and bin 3 gives 5; a 4 GB folder brings the running
        /// sum to 9, a 2 GB folder brings it to 11, the loop stops and the final check returns
        /// true. Any exception is logged and gives false.
        /// </summary>
        public bool CheckDefaultSelections()
        {
            // only 2 conditions:
            // -> anything in temp and/or recycle bin fits to exclude total
            // -> anything in present files in user profile fits to exclude total
            //    if not checked just present one by one and accumulate
            //    break out once total is met
            //    hint: really large files in user profile need be checked manually
            //    e.g. large VHD files, large user media files, too
            try
            {
                ScanningForDataExclusion scanData = ScanningForDataExclusion.Inst;

                ulong sizeSelected = 0;
                int cntFolders = 0;
                // Example: exclusion 5 GB, temp 2 GB, bin 4 GB; neither alone is enough, but the
                // combined check below gives 6 ≥ 5 and returns true.
                if (scanData.mTempFolderTotal >= scanData.mExclusionTotal)
                {
                    return true;
                }
                if (scanData.mRecycleBinTotal >= scanData.mExclusionTotal)
                {
                    return true;
                }
                // combined values
                if (scanData.mTempFolderTotal + scanData.mRecycleBinTotal >= scanData.mExclusionTotal)
                {
                    return true;
                }
                // The loop compares against source minus target capacity, while the checks before
                // and after it compare against the exclusion total; the two agree when the
                // exclusion total equals source minus target.
                foreach (ScanningForDataExclusion.DirInfoSpecial dips in scanData.GetSpecialFolderList())
                {
                    // remove sizes for non-existing folders
                    ulong folderSizeSelected = 0;
                    try
                    {
                        // Bucket keys are upper-case full paths with a trailing backslash, e.g.
                        // "C:\USERS\X\DESKTOP\"; if the lookup throws, the error is logged and the
                        // folder counts as 0 bytes.
                        folderSizeSelected =
                        (scanData.mFolderBuckets[dips.mDirInfo.FullName.ToUpper() + "\\"] as ScanningForDataExclusion.DictFolderBucket).Size;
                    }
                    catch (Exception exc)
                    {
                        MainWindow.mAppLog.LogError("CheckDefaultSelections: " + dips.mDirInfo.FullName + " -> Exception=" + exc.Message);
                    }
                    // not present one by one, stop immediately once met
                    if (folderSizeSelected + scanData.mTempFolderTotal +
                        scanData.mRecycleBinTotal + scanData.mTargetCapacity >=
                        scanData.mSourceDataTotal)
                    {
                        return true;
                    }
                    sizeSelected += folderSizeSelected;
                    cntFolders++;
                    // Stops at the first folder that makes the running sum large enough; the check
                    // after the loop then confirms it against the exclusion total.
                    if (sizeSelected + scanData.mTempFolderTotal +
                        scanData.mRecycleBinTotal + scanData.mTargetCapacity >=
                        scanData.mSourceDataTotal)
                    {
                        break;
                    }
                }
                // finally accumulate all together
                // meaning: scan windows, downloads, desktop, program files
                // until large files in user profile need be looked at or not
                if (sizeSelected + scanData.mRecycleBinTotal + scanData.mTempFolderTotal >=
                    scanData.mExclusionTotal)
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                MainWindow.mAppLog.LogError("CheckDefaultSelections: Exception=" + exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Refreshes only the text totals; the current-size text is set to the source total, unlike
        /// UpdateDataSelected, which subtracts the overshoot.
        /// </summary>
        public void UpdateDisplayTotals()
        {
            try
            {
                tbOrigDataSize.Text = ScanningForDataExclusion.Inst.mSourceDataTotal.ToFileSize();
                tbCurrentSizeHdd.Text = tbOrigDataSize.Text;
                tbTargetSize.Text = ScanningForDataExclusion.Inst.mTargetCapacity.ToFileSize();

                // Example: exclusion 10 GB and selected 4 GB shows 6 GB; the literal "0.0 B" must
                // match the one UpdateDataSelected compares against to enable Next.
                tbExcludeTotal.Text = (ScanningForDataExclusion.Inst.mExclusionTotal > ScanningForDataExclusion.Inst.mSelectedTotal ?
                          (ScanningForDataExclusion.Inst.mExclusionTotal - ScanningForDataExclusion.Inst.mSelectedTotal).ToFileSize() :
                          "0.0 B");
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("" +
                    "UpdateDisplayTotals: Exception=" + Exc.Message);
            }
        }

        /// <summary>
        /// Writes the exclusion file: an "excludedpathlist" root, a copydesktoplinks flag, path
        /// patterns from both tree roots, then available VHD backup files. The finally block
        /// flushes and closes the writer even after an error, and Close ends the still-open root
        /// element, so a partial list is still well-formed XML.
        /// </summary>
        private void CreateUserExclusionList()
        {
            MainWindow.mAppLog.LogText("CreateUserExclusionList: Entry");
            // remove list just in case a user came back from next screen
            try
            {
                if (File.Exists(Logging.GetExcludedDataListPath()))
                {
                    File.Delete(Logging.GetExcludedDataListPath());
                }
            }
            catch (Exception exc)
            {
                MainWindow.mAppLog.LogError("CreateUserExclusionList: Remove list exception=" + exc.Message);
            }
            // Indented with two spaces per level.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = ("  ");
            try
            {
                mXmlWriter = XmlWriter.Create(Logging.GetExcludedDataListPath(), settings);
                mXmlWriter.WriteStartElement("excludedpathlist");

                // "1" only when the desktop bucket exists and has a nonzero selected size; any
                // other case writes "0".
                if (ScanningForDataExclusion.Inst.mFolderBuckets.Contains(BackupUtilities.Shared.GetSpecialFolderPath.GetDesktopFolder().ToUpper() + "\\") &&
                    (ScanningForDataExclusion.Inst.mFolderBuckets[BackupUtilities.Shared.GetSpecialFolderPath.GetDesktopFolder().ToUpper() + "\\"] as ScanningForDataExclusion.DictFolderBucket).SizeSelected != 0)
                {
                    mXmlWriter.WriteElementString("copydesktoplinks", "1");
                }
                else
                {
                    mXmlWriter.WriteElementString("copydesktoplinks", "0");
                }

                // Roots are passed with rootItem true, so a fully checked root is walked child by
                // child instead of written as one pattern.
                RecurseSelectedTreeNodes(ControllerMini.mRootItem[0], true);
                MainWindow.mAppLog.LogText("CreateUserExclusionList: RecurseSelectedTreeNodes for Libraries completed");
                RecurseSelectedTreeNodes(ControllerMini.mRootItem[1], true);
                MainWindow.mAppLog.LogText("CreateUserExclusionList: RecurseSelectedTreeNodes for source drives completed");

                // VHD backups are added only for executive software and only when the repository
                // list has been loaded.
                if (BackupConfig.Instance.ConfigExecutiveSoftware &&
                    VhdRepository.Instance._vhds != null)
                {
                    // looping through all VHD backups and add path of vhd file to exclusion
                    foreach (Model.Vhds vhd in VhdRepository.Instance.GetVhdBackups())
                    {
                        if (vhd.IsVhdAvailable)
                        {
                            // The pattern is appended straight to the file path, e.g.
                            // "D:\Backups\img.vhd" becomes "D:\Backups\img.vhd*.*".
                            mXmlWriter.WriteElementString("path", vhd.VhdPath + "*.*");
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("CreateUserExclusionList: Exception=" + Exc.Message);
            }
            finally
            {
                mXmlWriter.Flush();
                mXmlWriter.Close();
                MainWindow.mAppLog.LogText("CreateUserExclusionList: Exit");
            }
        }

        /// <summary>
        /// Walks the three-state check tree: unchecked nodes skip their whole subtree; partly
        /// checked nodes (null) recurse and write their selected files; fully checked roots
        /// recurse; fully checked non-root nodes write one folder pattern or the boot-drive entries
        /// and do not recurse.
        /// </summary>
        private void RecurseSelectedTreeNodes(DirectoryDisplayItem ddi, bool rootItem)
        {
            try
            {
                if (false == ddi.IsChecked)
                {
                    return;
                }

                // && binds tighter than ||, so this reads: partly checked, or fully checked and a
                // root.
                if (null == ddi.IsChecked || true == ddi.IsChecked && rootItem)
                {
                    // section b, scans folders
                    for (int i = 0; null != ddi.ChildItems && i < ddi.ChildItems.Count; i++)
                    {
                        if (false == ddi.ChildItems[i].mIsDummy)
                        {
                            RecurseSelectedTreeNodes(ddi.ChildItems[i], false);
                        }
                    }
                }

                // section c, process selected files of partially checked directories
                if (true != ddi.IsChecked && 0 < ddi.mSelectedFiles.Count)
                {
                    foreach (var fd in ddi.GetSelectedFiles())
                    {
                        mXmlWriter.WriteElementString("path", ddi.Path + "\\" + fd.Info.Name + "*.*");
                        MainWindow.mAppLog.LogText("RecurseSelectedTreeNodes: Exclusion (foreach section) added=" + ddi.Path + "\\" + fd.Info.Name + "*.*");
                    }
                }

                // section d, process checked folders
                if (true == ddi.IsChecked && !rootItem)
                {
                    if (1 == ddi.ChildItems.Count && ddi.Name == mBootDrive)
                    {
                        GetExcludedItemsForBootDrive(true);
                    }
                    else if (ddi.Name != mBootDrive)
                    {
                        // OOps do not process VHDs at same drive
                        if (ddi.IsEnabled == true)
                        {
                            mXmlWriter.WriteElementString("path", ddi.Path + "\\*.*");
                            MainWindow.mAppLog.LogText("RecurseSelectedTreeNodes: Exclusion added=" + ddi.Path + "\\*.*");
                        }
                    }
                    else
                    {
                        GetExcludedItemsForBootDrive(true);
                    }
                }
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("RecurseSelectedTreeNodes: Exception=" + Exc.Message);
            }
        }

        // Method to get the boot dirve's folder in particular
        private void GetExcludedItemsForBootDrive(bool excludeFolders)
        {
            try
            {
                DirectoryInfo windowsFolder = new DirectoryInfo(BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder().Substring(0, 3));

                if (excludeFolders)
                {
                    IEnumerable<DirectoryInfo> dirFolders = windowsFolder.EnumerateDirectories();
                    foreach (DirectoryInfo dirFolder in dirFolders)
                    {
                        if (!ScanningForDataExclusion.Inst.mExludedPaths.Contains(dirFolder.FullName.ToUpper()))
                        {
                            // Starts as Normal, so if reading the attributes fails the entry
                            // counts as an ordinary folder and is still written.
                            System.IO.FileAttributes fa = System.IO.FileAttributes.Normal;
                            // checking for reparse points with FileInfo or DirectoryInfo causes exception
                            // DirectoryInfo does not recognize reparse points
                            // do not know why FileInfo throws exception here at all, i don't want to scan at this stage
                            try
                            {
                                fa = new FileInfo(dirFolder.FullName).Attributes;
                            }
                            catch (Exception exc)
                            {
                                MainWindow.mAppLog.LogText("GetExcludedItemsForBootDrive: Directory exception -> file=" + dirFolder.FullName + " Error=" + exc.Message);
                            }
                            // checking for junctions which are reparse points as well here
                            if (!fa.HasFlag(System.IO.FileAttributes.ReparsePoint))
                            {
                                mXmlWriter.WriteElementString("path", dirFolder.FullName + "\\*.*");
                                MainWindow.mAppLog.LogText("GetExcludedItemsForBootDrive: Exclusion (Directory section) added=" + dirFolder.FullName + "\\*.*");
                            }
                            else
                            {
                                MainWindow.mAppLog.LogText("GetExcludedItemsForBootDrive: Skipped reparse folder=" + dirFolder.FullName);
                            }
                        }
                    }
                }

                // Files at the drive root are listed whatever excludeFolders is.
                IEnumerable<FileInfo> regFiles = windowsFolder.EnumerateFiles();
                foreach (FileInfo fileFolder in regFiles)
                {
                    if (!ScanningForDataExclusion.Inst.mExludedPaths.Contains(fileFolder.FullName.ToUpper()))
                    {
                        // Same default as for folders: a failed attribute read lets the file
                        // through as an ordinary file.
                        System.IO.FileAttributes fa = System.IO.FileAttributes.Normal;
                        // checking for reparse points with FileInfo or DirectoryInfo causes exception
                        // DirectoryInfo does not recognize reparse points
                        // do not know why FileInfo throws exception here at all, i don't want to scan at this stage
                        try
                        {
                            fa = new FileInfo(fileFolder.FullName).Attributes;
                        }
                        catch (Exception exc)
                        {
                            MainWindow.mAppLog.LogText("GetExcludedItemsForBootDrive: File exception -> file=" + fileFolder.FullName + " Error=" + exc.Message);
                        }
                        // checking for junctions which are reparse points as well here
                        if (!fa.HasFlag(System.IO.FileAttributes.ReparsePoint))
                        {
                            mXmlWriter.WriteElementString("path", fileFolder.FullName + "*.*");
                            MainWindow.mAppLog.LogText("GetExcludedItemsForBootDrive: Exclusion (File section) added=" + fileFolder.FullName + "\\*.*");
                        }
                        else
                        {
                            MainWindow.mAppLog.LogText("GetExcludedItemsForBootDrive: Skipped reparse file=" + fileFolder.FullName);
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("GetExcludedItemsForBootDrive: Exception=" + Exc.Message);
            }
        }

        // Method to get the total amount of data which is selected
        private string UpdateDataSelected(string dataTotal)
        {
            try
            {
                tbExcludeSel.Text = dataTotal;
                double scale = 0;
                // whole thing has approx 110 px
                if (ScanningForDataExclusion.Inst.mExclusionTotal > ScanningForDataExclusion.Inst.mSelectedTotal)
                {
                    // Example: exclusion 10 GB and selected 4 GB give round(6/10 × 110) = 66, so
                    // the current bar is 286 wide and the oversize bar 66.
                    scale = Math.Round(((ScanningForDataExclusion.Inst.mExclusionTotal - ScanningForDataExclusion.Inst.mSelectedTotal) / (double)ScanningForDataExclusion.Inst.mExclusionTotal) * 110.0);
                    rectCurrentSize.Width = 220 + scale;
                }
                else
                {
                    // Example: selected 12 GB, exclusion 10 GB, target 100 GB give 220 −
                    // round(2/100 × 110) = 218, and the oversize bar stays 0.
                    rectCurrentSize.Width = 220 - Math.Round(((ScanningForDataExclusion.Inst.mSelectedTotal - ScanningForDataExclusion.Inst.mExclusionTotal) / (double)ScanningForDataExclusion.Inst.mTargetCapacity) * 110.0);
                }
                rectOverSize.Width = scale;
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("UpdateDataSelected: Exception=" + Exc.Message);
            }
            // in addition calculate new available space
            tbCurrentSizeHdd.Text = (ScanningForDataExclusion.Inst.mTargetCapacity - (ScanningForDataExclusion.Inst.mSelectedTotal - ScanningForDataExclusion.Inst.mExclusionTotal)).ToFileSize();
            if (ScanningForDataExclusion.Inst.mSelectedTotal > ScanningForDataExclusion.Inst.mExclusionTotal)
            {
                // Logged every time the selection exceeds the amount that has to be excluded.
                MainWindow.mAppLog.LogError("UpdateDataSelected: Negative total -> mSelectedTotal=" +
                    ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize() +
                    " mExclusionTotal=" + ScanningForDataExclusion.Inst.mExclusionTotal.ToFileSize());
            }
            tbExcludeTotal.Text = (ScanningForDataExclusion.Inst.mExclusionTotal > ScanningForDataExclusion.Inst.mSelectedTotal ?
                  (ScanningForDataExclusion.Inst.mExclusionTotal - ScanningForDataExclusion.Inst.mSelectedTotal).ToFileSize() :
                  "0.0 B");
            tbOrigDataSize.Text = ScanningForDataExclusion.Inst.mSourceDataTotal.ToFileSize();
            bool prevState = mMainWin.btnNext.IsEnabled;
            // Next is enabled exactly when the remaining text is "0.0 B", i.e. when the exclusion
            // total does not exceed the selected total.
            mMainWin.btnNext.IsEnabled = ("0.0 B" == tbExcludeTotal.Text ? true : false);
            // The caption changes only when the button state flips, so repeated calls in the same
            // state leave the current message alone.
            if (mMainWin.btnNext.IsEnabled != prevState)
            {
                // turn button state linwise on and off, green/red
                if (mMainWin.btnNext.IsEnabled)
                {
                    mFlashingTextBinding.FlashingText = AppStrings.Ssd_Msg_DataFits;
                }
                else
                {
                    mFlashingTextBinding.FlashingText = AppStrings.Ssd_Msg_DataFitsNot;
                }
            }
            return tbExcludeTotal.Text;
        }
        #endregion Methods

        #region Events
        private void chkRemoveTemp_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike the bin and maintenance options, temp data counts toward the selected
                // total rather than lowering the source and exclusion totals.
                BackupConfig.Instance.CreateExclusionList(false);
                ScanningForDataExclusion.Inst.mSelectedTotal += ScanningForDataExclusion.Inst.mTempFolderTotal;
                UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("chkRemoveTemp_Checked: Exception=" + Exc.Message);
            }
        }

        private void chkRemoveTemp_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The small-drive exclusions file is deleted before the totals change; if the
                // delete throws, the totals are left untouched.
                File.Delete(Logging.GetSmallDriveExclusionsPath());
                // Skipped while the selected total is 0, so nothing is subtracted from an empty
                // selection.
                if (0 != ScanningForDataExclusion.Inst.mSelectedTotal)
                {
                    ScanningForDataExclusion.Inst.mSelectedTotal -= ScanningForDataExclusion.Inst.mTempFolderTotal;
                    UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
                }
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("chkRemoveTemp_Unchecked: Exception=" + Exc.Message);
            }
        }

        private void chkEmptyRecycleBin_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The bin is taken out of the source, and the exclusion shrinks by the same amount
                // but not below 0; e.g. exclusion 5 GB and bin 8 GB give 0.
                ScanningForDataExclusion.Inst.mSourceDataTotal -= ScanningForDataExclusion.Inst.mRecycleBinTotal;
                if (ScanningForDataExclusion.Inst.mExclusionTotal > ScanningForDataExclusion.Inst.mRecycleBinTotal)
                {
                    ScanningForDataExclusion.Inst.mExclusionTotal -= ScanningForDataExclusion.Inst.mRecycleBinTotal;
                }
                else
                {
                    ScanningForDataExclusion.Inst.mExclusionTotal = 0;
                }
                UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("chkEmptyRecycleBin_Checked: Exception=" + Exc.Message);
            }
        }

        private void chkEmptyRecycleBin_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The exclusion is recomputed from source minus target rather than by adding the
                // bin back, so a clamped value comes back right; e.g. source 108 GB and target 100
                // GB give 8 GB.
                ScanningForDataExclusion.Inst.mSourceDataTotal += ScanningForDataExclusion.Inst.mRecycleBinTotal;
                if (ScanningForDataExclusion.Inst.mSourceDataTotal > ScanningForDataExclusion.Inst.mTargetCapacity)
                {
                    ScanningForDataExclusion.Inst.mExclusionTotal = ScanningForDataExclusion.Inst.mSourceDataTotal - ScanningForDataExclusion.Inst.mTargetCapacity;
                }
                else
                {
                    ScanningForDataExclusion.Inst.mExclusionTotal = 0;
                }
                UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("chkEmptyRecycleBin_Unchecked: Exception=" + Exc.Message);
            }
        }

        private void chkExcludeMaint_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same scheme as the bin checkbox, using the snapshot mMaintTotal taken in the
                // constructor.
                ScanningForDataExclusion.Inst.mSourceDataTotal -= mMaintTotal;
                if (ScanningForDataExclusion.Inst.mExclusionTotal > mMaintTotal)
                {
                    ScanningForDataExclusion.Inst.mExclusionTotal -= mMaintTotal;
                }
                else
                {
                    ScanningForDataExclusion.Inst.mExclusionTotal = 0;
                }
                UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("chkExcludeMaint_Checked: Exception=" + Exc.Message);
            }
        }

        private void chkExcludeMaint_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The exclusion is recomputed from source minus target, so unticking exactly
                // undoes the earlier clamp.
                ScanningForDataExclusion.Inst.mSourceDataTotal += mMaintTotal;
                if (ScanningForDataExclusion.Inst.mSourceDataTotal > ScanningForDataExclusion.Inst.mTargetCapacity)
                {
                    ScanningForDataExclusion.Inst.mExclusionTotal = ScanningForDataExclusion.Inst.mSourceDataTotal - ScanningForDataExclusion.Inst.mTargetCapacity;
                }
                else
                {
                    ScanningForDataExclusion.Inst.mExclusionTotal = 0;
                }
                UpdateDataSelected(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
            }
            catch (Exception Exc)
            {
                MainWindow.mAppLog.LogError("chkExcludeMaint_Unchecked: Exception=" + Exc.Message);
            }
        }

        /// <summary>
        /// The Loaded handler does nothing; setup happens in the constructor and Init.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion Events
    }
}
