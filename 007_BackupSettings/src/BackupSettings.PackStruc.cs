/*
 * Each method here moves the wizard in MainWindow to one tab page. It selects the tab, builds the
 * page's user control the first time it is needed, puts it in row 1 of the tab's grid, and sets
 * the Back, Next and Done buttons from the command-line flags and site-license settings. The
 * methods share window state: the chosen device in mDevice, mVhdActive, the last device signatures
 * in mCurrentDevice and mCurrentSourceDevice, and the exclusion totals in
 * ScanningForDataExclusion.Inst. DisplayReduceTransferPage can send the user back to
 * DisplayBootTargetPage. DisplayFormatterPage sends a DefaultPartitions pipe message to the
 * service when the source or target has changed. Each method logs any exception and does not
 * rethrow it, so a page can be left partly set up.
 */
namespace BackupSettings
{
    using BackupSettings.DataAccess;
    using BackupSettings.Dialogs;
    using BackupSettings.Model;
    using BackupSettings.Resources;
    using BackupSettings.Shared;
    using BackupSettings.TreeBrowser.Controllers;
    using BackupUtilities;
    using BackupUtilities.Shared;
    using static BackupSettings.ScreenAdorner;
    using global::Shared;
    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Input;
    using Button = System.Windows.Controls.Button;

    public partial class MainWindow : Window
    {
        #region Install Page 1

        /// <summary>
        /// Shows the first install page. Back is enabled only when the job editor was requested on
        /// the command line, and the Done button is set to return to the product.
        /// </summary>
        private void DisplayInstallPageForBackupSoftware()
        {
            try
            {
                GetHelpMessage(HelpStatePages.StartPageBackup);

                MainWindowBindingSettings.Instance.IsFormattingStarted = false;
                TabItemInstallBackup.IsSelected = true;

                #region Initialize Page
                // The control is created once and kept in the field. Later visits reuse the same
                // instance, so whatever it holds carries over between visits.
                if (mInstallBackupPage == null)
                {
                    mInstallBackupPage = new CtrlInstallBackup();
                    Grid.SetRow(mInstallBackupPage, 1);
                    InstallBackupGrid.Children.Add(mInstallBackupPage);

                    mAppLog.LogText("DisplayInstallPage: mInstallBackupPage initialized");
                }
                #endregion

                btnNext.IsEnabled = true;
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                btnBack.IsEnabled = (ArgsIsLoadJobEditor) ? true : false;
                MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.ReturnToProduct;

                // Every "@" in the caption resource is replaced by the product name from the skin
                // settings.
                mInstallBackupPage.InstallCaption.Text = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);                
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplayInstallPageForBackupSoftware: Exception error=" + oops.Message);
            }
        }
        #endregion

        #region Install Page 2

        /// <summary>
        /// Shows the page that chooses between a system backup and a VHD. Entering it resets the
        /// device choice to the first detected device and clears the VHD flag, which
        /// DisplayConfirmPage later reads to decide whether Next is enabled.
        /// </summary>
        private void DisplaySystemOrVhdPage()
        {
            try
            {
                GetHelpMessage(HelpStatePages.SystemOrVhdPage);

                // If the device list is empty, this indexer throws and the catch only logs the
                // error, so the rest of the page setup is skipped.
                mDevice = devices._devices[0];
                mVhdActive = false;
                // With a site license enabled the user cannot go back from this page.
                btnBack.IsEnabled = (SiteLicenseConfig.Instance.SiteLicenseEnabled) ? false : true;
                btnNext.IsEnabled = true;
                TabItemSystemOrVhd.IsSelected = true;

                #region Initialize Page
                if (mSystemOrVhdPage == null)
                {
                    mSystemOrVhdPage = new CtrlSystemOrVhd();
                    Grid.SetRow(mSystemOrVhdPage, 1);
                    SystemOrVhdGrid.Children.Add(mSystemOrVhdPage);

                    mAppLog.LogText("DisplaySystemOrVhdPage: mSystemOrVhdPage initialized");
                }
                #endregion

                // Initialize runs on every visit, including the first one right after the control
                // is constructed.
                mSystemOrVhdPage.Initialize();
                mSystemOrVhdPage.mFlashingTextBinding.FlashingText = AppStrings.Vhd_PageTitle;                
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplaySystemOrVhdPage: Exception error=" + oops.Message);
            }
        }

        #endregion

        #region Destination Boot Target Page

