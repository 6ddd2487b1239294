/*
 * Backs the launch-options page of a backup-job wizard, mapping the current job's ransomware,
 * boot-menu, safe-mode, schedule and data-exclusion choices onto checkboxes and sending requests
 * to a background service over a pipe. Initialize reloads devices, picks the target device, fills
 * the checkboxes and row heights, disables Next and sends status queries; the public Update
 * methods then apply status results, re-enabling Next and the safe-mode controls.
 * FlushLaunchOptions writes the checkbox states back into the current job and removes its schedule
 * when scheduling is turned off. State is shared through static MainWindow fields,
 * MainWindowBindingSettings.Instance.IsDoneButton and the safe-mode flags here.
 * UpdateSafeModeStatus closes the popup that Initialize opens, so it relies on Initialize's
 * safe-mode query having run first.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupSettings.Shared;
using BackupUtilities;
using Shared;
using WPFSpark;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlLaunchOptions.xaml
    /// </summary>
    public partial class CtrlLaunchOptions : UserControl
    {
        /// <summary>
        /// Captured once when the type is first used and shared by every instance; it is null if
        /// the application's main window is not yet set or is not a MainWindow.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// The edition and VHD flags are dependency properties so the XAML can bind to them once
        /// Initialize makes this control its own DataContext.
        /// </summary>
        public static readonly DependencyProperty IsExecutiveSoftwareProperty = DependencyProperty.Register("IsExecutiveSoftware", typeof(bool), typeof(CtrlLaunchOptions), new PropertyMetadata(false));
        public bool IsExecutiveSoftware
        {
            get { return (bool)GetValue(IsExecutiveSoftwareProperty); }
            set { SetValue(IsExecutiveSoftwareProperty, value); }
        }

        public static readonly DependencyProperty IsProfessionalSoftwareProperty = DependencyProperty.Register("IsProfessionalSoftware", typeof(bool), typeof(CtrlLaunchOptions), new PropertyMetadata(false));
        public bool IsProfessionalSoftware
        {
            get { return (bool)GetValue(IsProfessionalSoftwareProperty); }
            set { SetValue(IsProfessionalSoftwareProperty, value); }
        }

        public static readonly DependencyProperty IsSecureDriveSoftwareProperty = DependencyProperty.Register("IsSecureDriveSoftware", typeof(bool), typeof(CtrlLaunchOptions), new PropertyMetadata(false));
        public bool IsSecureDriveSoftware
        {
            get { return (bool)GetValue(IsSecureDriveSoftwareProperty); }
            set { SetValue(IsSecureDriveSoftwareProperty, value); }
        }

        public static readonly DependencyProperty IsTrialSoftwareProperty = DependencyProperty.Register("IsTrialSoftware", typeof(bool), typeof(BackupJobBrowser), new PropertyMetadata(false));
        public bool IsTrialSoftware
        {
            get { return (bool)GetValue(IsTrialSoftwareProperty); }
            set { SetValue(IsTrialSoftwareProperty, value); }
        }

        public static readonly DependencyProperty IsVhdBackupProperty = DependencyProperty.Register("IsVhdBackup", typeof(bool), typeof(BackupJobBrowser), new PropertyMetadata(false));
        public bool IsVhdBackup
        {
            get { return (bool)GetValue(IsVhdBackupProperty); }
            set { SetValue(IsVhdBackupProperty, value); }
        }

        public static readonly DependencyProperty DoesOsAllowBootingVhdsProperty = DependencyProperty.Register("DoesOsAllowBootingVhds", typeof(bool), typeof(BackupJobBrowser), new PropertyMetadata(false));
        public bool DoesOsAllowBootingVhds
        {
            get { return (bool)GetValue(DoesOsAllowBootingVhdsProperty); }
            set { SetValue(DoesOsAllowBootingVhdsProperty, value); }
        }

        public FlashingCaption mFlashingTextBinding = new FlashingCaption();
        /// <summary>
        /// Root of the Windows folder path, for example "C:\Windows" gives "C:\".
        /// </summary>
        private static string mBootDrive = BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder().Substring(0, 3);
        public System.Timers.Timer mTrashCanTimer;
        public bool mSurvivalEmptyTrash = true;
        /// <summary>
        /// Keeps Initialize, which may run many times, from sending the safe-mode query more than
        /// once per control instance.
        /// </summary>
        private bool mIsSafeModeChecked;
        private PopupDialog mSafeModePopup;
        /// <summary>
        /// True from the moment the safe-mode query is sent until UpdateSafeModeStatus handles the
        /// reply; while set, UpdateVhdHostStatus leaves Next disabled.
        /// </summary>
        private bool mSafeModePopupOpen;
        /// <summary>
        /// Last connection state passed to UpdateDeviceConnectStatus, used to spot a change from
        /// disconnected to connected.
        /// </summary>
        private bool mDeviceConnected;
        
        /// <summary>
        /// Edition flags are read from BackupConfig before InitializeComponent, so they hold their
        /// values when the XAML elements are built. Any exception is logged and not rethrown, so a
        /// failure leaves a partly set-up control.
        /// </summary>
        public CtrlLaunchOptions(Devices trgDevice)
        {
            try
            {
                IsExecutiveSoftware = BackupConfig.Instance.ConfigExecutiveSoftware;
                IsProfessionalSoftware = BackupConfig.Instance.ConfigProfessionalSoftware;
                IsSecureDriveSoftware = BackupConfig.Instance.ConfigSecureBootSoftware;

                InitializeComponent();

                // The temp-folder size scan runs on a thread-pool thread, and the callback is
                // assigned before the scan starts so its progress reports reach
                // DisplayExcludedDataSize.
                Task.Run(() =>
                {
                    ScanningForDataExclusion.Inst.mDisplayTempFolderCallback = DisplayExcludedDataSize;
                    ScanningForDataExclusion.Inst.GetTempFolderSizes();
                });

                // On Windows 7 the ransomware option is forced off and disabled, with a tooltip
                // explaining why.
                if (OSVersionInfo.IsWin7)
                {
                    chkRansome.IsChecked = false;
                    stackRansom.IsEnabled = false;
                    stackRansomImg.IsEnabled = false;
                    stackRansom.ToolTip = "Ransomware protection is not supported for Windows 7.";
                    stackRansomImg.ToolTip = "Ransomware protection is not supported for Windows 7.";
                }

                // A site license overrides trial status, so the trial restrictions in Initialize
                // apply only to unlicensed trials.
                IsTrialSoftware = SoftwareTrial.IsTrial && !SiteLicenseConfig.Instance.SiteLicenseEnabled;
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("CtrlLaunchOptions: Exception=" + ex.Message);
            }
        }
        
        /// <summary>
        /// Called from the scan thread, so the label update is queued on the UI dispatcher at
        /// Background priority. When done is true the total turns bold to show it is final;
        /// otherwise it shows the running total.
        /// </summary>
        public void DisplayExcludedDataSize(bool done)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
              new ThreadStart(() =>
              {
                  if (done)
                      tboxExcludeTotal.FontWeight = FontWeights.DemiBold;
                  tboxExcludeTotal.Text = ScanningForDataExclusion.Inst.mTempFolderTotal.ToFileSize();
              }));
        }
        
        /// <summary>
        /// firstAccess lets installation defaults be applied only the first time the page is shown.
        /// </summary>
        public void Initialize(bool firstAccess)
        {
            try
            {
                // Trial copies cannot use scheduling or ransomware protection.
                stackSchedule.IsEnabled = !IsTrialSoftware;
                stackRansom.IsEnabled = !IsTrialSoftware;
                imgSchedule.IsEnabled = !IsTrialSoftware;
                stackRansomImg.IsEnabled = !IsTrialSoftware;

                // Changing the target is offered only when editing an existing job that is not a
                // VHD system backup.
                btnChangeTarget.Visibility = (CtrlBackupJobList.mEdit) && !MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup ? Visibility.Visible : Visibility.Collapsed;

                // Sets IsDoneButton to 3 only when editing, with scheduling off, outside an
                // editor-launched backup, and with BitLocker unsupported or supported but not
                // enabled. For example, editing with the schedule unchecked and BitLocker
                // supported but disabled gives 3; any VHD job being edited gives 0.
                // UpdateVhdHostStatus repeats the same rule.
                if (CtrlBackupJobList.mEdit && MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 0;
                }
                else if (chkCreateSchedule.IsChecked == false && !mMainWin.mJobEditorBackupLaunch &&
                    (MainWindow.mBackupConfig.BitLockerNotSupported || (MainWindow.mBackupConfig.BitLockerSupported && !MainWindow.mBackupConfig.BitLockerEnabled)) &&
                    CtrlBackupJobList.mEdit)
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 3;
                }
                else
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 0;
                }

                // Reloads the device list so the signature lookups below reflect the drives
                // present now.
                mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, false, false);
                
                // Picks the target in order: the job's VHD host if known; otherwise, when editing,
                // the job's target signature; otherwise, only if no device is chosen yet, the
                // current selection and then the job's target. For VHD jobs mMainWin.mDevice is
                // left unchanged.
                Devices vhdHostDevice = null;
                if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.VhdHost))
                {
                    vhdHostDevice = mMainWin.devices.mAllDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost];
                }
                else if (CtrlBackupJobList.mEdit && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.TargetSignature))
                {
                    mMainWin.mDevice = mMainWin.devices.mAllDeviceSigLookup[MainWindow.mJobs.mCurrentJob.TargetSignature];
                }
                else if (mMainWin.mDevice == null)
                {
                    if (mMainWin.devices.GetSelectionDevice() != string.Empty && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(mMainWin.devices.GetSelectionDevice()))
                    {
                        mMainWin.mDevice = mMainWin.devices.mAllDeviceSigLookup[mMainWin.devices.GetSelectionDevice()];
                    }

                    if (mMainWin.mDevice == null && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.TargetSignature))
                    {
                        mMainWin.mDevice = mMainWin.devices.mAllDeviceSigLookup[MainWindow.mJobs.mCurrentJob.TargetSignature];
                    }
                }

                // The exclusion option reflects whether the exclusion-list file exists, or during
                // installation whether the site license asks to exclude temp folders.
                chkExcludeData.IsChecked = File.Exists(Logging.GetSmallDriveExclusionsPath()) || (MainWindow.ArgsIsInstallation && SiteLicenseConfig.Instance.ExcludeTempFolders);
                IsVhdBackup = MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup;
                // Non-VHD jobs always count as bootable. A VHD job needs one of the Pro OS flags,
                // so a VHD job on another edition gives false and gets the no-boot-menu tooltips,
                // with "@" replaced by the product name.
                DoesOsAllowBootingVhds = !IsVhdBackup || OSVersionInfo.IsWin7Pro || OSVersionInfo.IsWin8Pro || OSVersionInfo.IsWin10Pro;

                if (IsVhdBackup && !DoesOsAllowBootingVhds)
                {
                    stackBootMenu.ToolTip = AppStrings.Help_TT_LaunchOptions_NoBootMenu.Replace("@", SkinSettingsAccess.ProductName);
                    imgBootMenu.ToolTip = AppStrings.Help_TT_LaunchOptions_NoBootMenu.Replace("@", SkinSettingsAccess.ProductName);
                }

                // Asks the service for the VHD status of the current job, identified by its GUID,
                // on every Initialize.
                PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                msg.id = PipeServer.MessageFlag.UpdateVhdStatus;
                msg.message = "/GUID " + MainWindow.mJobs.mCurrentJob.JobId;
                MainWindow.mServicePipe.SendMessage(msg);
                MainWindow.mAppLog.LogText("Initialize: SendMessage=UpdateVhdStatus");

                // Setting DataContext to the same object would not refresh anything, so it is
                // cleared first to force every binding to re-evaluate.
                DataContext = null;
                DataContext = this;

                // Executive editions use shorter rows and show row6; other editions collapse row6
                // to zero height.
                row1.Height = IsExecutiveSoftware ? new GridLength(62) : new GridLength(80);
                row3.Height = IsExecutiveSoftware ? new GridLength(54) : new GridLength(60);
                row4.Height = IsExecutiveSoftware ? new GridLength(54) : new GridLength(60);
                row5.Height = IsExecutiveSoftware ? new GridLength(54) : new GridLength(60);
                row6.Height = IsExecutiveSoftware ? new GridLength(54) : new GridLength(0);
                row7.Height = IsExecutiveSoftware ? new GridLength(54) : new GridLength(60);
                row8.Height = IsExecutiveSoftware ? new GridLength(30) : new GridLength(35);

                // Next stays disabled until a status reply handled by UpdateVhdHostStatus or
                // UpdateSafeModeStatus enables it.
                mMainWin.btnBack.IsEnabled = true;
                mMainWin.btnNext.IsEnabled = false;

                // The VHD host takes priority over mMainWin.mDevice. Its model line shows
                // capacity, while a regular device's model line shows its interface.
                if (vhdHostDevice != null)
                {
                    lblOnConnectCapacity.Text = vhdHostDevice.DeviceCapacityStr;
                    lblOnConnectLetters.Text = vhdHostDevice.DriveLetterDisplay;
                    lblOnConnectModel.Text = vhdHostDevice.DeviceModel + " (" + vhdHostDevice.DeviceCapacityStr + ")";
                    UpdateDeviceConnectStatus(vhdHostDevice.IsDeviceConnected);
                }
                else if (mMainWin.mDevice != null)
                {
                    lblOnConnectModel.Text = mMainWin.mDevice.DeviceModel + " (" + mMainWin.mDevice.DeviceInterface + ")";
                    lblOnConnectCapacity.Text = mMainWin.mDevice.DeviceCapacityStr;
                    lblOnConnectLetters.Text = mMainWin.mDevice.DriveLetterDisplay;
                    UpdateDeviceConnectStatus(mMainWin.mDevice.IsDeviceConnected);
                }

                // The schedule checkbox mirrors whether the job has any triggers, except on
                // secure-drive editions, where it keeps its current state.
                if (!IsSecureDriveSoftware)
                {
                    chkCreateSchedule.IsChecked = (MainWindow.mJobs.mCurrentJob.Schedule.triggerCount > 0);
                }

                // There are three sources for the checkboxes: site-license defaults during
                // installation, fixed defaults during a plain installation, or the saved job
                // otherwise. The installation defaults apply only on first access and not when
                // returning via Back, so the user's changes survive. Ransomware is only checked
                // when its panel is enabled, and outside installation only on executive editions.
                if (SiteLicenseConfig.Instance.SiteLicenseEnabled && MainWindow.ArgsIsInstallation)
                {
                    if (!mMainWin.mBackDuringInstall && firstAccess)
                    {
                        chkCreateSchedule.IsChecked = SiteLicenseConfig.Instance.OptionSchedule;
                        chkRansome.IsChecked = stackRansom.IsEnabled ? SiteLicenseConfig.Instance.OptionRansome : false;
                        chkBootMenu.IsChecked = SiteLicenseConfig.Instance.OptionBootMenu;
                        chkSafeMode.IsChecked = true;
                    }
                }
                else if (MainWindow.ArgsIsInstallation)
                {
                    if (!mMainWin.mBackDuringInstall && firstAccess)
                    {
                        chkRansome.IsChecked = false;
                        chkSafeMode.IsChecked = true;
                        chkBootMenu.IsChecked = true;
                    }
                }
                else
                {
                    chkRansome.IsChecked = IsExecutiveSoftware && stackRansom.IsEnabled ? MainWindow.mJobs.mCurrentJob.IsRansomwareProtection : false;
                    chkBootMenu.IsChecked = MainWindow.mJobs.mCurrentJob.IsCreateBootMenu;
                    chkSafeMode.IsChecked = MainWindow.mJobs.mCurrentJob.IsBootSafeMode;
                }

                // A site license that forbids changing options during installation saves the
                // options at once and skips this page, going to the scheduler if the license
                // enables scheduling and to the system/data backup page otherwise.
                if (SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowOptionsDuringInstall && MainWindow.ArgsIsInstallation)
                {
                    FlushLaunchOptions();
                    MainWindow.mJobs.mCurrentJob.FlushJobChanges();

                    if (SiteLicenseConfig.Instance.OptionSchedule)
                    {
                        mMainWin.DisplayUiPage(UiPage.SchedulerPage);
                    }
                    else
                    {
                        mMainWin.DisplayUiPage(UiPage.SysDataBackupPage);
                    }
                }

                // The safe-mode query is sent at most once per instance, only while editing, and
                // only if the target is connected: the VHD host for VHD jobs, or mMainWin.mDevice.
                // mSafeModePopupOpen is set first so UpdateVhdHostStatus will not enable Next
                // early. The popup is queued at Background priority, and the safe-mode controls
                // stay disabled until UpdateSafeModeStatus re-enables them.
                if (!mIsSafeModeChecked && CtrlBackupJobList.mEdit && ((IsVhdBackup && vhdHostDevice?.IsDeviceConnected == true) || (mMainWin.mDevice?.IsDeviceConnected ?? false)))
                {
                    mSafeModePopupOpen = true;
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(() =>
                    {
                        mSafeModePopup = new PopupDialog(SkinSettingsAccess.ProductName, "\r\nDetecting Safe Mode Status on the Backup Drive.\r\nPlease Wait...");
                        mSafeModePopup.Show();
                    }));
                    imgSafeMode.IsEnabled = false;
                    stackSafeMode.IsEnabled = false;

                    mIsSafeModeChecked = true;

                    PipeServer.MessageStruct statusMsg = new PipeServer.MessageStruct();
                    statusMsg.id = PipeServer.MessageFlag.IsBootingSafeMode;
                    statusMsg.message = "/MENU " + SkinSettingsAccess.ProductName;
                    statusMsg.message += " /TARGET " + MainWindow.mJobs.mCurrentJob.TargetSignature;
                    MainWindow.mServicePipe.SendMessage(statusMsg);
                    MainWindow.mAppLog.LogText("SendMessage=IsBootingSafeMode");
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("Initialize: Exception=" + ex.Message);
            }
        }
        
        /// <summary>
        /// Enables Next unless a safe-mode reply is still pending, then recomputes IsDoneButton
        /// with the same rule as Initialize; the status argument is not read.
        /// </summary>
        public void UpdateVhdHostStatus(bool status)
        {
            if (!mSafeModePopupOpen)
            {
                mMainWin.btnNext.IsEnabled = true;
            }

            if (CtrlBackupJobList.mEdit && MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
            {
                MainWindowBindingSettings.Instance.IsDoneButton = 0;
            }
            else if (chkCreateSchedule.IsChecked == false && !mMainWin.mJobEditorBackupLaunch &&
                (MainWindow.mBackupConfig.BitLockerNotSupported || (MainWindow.mBackupConfig.BitLockerSupported && !MainWindow.mBackupConfig.BitLockerEnabled)) &&
                CtrlBackupJobList.mEdit)
            {
                MainWindowBindingSettings.Instance.IsDoneButton = 3;
            }
            else
            {
                MainWindowBindingSettings.Instance.IsDoneButton = 0;
            }
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher. It waits three seconds, closes the popup
        /// that Initialize created, re-enables the safe-mode controls and Next, and clears the
        /// pending flag.
        /// </summary>
        public void UpdateSafeModeStatus(bool isSafeMode)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(() =>
            {
                Thread.Sleep(3000);
                mSafeModePopup.Close();
                imgSafeMode.IsEnabled = true;
                stackSafeMode.IsEnabled = true;

                mSafeModePopupOpen = false;
                mMainWin.btnNext.IsEnabled = true;

                // The handlers are detached before IsChecked is set so this programmatic change
                // does not send a ToggleSafeMode request back to the service; they are reattached
                // afterwards.
                chkSafeMode.Checked -= new System.Windows.RoutedEventHandler(chkToggleSafeMode_Checked);
                chkSafeMode.Unchecked -= new System.Windows.RoutedEventHandler(chkToggleSafeMode_Checked);

                chkSafeMode.IsChecked = isSafeMode;

                chkSafeMode.Checked += new System.Windows.RoutedEventHandler(chkToggleSafeMode_Checked);
                chkSafeMode.Unchecked += new System.Windows.RoutedEventHandler(chkToggleSafeMode_Checked);
            }));
        }
        
        /// <summary>
        /// Ransomware protection is saved as false on non-executive editions whatever the checkbox
        /// shows. Exceptions are logged and swallowed, so a failure part way through can leave some
        /// options unsaved.
        /// </summary>
        public void FlushLaunchOptions()
        {
            try
            {
                MainWindow.mJobs.mCurrentJob.IsRansomwareProtection = IsExecutiveSoftware ? chkRansome.IsChecked == true : false;
                MainWindow.mJobs.mCurrentJob.IsCreateBootMenu = chkBootMenu.IsChecked == true;
                MainWindow.mJobs.mCurrentJob.IsBootSafeMode = chkSafeMode.IsChecked == true;
                MainWindow.mJobs.mCurrentJob.FlushJobChanges();

                // With scheduling off, full backups are cleared from the schedule mask. If
                // triggers exist, the service is asked to remove the schedule ("/R"), the
                // scheduler page is reset if it was built, and only then is the schedule dropped
                // from the job.
                if (chkCreateSchedule.IsChecked == false)
                {
                    MainWindow.mJobs.mCurrentJob.Schedule.fullBackupMask = 0;  // Disable Full Backup selection

                    if (MainWindow.mJobs.mCurrentJob.Schedule.triggerCount > 0)
                    {
                        // Remove a schedule
                        PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                        msg.id = PipeServer.MessageFlag.CreateSchedule;
                        msg.message = "/GUID " + MainWindow.mJobs.mCurrentJobGuid + " /R";
                        MainWindow.mServicePipe.SendMessage(msg);
                        MainWindow.mAppLog.LogText("SendMessage=CreateSchedule");

                        if (mMainWin.mSchedulerPage != null)
                        {
                            mMainWin.mSchedulerPage.ResetJobSchedule();
                        }
                        
                        MainWindow.mJobs.mCurrentJob.RemoveSchedule();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("FlushLaunchOptions: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Safe-mode options can only be changed while the target is connected.
        /// </summary>
        public void UpdateDeviceConnectStatus(bool connected)
        {
            try
            {
                stackSafeMode.IsEnabled = connected;
                
                if (connected)
                {
                    if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup || chkCreateSchedule.IsChecked == true)
                    {
                        MainWindowBindingSettings.Instance.IsDoneButton = 0;
                    }
                }

                // For VHD jobs the indexer throws if VhdHost is not in the lookup; the catch then
                // logs it, and the label, IsDoneButton and safe-mode query steps below do not run.
                Devices currentTargetDevice = MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup ? mMainWin.devices.mAllDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost] : mMainWin.mDevice;

                // A connected device gets the skin's primary text colour and an empty label; a
                // disconnected one gets red "disconnected" text, and IsDoneButton is forced to 3.
                lblIsConnected.Foreground = connected ?
                    (SolidColorBrush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorPrimaryText"]) :
                    new SolidColorBrush(Colors.Red);
                lblIsConnected.Text = connected ? "" : AppStrings.App_Disconnected;

                if (!connected)
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 3;
                }

                // While editing, safe mode is queried again only on a change from disconnected to
                // connected. Because mDeviceConnected starts false, the first connected call also
                // sends a query; for example the states false, true, true send exactly one.
                if (CtrlBackupJobList.mEdit)
                {
                    if (connected && mDeviceConnected != connected)
                    {
                        PipeServer.MessageStruct statusMsg = new PipeServer.MessageStruct();
                        statusMsg.id = PipeServer.MessageFlag.IsBootingSafeMode;
                        statusMsg.message = "/MENU " + SkinSettingsAccess.ProductName;
                        statusMsg.message += " /TARGET " + MainWindow.mJobs.mCurrentJob.TargetSignature;
                        MainWindow.mServicePipe.SendMessage(statusMsg);
                        MainWindow.mAppLog.LogText("SendMessage=IsBootingSafeMode");
                    }
                }
                mDeviceConnected = connected;
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("UpdateDeviceConnectStatus: Exception=" + ex.Message);
            }
        }
        
        /// <summary>
        /// Disconnection is detected from the label text that UpdateDeviceConnectStatus sets, so
        /// that text must stay equal to App_Disconnected for this check to work.
        /// </summary>
        private void chkCreateSchedule_Checked(object sender, RoutedEventArgs e)
        {
            if (CtrlBackupJobList.mEdit)
            {
                if (mMainWin.btnNext.IsEnabled)
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 0;
                }

                if (lblIsConnected.Text == AppStrings.App_Disconnected)
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 3;
                }
            }
        }

        /// <summary>
        /// Unchecking always clears the full-system schedule flag. When editing a non-VHD job,
        /// IsDoneButton becomes 3 if BitLocker is not enabled and 0 if it is.
        /// </summary>
        private void chkCreateSchedule_Unchecked(object sender, RoutedEventArgs e)
        {
            MainWindow.mJobs.mCurrentJob.IsFullSystemSchedule = false;
            if (CtrlBackupJobList.mEdit && !IsVhdBackup)
            {
                if (!MainWindow.mBackupConfig.BitLockerEnabled)
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 3;
                }
                else
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 0;
                }
            }
        }

        private void chkRansome_Checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Clears the target's ransomware protection through the service ("/L 0") only if the
        /// device is currently protected. A missing VHD host in the lookup, or no selected device,
        /// raises an exception that is logged here.
        /// </summary>
        private void chkRansome_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                Devices targetDevice = MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup ? mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost] : mMainWin.mDevice;
                if (targetDevice.IsDeviceProtected)
                {
                    PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                    msg.id = PipeServer.MessageFlag.TargetStatus;
                    msg.message = "/L 0 /T " + targetDevice.AlternateId;
                    MainWindow.mServicePipe.SendMessage(msg);
                    MainWindow.mAppLog.LogText("chkRansome_Unchecked: Remove ransomware protection: " + targetDevice.AlternateId);
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("chkRansome_Unchecked: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Click fires only for user clicks, not when Initialize sets IsChecked, so the
        /// exclusion-list file is changed only by the user. The file itself is the saved setting:
        /// Initialize derives the checkbox from whether it exists.
        /// </summary>
        private void chkExcludeData_Click(object sender, RoutedEventArgs e)
        {
            if (chkExcludeData.IsChecked == true)
            {
                BackupConfig.Instance.CreateExclusionList(false);
            }
            else
            {
                File.Delete(Logging.GetSmallDriveExclusionsPath());
            }
        }

        /// <summary>
        /// Handles both Checked and Unchecked (UpdateSafeModeStatus attaches it to both). It sends
        /// "/N" when the box is now unchecked and "/Y" otherwise, only while editing, and disables
        /// the safe-mode controls until UpdateSafeModeStatus re-enables them.
        /// </summary>
        private void chkToggleSafeMode_Checked(object sender, RoutedEventArgs e)
        {
            if (CtrlBackupJobList.mEdit)
            {
                imgSafeMode.IsEnabled = false;
                stackSafeMode.IsEnabled = false;

                PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                msg.id = PipeServer.MessageFlag.ToggleSafeMode;
                msg.message = (chkSafeMode.IsChecked == false ? "/N " : "/Y ");
                msg.message += "/MENU " + SkinSettingsAccess.ProductName;
                msg.message += " /TARGET " + MainWindow.mJobs.mCurrentJob.TargetSignature;
                MainWindow.mServicePipe.SendMessage(msg);
                MainWindow.mAppLog.LogText("SendMessage=ToggleSafeMode");
            }
        }

        /// <summary>
        /// Opens the boot-target page so the user can pick a different target device.
        /// </summary>
        private void btnChangeTarget_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.DisplayUiPage(UiPage.BootTargetPage);
        }
    }
}