        /// <summary>
        /// Shows the target-device page. Unlike most pages here, mBootTargetPage is used without
        /// being created in this method, so it must already exist when this runs.
        /// </summary>
        private void DisplayBootTargetPage()
        {
            try
            {
                mBootTargetPage.mDriverInstall = false;
                MainWindowBindingSettings.Instance.IsFormattingStarted = false;

                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                btnBack.IsEnabled = (ArgsIsRestoreProcess || ArgsIsJobGuid) ? false : true;
                MainWindowBindingSettings.Instance.IsDoneButton = (CtrlBackupJobList.mEdit) ? (int)DoneButtonType.ViewScheduleButton : (int)DoneButtonType.ReturnToProduct;                

                // Starts the auto-play popup closer. DisplayConfirmPage stops it, so the thread
                // runs while the user is choosing or formatting a target.
                CloseAutoPlay.StartClosePopupThread();
                // The source disk is left out of the target list when it appears among the
                // devices, unless the WinPE configuration is active.
                mBootTargetPage.ConfigureDeviceScreen((mIsSourceInDeviceList && !mBackupConfig.ConfigWinPE) ? DeviceListDisplay.ExcludeSource : DeviceListDisplay.IncludeSource);

                TabItem3Destination.IsSelected = true;
                GetHelpMessage(HelpStatePages.TargetDevicePage);

                // Queuing the work at ApplicationIdle lets the tab switch and layout finish first,
                // so any automatic advance happens only after the page has been shown.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new ThreadStart(() =>
                    {
                        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;

                        #region BackupInstallation from system: Handle Siginal/Site License
                        // The page advances by itself in two cases. The first is an installation
                        // where the site license forbids picking a target and a device is already
                        // set. The second is a scheduled full-system backup.
                        if ((SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowTargetDuringInstall && ArgsIsInstallation && mainWindow.mDevice != null) ||
                            (ArgsIsScheduledBackup && ArgsIsFullSysBackup))
                        #endregion

                            mBootTargetPage.BootTargetNextHandler();
                    }));

                #region Handle Signal Site License/Restore/Load Job Editor SchedJob
                // This runs after the button setup above and overrides it, disabling Back also
                // when the site license does not allow VHDs during installation.
                if ((SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowVhdsDuringInstall) || ArgsIsRestoreProcess || ArgsIsJobGuid)
                    btnBack.IsEnabled = false;
                #endregion
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplayBootTargetPage: Exception error=" + oops.Message);
            }
        }

        #endregion

        #region VhdManager / VhdRestore Pages

        /// <summary>
        /// Shows the VHD manager page. Back is hidden while an existing job is being edited.
        /// mVhdActive is set so the confirm page will enable Next.
        /// </summary>
        private void DisplayVhdManagerPage()
        {
            try
            {
                btnBack.IsEnabled = true;
                btnNext.IsEnabled = true;
                btnBack.Visibility = (CtrlBackupJobList.mEdit) ? Visibility.Hidden : Visibility.Visible;
                btnNext.Visibility = Visibility.Visible;
                mVhdActive = true;

                #region Initialize Page
                if (mVhdManagerPage == null)
                {
                    mVhdManagerPage = new CtrlVhdManager();
                    Grid.SetRow(mVhdManagerPage, 1);
                    VhdManagerGrid.Children.Add(mVhdManagerPage);

                    mAppLog.LogText("DisplayVhdManagerPage: mVhdManagerPage initialized");
                }
                else mVhdManagerPage.InitializeVhdPage();
                #endregion

                TabItemVhdManager.IsSelected = true;
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplayVhdManagerPage: Exception error=" + oops.Message);
            }
        }

        /// <summary>
        /// Shows the VHD restore page, with Back disabled. On later visits the list view gets focus
        /// through a queued Background-priority call. On the first visit no focus call is queued.
        /// </summary>
        private void DisplayVhdRestorePage()
        {
            try
            {
                btnBack.Visibility = Visibility.Visible;
                btnNext.Visibility = Visibility.Visible;
                btnBack.IsEnabled = false;
                mVhdActive = true;

                #region Initialize Page
                if (mVhdRestorePage == null)
                {
                    mVhdRestorePage = new CtrlVhdRestore();
                    Grid.SetRow(mVhdRestorePage, 1);
                    VhdRestoreGrid.Children.Add(mVhdRestorePage);

                    mAppLog.LogText("DisplayVhdRestorePage: mVhdRestorePage initialized");
                }
                else
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
                        { // XAML loaded state issue work around
                            mVhdRestorePage.lvVhdView.Focus();
                        }));
                #endregion

                TabItemVhdRestore.IsSelected = true;
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplayVhdRestorePage: Exception error=" + oops.Message);
            }
        }

        #endregion

        #region Confirm Page

        /// <summary>
        /// Shows the confirmation page. Next is enabled only in the VHD flow or for a full-system
        /// backup. The confirm checkbox is cleared on every visit.
        /// </summary>
        private void DisplayConfirmPage()
        {
            try
            {
                // Stops the popup closer thread that DisplayBootTargetPage started.
                CloseAutoPlay.StopClosePopupThread();
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                btnBack.IsEnabled = true;
                btnNext.IsEnabled =  (mVhdActive || ArgsIsFullSysBackup) ? true : false;
                TabItem4Confirm.IsSelected = true;

                #region Initialize Page
                if (mConfirmPage == null)
                {
                    mConfirmPage = new CtrlConfirm();
                    Grid.SetRow(mConfirmPage, 1);
                    Tab4Grid.Children.Add(mConfirmPage);

                    mAppLog.LogText("DisplayConfirmPage: mConfirmPage initialized");
                }
                else mConfirmPage.Initialize();
                #endregion

                // Binds the target image to the currently chosen device so the page shows what
                // will be written.
                mConfirmPage.imgConfirmTaget.DataContext = mDevice;
                mConfirmPage.chkTab4Confirm.IsChecked = false;
                
                #region Set Confirm message: Restore/Backup/Transfer
                // The caption is chosen in this order. A restore caption is used when running from
                // a booted backup drive. Otherwise the transfer caption is used for the cloning
                // configuration and the backup caption for all other cases.
                if (mBackupConfig.IsBackupDriveBooted)
                    mConfirmPage.ConfirmCaption.Text = AppStrings.Page3_tbTitleRestore;
                else
                    mConfirmPage.ConfirmCaption.Text = (mBackupConfig.ConfigCloningSoftware) ?
                        AppStrings.Page3_tbTitleTransfer : AppStrings.Page3_tbTitleBackup;
                #endregion

                ChangeAOSTabConfiguration((int)WorkFlowAOS.BootTarget, (int)WorkFlowAOS.Confirm, false);
                GetHelpMessage(HelpStatePages.ConfirmationPage);

                TabItem4Confirm.IsSelected = true;

                #region Scheduled Backup: Simulate Page 2 Perform Backup button click
                // Scheduled backups skip user confirmation by calling the click handler directly
                // with a null sender and null event args, so that handler has to accept nulls.
                if (ArgsIsScheduledBackup)
                    mConfirmPage.TargetDeviceAccepted_Click(null, null);
                #endregion
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplayConfirmPage: Exception error=" + oops.Message);
            }
        }
        #endregion

        #region Launch Options Page

        /// <summary>
        /// Shows the launch-options page. The control receives mDevice only when it is constructed,
        /// so later visits keep the device from the first visit. Initialize is told whether this
        /// visit created the control.
        /// </summary>
        private void DisplayLaunchOptionsPage()
        {
            try
            {                
                TabItem8OnConnect.IsSelected = true;
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                bool FirstTimeInitialize = false;
                GetHelpMessage(HelpStatePages.LaunchOptionsPage);

                #region Initialize Page
                if (mLaunchOptionsPage == null)
                {
                    mLaunchOptionsPage = new CtrlLaunchOptions(mDevice);
                    Grid.SetRow(mLaunchOptionsPage, 1);
                    Tab8Grid.Children.Add(mLaunchOptionsPage);
                    FirstTimeInitialize = true;

                    mAppLog.LogText("DisplayLaunchOptionsPage: mLaunchOptionsPage initialized");
                }
                #endregion
                
                mLaunchOptionsPage.Initialize(FirstTimeInitialize);

                #region BackupInstallation from system: Handle Siginal/Site License
                // Back is disabled only for an installation under a site license that allows
                // neither VHDs nor a target choice during installation.
                if (ArgsIsInstallation && SiteLicenseConfig.Instance.SiteLicenseEnabled &&
                    !SiteLicenseConfig.Instance.AllowVhdsDuringInstall &&
                    !SiteLicenseConfig.Instance.AllowTargetDuringInstall)
                #endregion
                    
                    btnBack.IsEnabled = false;
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplayLaunchOptionsPage: Exception error=" + oops.Message);
            }
        }

        #endregion

        #region Data Drive Options Page

        /// <summary>
        /// Shows the extra data-drive page. The first visit only builds the control and leaves Next
        /// as it was. Later visits enable Next and refresh the extra-drive status only when the
        /// control has asked for it.
        /// </summary>
        private void DisplaySysDataBackupPage()
        {
            try
            {
                TabSysDataBackup.IsSelected = true;
                GetHelpMessage(HelpStatePages.ExtraDataDrivePage);

                #region Initialize Page
                if (mSysDataBackupPage == null)
                {
                    mSysDataBackupPage = new CtrlSysDataBackupOption();
                    Grid.SetRow(mSysDataBackupPage, 1);
                    SysDataBackupGrid.Children.Add(mSysDataBackupPage);

                    mAppLog.LogText("DisplaySysDataBackupPage: mSysDataBackupPage initialized");
                }
                else
                {
                    if (mSysDataBackupPage.mNewStatusNeeded)
                    {
                        // The request flag is cleared before the status is fetched, so each
                        // request causes one refresh.
                        mSysDataBackupPage.mNewStatusNeeded = false;
                        mSysDataBackupPage.GetExtraDriveStatus();
                    }

                    btnNext.IsEnabled = true;
                }
                #endregion

                // Counts every visit, including the first one that created the control.
                mSysDataBackupPage.mAccessCount++;
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplaySysDataBackupPage: Exception error=" + oops.Message);
            }
        }

        #endregion

        #region Scheduler Page

        /// <summary>
        /// Shows the scheduler page and picks the Done button, checking conditions in order. A
        /// schedule request gives Done. Editing in the job editor without launching a backup gives
        /// Return to Product for BitLocker or VHD system jobs and View Schedule otherwise. An
        /// installation data backup or an edit gives Done unless a job-editor launch is in
        /// progress. In any other case the button keeps the value set by an earlier page.
        /// </summary>
        private void DisplaySchedulerPage()
        {
            try
            {
                btnNext.Visibility = Visibility.Visible;

                if (CtrlBackupJobList.mSchedule)
                    MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.DoneButton;
                else if (ArgsIsLoadJobEditor && !mBackupJobListPage.mLaunchBackup && CtrlBackupJobList.mEdit)
                {
                    if (mBackupConfig.BitLockerEnabled || mJobs.mCurrentJob.IsVhdSystemBackup)
                        MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.ReturnToProduct;
                    else
                        MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.ViewScheduleButton;
                }
                else if (!mJobEditorBackupLaunch)
                    #region Show Finish/Done Button based on Install
                    if ((ArgsIsInstallation && mJobs.mCurrentJob.IsDataBackup) || CtrlBackupJobList.mEdit)
                        MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.DoneButton;
                    #endregion

                TabItem9Scheduler.IsSelected = true;
                GetHelpMessage(HelpStatePages.SchedulerPage);

                #region Initialize Page
                if (mSchedulerPage == null)
                {
                    mSchedulerPage = new CtrlScheduler();
                    Grid.SetRow(mSchedulerPage, 1);
                    Tab9Grid.Children.Add(mSchedulerPage);

                    mAppLog.LogText("DisplaySchedulerPage: mSchedulerPage initialized");
                }
                else mSchedulerPage.InitializeSchedule();
                #endregion

                // The flashing title is set at Background priority so it is applied after the
                // control has been built or reinitialized and laid out.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new ThreadStart(() =>
                        {
                            mSchedulerPage.mFlashingTextBinding.FlashingText = AppStrings.Scheduler_Create;
                        }));

                // Back is disabled only when a site license is on, all three install-time
                // allowances are off, and the schedule option is set. For example, a license with
                // only AllowVhdsDuringInstall true leaves Back enabled.
                btnBack.IsEnabled = (SiteLicenseConfig.Instance.SiteLicenseEnabled &&
                                   !SiteLicenseConfig.Instance.AllowOptionsDuringInstall &&
                                   !SiteLicenseConfig.Instance.AllowVhdsDuringInstall &&
                                   !SiteLicenseConfig.Instance.AllowTargetDuringInstall &&
                                    SiteLicenseConfig.Instance.OptionSchedule) ? false : true;
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplaySchedulerPage: Exception error=" + oops.Message);
            }
        }

        #endregion

        #region Reduce Transfer Page

        /// <summary>
        /// Shows the page for reducing the data to transfer. Next is enabled only when the selected
        /// total has reached the exclusion total. For example, with 30 GB selected against a 40 GB
        /// requirement, Next stays disabled.
        /// </summary>
        private void DisplayReduceTransferPage()
        {
            try
            {
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                TabItem2ReduceTransfer.IsSelected = true;
                btnNext.IsEnabled = (ScanningForDataExclusion.Inst.mSelectedTotal < ScanningForDataExclusion.Inst.mExclusionTotal) ? false : true;
                GetHelpMessage(HelpStatePages.ReduceTransferPage);

                #region Initialize Page
                if (mReduceTransferPage == null)
                {
                    mReduceTransferPage = new CtrlReduceTransfer();
                    Grid.SetRow(mReduceTransferPage, 1);
                    Tab2Grid.Children.Add(mReduceTransferPage);

                    mAppLog.LogText("DisplayReduceTransferPage: mReduceTransferPage initialized");
                }
                #endregion

                mReduceTransferPage.mFlashingTextBinding.FlashingText = AppStrings.Ssd_Msg_DataFitsNot;
                // The temp-folder total and target model are refreshed on every visit, so they
                // follow the latest scan and the current device.
                mReduceTransferPage.tbRemoveTempTotal.Text = ScanningForDataExclusion.Inst.mTempFolderTotal.ToFileSize();
                mReduceTransferPage.tbTargetModel.Text = mDevice.DeviceModel;

                // This applies only to the professional or secure-boot configuration outside a
                // restore. If enough is already selected, the page advances on its own. The else
                // belongs to the innermost if, so the capacity warning appears only when Next is
                // disabled.
                if (mBackupConfig.ConfigProfessionalSoftware || mBackupConfig.ConfigSecureBootSoftware)
                    if (!ArgsIsRestoreProcess)
                        if (btnNext.IsEnabled)
                            mReduceTransferPage.ReduceTransferNextHandler();
                        else
                        {
                            // An adorner covers the main dock while the modal dialog is open. It
                            // is removed after ShowDialog returns.
                            mAdroner.ExcludeItemParent = MainDock;
                            AdornerLayer.GetAdornerLayer(MainDock).Add(mAdroner);

                            string message = string.Empty;
                            try
                            {
                                message = "The capacity of the selected drive is not large enough.\r\n\r\n" +
                                    "System Size:\t";
                                // The system size is the target capacity minus the difference
                                // between the selected and exclusion totals. The overhead line
                                // adds 14 × 1024³ = 15,032,385,536 bytes. If building this text
                                // throws, the catch uses a shorter message with no sizes.
                                ulong systemSize = ScanningForDataExclusion.Inst.mTargetCapacity - (ScanningForDataExclusion.Inst.mSelectedTotal - ScanningForDataExclusion.Inst.mExclusionTotal);
                                message += systemSize.ToFileSize();
                                message += " + 14GB overhead = " + (systemSize + 14UL * 1024 * 1024 * 1024).ToFileSize();
                                message += "\r\nTarget Size:\t";
                                message += mDevice.DeviceCapacityStr;
                                message += "\r\n\r\nPlease connect a drive with more capacity.";
                            }
                            catch (Exception)
                            {
                                message = "The capacity of the selected drive is not large enough.\r\n\r\nPlease connect a drive with more capacity.";
                            }
                            PopupDialog popup = new PopupDialog(AppStrings.BackupResult_Inaccessible, message, false);
                            popup.ShowDialog();
                            AdornerLayer.GetAdornerLayer(MainDock).Remove(mAdroner);

                            // Resets state so the next attempt starts over. Clearing
                            // mCurrentDevice makes DisplayFormatterPage treat the next target as
                            // new. Removing the control and nulling the field makes it be rebuilt
                            // on the next visit, and then the user is sent back to target
                            // selection.
                            ScanningForDataExclusion.Inst.mSelectedTotal = 0;
                            mCurrentDevice = string.Empty;
                            DirectorySelectorController.mRootItemStatic = null;
                            Tab2Grid.Children.Remove(mReduceTransferPage);
                            mReduceTransferPage = null;
                            DisplayBootTargetPage();
                        }
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplayReduceTransferPage: Exception error=" + oops.Message);
            }
        }

        #endregion

        #region Formatter Page

        /// <summary>
        /// Shows the partition-formatting page. When the source, the target or the exclusion state
        /// has changed, it sends a DefaultPartitions request to the service and disables
        /// navigation. Otherwise it restores the partition display it already had.
        /// </summary>
        private void DisplayFormatterPage()
        {
            try
            {
                #region Initialize Page
                if (mFormatterPage == null)
                {
                    mFormatterPage = new CtrlFormatter();
                    Grid.SetRow(mFormatterPage, 1);
                    Tab5Grid.Children.Add(mFormatterPage);

                    mAppLog.LogText("DisplayFormatterPage: mFormatterPage initialized");
                }
                #endregion

                mFormatterPage.imgTab5TrgImage.DataContext = mDevice;
                // With no job GUID, the flow is interactive and the target is the item selected in
                // the boot-target list. This can be null if nothing is selected or the item is not
                // a Devices.
                if (mJobs.mCurrentJobGuid == Guid.Empty)
                    mDevice = mBootTargetPage.listView1.SelectedItem as Devices;

                #region Handle Session Page 3 Restore / Scheduled Jobs
                // For restores and scheduled jobs, the target is looked up by the job's stored
                // target signature, and the device selection is reset to the job's source and
                // target.
                if (mDevice == null)
                {
                    mDevice = devices.mDeviceSigLookup[mJobs.mCurrentJob.TargetSignature];
                    devices.FlushSelectionDevice(mJobs.mCurrentJob.SourceSignature, mJobs.mCurrentJob.TargetSignature);
                }
                #endregion

                MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.ReturnToProduct;
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;

                // The partitions are recomputed when the target or source signature differs from
                // the last recorded one, or when the user is coming from the reduce-transfer tab
                // with a too-small target or a professional or secure-boot configuration, or when
                // the data vault status has changed.
                if (mCurrentDevice != mDevice.DeviceSignature ||
                    mCurrentSourceDevice != devices.mSourceDevicePtr.DeviceSignature ||
                    ((mFormatterPage.mIsTargetDevTooSmall || mBackupConfig.ConfigProfessionalSoftware ||
                     mBackupConfig.ConfigSecureBootSoftware) && TabItem2ReduceTransfer.IsSelected) ||
                     (mSysDataBackupPage != null && mSysDataBackupPage.mDataVaultStatusChanged))
                {
                    CtrlFormatter.mInstance.RemoveSplitterBars();

                    if (mSysDataBackupPage != null)
                        mSysDataBackupPage.mDataVaultStatusChanged = false;

                    // Tree selections are reset only when the target changed. A change of source
                    // alone keeps them.
                    if (mReduceTransferPage != null && mCurrentDevice != mDevice.DeviceSignature)
                    {
                        mReduceTransferPage.ResetTreeSelections();
                        mAppLog.LogText("DisplayFormatterPage: Browser tree selection reset -> mCurrentDevice=" + mCurrentDevice +
                            " mDevice.DeviceSignature=" + mDevice.DeviceSignature);
                    }
                    CtrlFormatter.mIsSourceDiskReady = false;
                    // Records the current signatures so a later visit with the same devices takes
                    // the restore branch below.
                    mCurrentDevice = mDevice.DeviceSignature;
                    mCurrentSourceDevice = devices.mSourceDevicePtr.DeviceSignature;
                    devices.FlushSelectionDevice(devices.mSourceDevicePtr.DeviceSignature,
                                                 mDevice.DeviceSignature,
                                                 mDevice.DeviceAutoLaunch);

                    mFormatterPage.ResetFormatterPage();
                    mFormatterPage.tbTrgModel.Text = mDevice.DeviceModel;
                    mFormatterPage.tbTrgCapacity.Text = mDevice.DeviceCapacityStr;
                    mFormatterPage.tbTrgInterface.Text = mDevice.DeviceInterface;
                    mFormatterPage.tbSrcModel.Text = devices.mSourceDevicePtr.DeviceModel;
                    mFormatterPage.tbSrcCapacity.Text = devices.mSourceDevicePtr.DeviceCapacityStr;
                    mFormatterPage.tbSrcInterface.Text = devices.mSourceDevicePtr.DeviceInterface;

                    #region Handle Scheduled incremental backups (keep partition display)
                    // A scheduled incremental job, which is non-VHD and has a last backup date,
                    // keeps its existing partition layout. It returns early, without sending a
                    // message, selecting the formatter tab or changing the help text.
                    if (ArgsIsScheduledBackup && !mJobs.mCurrentJob.IsVhdSystemBackup && mJobs.mCurrentJob.LastBackupDate != string.Empty)
                    {
                        mFormatterPage.SetPartitionDisplay();
                        return;
                    }
                    #endregion

                    #region Send CurrentJobGuid message
                    // The request is built as space-separated tokens in a fixed order: /GUID
                    // first, then the optional VHD path, the exclusion list, /TRAILING, /VHD and
                    // /EXTRA.
                    PipeServer.MessageStruct action = new PipeServer.MessageStruct();
                    action.id = PipeServer.MessageFlag.DefaultPartitions;
                    action.message = "/GUID " + mJobs.mCurrentJobGuid + " ";

                    #region Add VHD source path
                    if (devices.mSourceDevicePtr.IsVhdDevice && mVhdRestorePage != null)
                    {
                        // This reads the restore page's selected item as a Vhds, so a VHD source
                        // needs a selection in that list.
                        action.message += "/VHDPATH \"" + (mVhdRestorePage.lvVhdView.SelectedItem as Vhds).VhdPath + "\"";
                        if (mVhdRestorePage != null)
                            action.message += "/VHDRESTORE ";
                    }
                    #endregion
                    #region Handle Partition Driver Exclusions
                    // These totals are read only for logging. A failure here is logged and the
                    // message building continues.
                    ulong exclusionTotalRemaining = 0;
                    int vhdExclusionCount = 0;
                    try
                    {
                        exclusionTotalRemaining = ScanningForDataExclusion.Inst.mSelectedTotal;
                        vhdExclusionCount = ScanningForDataExclusion.Inst.mVhdExclusions.Count;
                        mAppLog.LogText("DisplayFormatterPage: mSelectedTotal=" + exclusionTotalRemaining);
                        mAppLog.LogText("DisplayFormatterPage: mVhdExclusions.Count=" + vhdExclusionCount);
                    }
                    catch (Exception oops)
                    {
                        mAppLog.LogError("DisplayFormatterPage: Scanning totals exception error=" + oops.Message);
                    }

                    // Each source drive letter gets one /EXC token holding the sum of its folder,
                    // library, temp, recycle-bin and VHD exclusions, and the list ends with
                    // /X-EXC.
                    if (ScanningForDataExclusion.Inst.mSelectedTotal != 0 || ScanningForDataExclusion.Inst.mVhdExclusions.Count != 0)
                    {
                        foreach (char driveLetter in devices.mSourceDevicePtr.GetDriveLetters())
                        {
                            ulong driverExclusion = 0;

                            if (ScanningForDataExclusion.Inst.mSelectedTotal != 0)
                            {
                                // When folder exclusions exist, a drive with no bucket keyed like
                                // "D:\" is skipped completely, and any VHD exclusion for that
                                // drive is dropped with it.
                                if (!ScanningForDataExclusion.Inst.mFolderBuckets.Contains(driveLetter.ToString() + ":\\"))
                                {
                                    mAppLog.LogText("DisplayFormatterPage: Drive " + driveLetter.ToString() + ": Skipped");
                                    continue;
                                }

                                driverExclusion = ((ScanningForDataExclusion.DictFolderBucket)ScanningForDataExclusion.Inst.mFolderBuckets[driveLetter.ToString() + ":\\"]).SizeSelected;
                                mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter.ToString() + ": exclusion=").PadRight(60) +
                                    driverExclusion.ToString("#,#").PadLeft(18));
                                // Only the Windows drive, matched by the first character of the
                                // Windows folder path, also carries the library bucket and the
                                // optional temp and recycle-bin totals. These come from
                                // mReduceTransferPage, which must exist at this point.
                                if (driveLetter == GetSpecialFolderPath.GetWindowsFolder()[0])
                                {
                                    ulong libraryExcludeSize = ((ScanningForDataExclusion.DictFolderBucket)ScanningForDataExclusion.Inst.mFolderBuckets[ScanningForDataExclusion.Inst.LIBRARY_ICON + "\\"]).SizeSelected;
                                    driverExclusion += libraryExcludeSize;
                                    mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter.ToString() + ": library exclusion=").PadRight(60) +
                                        libraryExcludeSize.ToString("#,#").PadLeft(18));

                                    if (mReduceTransferPage.chkRemoveTemp.IsChecked == true)
                                    {
                                        libraryExcludeSize = ScanningForDataExclusion.Inst.mTempFolderTotal;
                                        driverExclusion += libraryExcludeSize;
                                        mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter.ToString() + ": temp folder exclusion=").PadRight(60) +
                                            libraryExcludeSize.ToString("#,#").PadLeft(18));
                                    }
                                    if (mReduceTransferPage.chkEmptyRecycleBin.IsChecked == true)
                                    {
                                        libraryExcludeSize = ScanningForDataExclusion.Inst.mRecycleBinTotal;
                                        driverExclusion += libraryExcludeSize;
                                        mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter.ToString() + ": recycle bin exclusion=").PadRight(60) +
                                            libraryExcludeSize.ToString("#,#").PadLeft(18));
                                    }
                                }
                            }
                            if (ScanningForDataExclusion.Inst.mVhdExclusions.Count != 0 && ScanningForDataExclusion.Inst.mVhdExclusions.Contains(driveLetter))
                            {
                                ulong VhdExclusion = (ulong)ScanningForDataExclusion.Inst.mVhdExclusions[driveLetter];
                                driverExclusion += VhdExclusion;
                                mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter.ToString() + ": VHD exclusion(s)=").PadRight(60) +
                                    VhdExclusion.ToString("#,#").PadLeft(18));
                            }

                            // Drives whose total is zero produce no token. For example, C with
                            // 2,000,000,000 bytes in folders and 500,000,000 in libraries produces
                            // "/EXC C:\ 2500000000 ".
                            if (driverExclusion != 0)
                                action.message += "/EXC " + driveLetter.ToString() + ":\\ " + driverExclusion + " ";
                        }
                        action.message += "/X-EXC ";
                    }
                    #endregion

                    #region Append Trailing Partition Exclusion
                    if (mBackupConfig.ConfigExcludeMaintParts)
                        action.message += " /TRAILING";
                    #endregion

                    #region Set Target Device Capacity
                    // A VHD target sends its capacity as uppercase hex. For example, 1073741824
                    // becomes "/VHD 40000000". The 2 MB is added to the device object itself when
                    // folder exclusions exist.
                    if (mDevice.IsVhdDevice)
                    {
                        if (ScanningForDataExclusion.Inst.mSelectedTotal > 0)
                            mDevice.DeviceCapacity += 2097152; //2MB

                        action.message += " /VHD " + mDevice.DeviceCapacity.ToString("X");
                    }
                    #endregion
                    #region Extra data drive
                    if (mBackupConfig.ConfigExecutiveSoftware && !mJobs.mCurrentJob.IsVhdSystemBackup && mSysDataBackupPage != null &&
                        mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true)
                        action.message += "/EXTRA";
                    #endregion

                    // After sending, Back and Next are disabled and the wait cursor is shown. This
                    // method does not turn them back on, and the tab selection and help text below
                    // still run.
                    mServicePipe.SendMessage(action);
                    mAppLog.LogText("DisplayFormatterPage: SendMessage=DefaultPartitions");
                    mAppLog.LogText("DisplayFormatterPage: DefaultPartitions Message=" + action.message);                    
                    btnNext.IsEnabled = false;
                    btnBack.IsEnabled = false;
                    mFormatterPage.mIsTargetDevTooSmall = false;

                    Mouse.OverrideCursor = Cursors.Wait;
                    #endregion
                }
                else
                {
                    #region Restore previous partition display state
                    // On this branch nothing is sent to the service, and the existing partition
                    // grid is shown again.
                    mFormatterPage.grdTab5TrgParts.Visibility = Visibility.Visible;

                    if (mFormatterPage.mIsTargetDevTooSmall && mReduceTransferPage != null)
                        if (!mBackupConfig.ConfigProfessionalSoftware && !mBackupConfig.ConfigSecureBootSoftware || ArgsIsRestoreProcess)
                        {
                            if (ScanningForDataExclusion.Inst.mSelectedTotal < ScanningForDataExclusion.Inst.mExclusionTotal)
                                btnNext.IsEnabled = false;
                            ((MainWindow)Application.Current.MainWindow).mReduceTransferPage.Init();

                            return;
                        }
                    #endregion

                }

                // The too-small flag is cleared on every path that reaches the formatter tab.
                mFormatterPage.mIsTargetDevTooSmall = false;
                TabItem5Formatter.IsSelected = true;

                ChangeAOSTabConfiguration(2, 3, false);
                CtrlFormatter.mInstance.mFlashingTextBinding.FlashingText = AppStrings.Page4_tbTitle;
                GetHelpMessage(HelpStatePages.FormatConfigPage);
            }
            catch (Exception oops)
            {
                mAppLog.LogError("DisplayFormatterPage: Exception error=" + oops.Message);
            }
        }
        #endregion
    }
}
