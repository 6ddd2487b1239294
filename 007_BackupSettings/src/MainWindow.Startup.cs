using Alphaleonis.Win32.Filesystem;
using static BackupSettings.ScreenAdorner;
using Shared;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupSettings.DataAccess;
using BackupSettings.Model;
using File = Alphaleonis.Win32.Filesystem.File;
using BackupUtilities;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;

namespace BackupSettings
{
    // NOTE:
    // Delegate events only apply to the thread that created them
    // Use dispatcher property to force events from new threads

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Startup Arguments Public Access

        public static bool ArgsIsDriverReboot { get { return ((mAppArguments & AppArgumentType.DriverReboot) == AppArgumentType.DriverReboot); } }

        public static bool ArgsIsFullSysBackup
        {
            get { return ((mAppArguments & AppArgumentType.FullSysBackup) == AppArgumentType.FullSysBackup); }
            set { mAppArguments = value ? (mAppArguments | AppArgumentType.FullSysBackup) : (mAppArguments & ~AppArgumentType.FullSysBackup); }
        }

        public static bool ArgsIsRestoreProcess
        {
            get { return ((mAppArguments & AppArgumentType.PerformRestore) == AppArgumentType.PerformRestore); }
            set { mAppArguments = value ? (mAppArguments | AppArgumentType.PerformRestore) : (mAppArguments & ~AppArgumentType.PerformRestore); }
        }

        public static bool ArgsIsLoadJobEditor
        {
            get { return ((mAppArguments & AppArgumentType.LoadJobEditor) == AppArgumentType.LoadJobEditor); }
            set { mAppArguments = value ? (mAppArguments | AppArgumentType.LoadJobEditor) : (mAppArguments & ~AppArgumentType.LoadJobEditor); }
        }

        public bool IsTrialSoftware
        {
            get { return SoftwareTrial.IsTrial; }
            set { SetValue(IsTrialSoftwareProperty, value); }
        }
        public readonly DependencyProperty IsTrialSoftwareProperty = DependencyProperty.Register("IsTrialSoftware", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        public static bool ArgsIsVhdRestore
        {
            get { return ((mAppArguments & AppArgumentType.VhdRestore) == AppArgumentType.VhdRestore); }
            set { mAppArguments = value ? (mAppArguments | AppArgumentType.VhdRestore) : (mAppArguments & ~AppArgumentType.VhdRestore); }
        }

        #endregion Startup Arguments Public Access

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window cannot be dragged while the formatter page is showing.
            if (!TabItem5Formatter.IsSelected)
            {
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }
        }

        public string GetTitle()
        {
            if (!IsTrialSoftware)
                return SkinSettingsAccess.ProductName;

            return SkinSettingsAccess.ProductName + $": {AppStrings.Trial_Tooltip_Header.Replace("@", BackupUtilities.SoftwareTrial.TrialDaysRemaining.ToString())}";
        }

        private bool reenter = true;
        // Keep track of which drive we are working with
        public string mCurrentDevice = string.Empty;
        public string mCurrentSourceDevice = string.Empty;
        private bool mIsSourceInDeviceList = true;
        /// <summary>
        /// This takes the install flag at construction. OnClosing uses it to open the monitor
        /// window after the first completed backup.
        /// </summary>
        public bool mFirstTimeLaunch = ArgsIsInstallation;
        private bool closedFromX = true;

        /// <summary>
        ///  Constructor
        /// </summary>
        /// <param name="args">Any arguments passed in from the Service application</param>		
        public MainWindow(string args)
        {

    
            if (Logging.IsDetailedLogging)
            {
                mAppLog.LogVersion();
            }

            SkinSettingsAccess.ReadSettings();
            Title = GetTitle();

            this.Closing += new CancelEventHandler(OnClosing);

            //Prevent executing the file on Windows XP, since it wouldn't know how
            if (OSVersionInfo.IsWinXp32or64)
            {
                var popup = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Errors_InvalidOs, false);
                popup.ShowDialog();
                Application.Current.Shutdown(0);
            }

            try
            { 
              // Only run the trial check on normal execution
              if (IsTrialSoftware)
              {
                // If the trial has expired
                if(BackupUtilities.SoftwareTrial.IsTrialExpired)
                {
                    Process trialEmailPage = new Process();
                    trialEmailPage.StartInfo.FileName = Logging.GetAppPath(false) + @"\MessageWindow.exe";
                    trialEmailPage.StartInfo.Arguments = @"/TrialExpired";
                    trialEmailPage.Start();   
                    // The trial-expired window is started without waiting for it. Closing goes
                    // through CloseApp, so it takes effect only after the constructor returns.
                    mSkipClosingPrompt = true;
                    CloseApp();
                    return;
                }

                // Prevent the upsell window from launching in certain instances
                if (ArgsIsInstallation && !BackupUtilities.SiteLicenseConfig.Instance.SiteLicenseEnabled)
                {
                    Process trialConfigPage = new Process();
                    trialConfigPage.StartInfo.FileName = Logging.GetAppPath(false) + @"\MessageWindow.exe";
                    trialConfigPage.StartInfo.Arguments = @"/BackupUpsell";
                    trialConfigPage.Start();
                    // Setup is blocked until the upsell window closes, so it always appears before
                    // the main UI.
                    trialConfigPage.WaitForExit();
                }
                // First time launching the trial -- create an access code
                BackupUtilities.SoftwareTrial.TrialCode = BackupUtilities.SoftwareTrial.AccessTrialCode;
              }
              else if (ArgsIsInstallation && !mBackupConfig.IsInitialBackupCompleted && !SkinSettingsAccess.IsAosUi && !mBackupConfig.ConfigExecutiveSoftware && !BackupUtilities.SiteLicenseConfig.Instance.SiteLicenseEnabled
                  && !ArgsIsScheduledBackup && !mBackupConfig.ConfigWinPE) //prevent upsell window from launching when its a user initiated task (2-23-18) from scheduled backup
              {
                    Process trialConfigPage = new Process();
                    trialConfigPage.StartInfo.FileName = Logging.GetAppPath(false) + @"\MessageWindow.exe";
                    trialConfigPage.StartInfo.Arguments = @"/BackupUpsell";
                    trialConfigPage.Start();
                    trialConfigPage.WaitForExit();
                    BackupUtilities.SoftwareTrial.TrialCode = BackupUtilities.SoftwareTrial.AccessTrialCode;
                }
            }
            catch (Exception ex1)
            {
                mAppLog.LogError($"MainWindow: Access trial exception error={ex1.Message}");
            }

            // Close the UI if we are running a background instance of the software
            if (!(ArgsIsLicenseOk || ArgsIsJobGuid))
            {
                mSkipClosingPrompt = true;
                CloseApp();
                return;
            }

            if(ArgsIsScheduledBackup)
            {
                this.WindowState = WindowState.Minimized;
            }

            // A new installation, or a setup with no job and no completed backup, starts with no
            // jobs file.
            if ((mBackupConfig.IsInstallationJustStarted) ||
            	(!mBackupConfig.IsBackupJobCreated && !mBackupConfig.IsInitialBackupCompleted))
            {
                if (File.Exists(Logging.GetBackupJobsPath()))
                    File.Delete(Logging.GetBackupJobsPath());
            }           

            // Special case:  Run the installation procedure w/o a UI, and close
            if (mBackupConfig.IsInstallationJustStarted)
            {
            	Process p = new Process();
                p.StartInfo.FileName = Logging.GetAppPath(false) + @"\LicenseAgreement.exe";
                p.StartInfo.Arguments = MainWindow.mArgumentList;
                p.StartInfo.WorkingDirectory = Logging.GetAppPath(false);
                p.Start();
                                
                mSkipClosingPrompt = true;
                CloseApp();
                
                return;
            }

            if (ArgsIsJobGuid)
            {
                // The job id is read as the 36 characters that start 6 characters after "/GUID".
                // Those 6 cover the 5-character switch and one space. The argument must have the
                // form "/GUID xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx", or Substring or the Guid
                // constructor will throw.
                mJobs.mCurrentJobGuid = new Guid(mArgumentList.Substring(mArgumentList.IndexOf("/GUID") + 6, 36));
            }

            if (ArgsIsInstallation && !ArgsIsRestoreProcess)
            {
                // A fresh install that is not a restore clears the stored boot signature.
                mBackupConfig.OriginalBootSignature = string.Empty;               
            }

            if (ArgsIsCreateFlashDriveNow)
            {
                // This click handler runs before InitializeComponent, so it must not touch named
                // controls.
                btnTabItem1Usb_Click(null, null);
                mAppLog.LogText("MainWindow: User chose to access WinPE.");
            }
            // === Now that we have loaded the license, if applicable, we can show the UI
            InitializeComponent();

            #region BMR Edition UI Adjustments
            if (mBackupConfig.ConfigCloningSoftware && SkinSettingsAccess.IsAosUi)
            {
                // The third row is 17 high under WinPE and 7 otherwise.
                Row3.Height = new GridLength((mBackupConfig.ConfigWinPE ? 17 : 7));
                MainGrid.Background = new ImageBrush { ImageSource = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/Background.png")) };
                LogoGrid.Background = Brushes.Transparent;
                imgLogo.Source = null;
                bdrSquare.BorderBrush = Brushes.Transparent;
                btnNextbtn.Style = FindResource("NextButtonAosStyle") as Style;
                btnBackbtn.Style = FindResource("AOSBackButtonStyle") as Style;
                btnHelp.Style = FindResource("AOSRoundButtonStyle") as Style;
                btnAbout.Style = FindResource("AOSRoundButtonStyle") as Style;
                btnHelp.Width = 88;
                btnHelp.Height = 27;
                btnAbout.Width = 88;
                btnAbout.Height = 27;
                gridHelp.SetValue(Grid.ColumnProperty, 6);
                gridHelp.SetValue(Grid.ColumnSpanProperty, 2);
                btnNextbtn.Width = 140;
                btnBackbtn.Width = 140;
                gridAbout.SetValue(Grid.ColumnProperty, 8);	
                gridAbout.SetValue(Grid.ColumnSpanProperty, 3);
                gridAbout.Margin = new Thickness(-20, 2, 0, 0);
            }
            #endregion

            
            //  color the help bar
            FormatGrid(ref MainGrid, UiType.GridHelp);
            
            // WinPE always hides the activate area. Otherwise it shows for an unlicensed trial,
            // non-AOS cloning, Express and Professional builds.
            if(mBackupConfig.ConfigWinPE)
                gridActivate.Visibility = Visibility.Hidden;
            else
                gridActivate.Visibility = IsTrialSoftware && !BackupUtilities.SiteLicenseConfig.Instance.SiteLicenseEnabled || (mBackupConfig.ConfigCloningSoftware && !SkinSettingsAccess.IsAosUi)
                    || mBackupConfig.ConfigExpressSoftware || mBackupConfig.ConfigProfessionalSoftware
                    ? Visibility.Visible : Visibility.Hidden;
            gridActivate.DataContext = IsTrialSoftware;

            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
            mHelpMessage = gridHelp.FindName("tbHelpMessage") as TextBlock;
            mHelpMessageHeader = gridHelp.FindName("tbHelpMessageHeader") as TextBlock;

            DataContext = mMwbs;

            // === Configure Various Objects

            //  The adorning object that can display messages on top of UI controls
            mAdroner = new LoadingAdorner(MainDock);
            tbDemo.Visibility = Visibility.Hidden; //Demo test point			
           
            // Make sure we are connected to the Service
            int cnt = 20;
            while (!mServicePipe.Connected && cnt > 0)
            {
                // Each failed connect costs one of 20 tries at 500 ms, so the wait for the service
                // pipe is about 10 seconds before giving up. A connect that succeeds adds another
                // 500 ms pause, which gives the server side time to settle before messages flow.
                Thread.Sleep(500);
                mServicePipe.Connect();
                if (mServicePipe.Connected)
                    Thread.Sleep(500);
                else
                    cnt--;
            }

            if (!mServicePipe.Connected)
            {
                mAppLog.LogError("MainWindow: Service connection failed.");
                PopupDialog popup = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Errors_ServiceConnect, false);
                popup.ShowDialog();
            }
            else
            {
                cnt = 20;
                // This is the same 20-try, 500 ms retry as for the service pipe. It only runs once
                // the service pipe is up, so a service that is down gives one error popup, not
                // two.
                while (!mProgressPipe.Connected && cnt > 0)
                {
                    Thread.Sleep(500);
                    mProgressPipe.Connect();

                    if (mProgressPipe.Connected)
                        Thread.Sleep(500);
                    else
                        cnt--;
                }
                if (!mProgressPipe.Connected)
                {
                    mAppLog.LogError("MainWindow: Progress connection failed.");
                    PopupDialog popup = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Errors_ServiceConnect, false);
                    popup.ShowDialog();
                }
            }

            // If either pipe is missing the window cannot work, so the cached device list file is
            // removed and the app closes without the cancel prompt. File.Delete may throw here,
            // and that is swallowed on purpose.
            if (!(mProgressPipe.Connected && mServicePipe.Connected))
            {
                try
                {
                    File.Delete(Logging.GetDeviceListPath());
                }
                catch (Exception)
                {
                } // may not exist

                mSkipClosingPrompt = true;
                CloseApp();
                return;
            }

            mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);

            //Turn off autorun during the installation
            if (ArgsIsInstallation && !mBackupConfig.ConfigAutorun)
            {
                PipeServer.MessageStruct toggleMessage = new PipeServer.MessageStruct();
                toggleMessage.id = PipeServer.MessageFlag.ToggleAutorun;
                toggleMessage.message = "/False";
                mServicePipe.SendMessage(toggleMessage);
                mAppLog.LogText("MainWindow: SendMessage=ToggleAutorun");
            }

            mAppLog.LogText("MainWindow: Connection OK");
            
            // See if we're doing a driver-reboot, if so kick off the scheduled task to remove the dreboot flag
            if (ArgsIsDriverReboot)
            {
                PipeServer.MessageStruct dmessage = new PipeServer.MessageStruct();
                dmessage.id = PipeServer.MessageFlag.CreateSchedule;
                dmessage.message = "/DRIVERREBOOT /DEL";
                mServicePipe.SendMessage(dmessage);
                mAppLog.LogText("MainWindow: Remove driver reboot task");
            }

            // NEW:  If we are just creating a flash drive use, there will be no intro screens, 
            // and it will go directly to device selection and will only show the WinPE/USB option.
            mBootTargetPage = new CtrlBootTarget();
            mBootTargetPage.SetValue(Grid.RowProperty, 1);
            this.Tab3Grid.Children.Add(mBootTargetPage);

            // === Get the device collection
            // Retrieve the full device list and write data to win forms/wpf components
            int maxSleeps = 24;  // Maximum retries - should be enough time to wait for the service to PollSources
            // The wait is at most 24 passes of 250 ms, about 6 seconds, until the service has
            // filled in a source device. Under WinPE the loop makes one pass only, because a
            // source device may never appear there.
            do
            {
                Thread.Sleep(250);  // Give some time for PollSources() to refresh the device list. Will only sleep the first time when ServicePipe is connected to, background device manager is not instantiated yet
                devices = new DataAccess.DeviceRepository(mAppLog);
            } while (--maxSleeps > 0 && !mBackupConfig.ConfigWinPE && devices.mSourceDevicePtr == null);
            mAppLog.LogText("MainWindow: DeviceList OK");

            //2/20/18 if this is an install, and soley a secureboot version, internal source device will be secure remote share
            if (ArgsIsInstallation && !ArgsIsRestoreProcess && mBackupConfig.ConfigSecureBootSoftware)
            {
                if (devices.mSourceDevicePtr != null)
                {
                    // A secure-boot install records the detected source disk as the secure
                    // internal device. If no source disk was found, nothing is recorded.
                    mBackupConfig.SecureInternalId = devices.mSourceDevicePtr.DeviceId;
                    mBackupConfig.SecureInternalEnable = true;
                }
            }

            //if this is an install, and this is a winpe only product, check to see if a backup exists for restore, and prompt user if they would like to do it
            if(mBackupConfig.ConfigWinPE && mBackupConfig.ConfigCloningSoftware)
            {
                VhdRepository.Instance.LoadVhds();
                
                if(VhdRepository.Instance._vhds.Count > 0)
                {
                    PopupDialog popup = new PopupDialog(SkinSettingsAccess.ProductName, "Would you like to restore from a VHD backup?", true);
                    bool? result = popup.ShowDialog();
                    if (result == true)
                    {
                        MainWindow.ArgsIsVhdRestore = true;
                    }
                }
            }

            // Set up the device screen
            mBootTargetPage.listView1.DataContext = devices._devices;

            // Setup source drive (auto populate detected source drive)
            if (devices != null && devices.mSourceDevicePtr != null)
            {
                mBootTargetPage.lblPage2SourceInterface.Text = devices.mSourceDevicePtr.DeviceInterface;
                mBootTargetPage.lblPage2SourceModel.Text = devices.mSourceDevicePtr.DeviceModel;
                mBootTargetPage.lblPage2SourceCapacity.Text = devices.mSourceDevicePtr.DeviceCapacityStr;
                // DeviceUsedSpace is counted in 512-byte sectors. The ulong multiply turns it into
                // bytes before formatting, so 2,000,000 sectors becomes 1,024,000,000 bytes.
                mBootTargetPage.lblPage2SourceUsed.Text = (devices.mSourceDevicePtr.DeviceUsedSpace * 512ul).ToFileSize();
                mBootTargetPage.lblPage2SourceLetters.Text = devices.mSourceDevicePtr.DriveLetterDisplay;
            }

            if (devices.mSourceDevicePtr != null)
            {
                mBackupConfig.CheckBootDriveStatus(devices.mSourceDevicePtr.DeviceSignature);
            }

            // A scheduled backup closes without a prompt when the machine booted from the backup
            // drive.
            if (MainWindow.ArgsIsScheduledBackup)
            {
                if (mBackupConfig.IsBackupDriveBooted)
                {
                    mAppLog.LogText("MainWindow: Illegal BackupSettings access while in restore mode -> paramaters=" + mArgumentList);
                    mSkipClosingPrompt = true;
                    this.Close();
                    return;
                }
            }

            if (devices.mSourceDevicePtr == null)
            {
                mIsSourceInDeviceList = false;
            }

            // Setup the user jobs
            mJobs.LoadBackupJobs();
            devices.ConvertJobItemsFromStringsToLetters();
            mAppLog.LogText("MainWindow: Load Backup Jobs OK");

            // Identify the first tab item to be loaded -- vhd restore page
            if (MainWindow.ArgsIsVhdRestore)
            {
                DisplayUiPage(UiPage.VhdRestorePage);
                return;
            }

            // Identify the first tab item to be loaded -- job editor
            if (ArgsIsLoadJobEditor)
            {
                DisplayUiPage(UiPage.BackupJobListPage);
            }
            else if (ArgsIsJobGuid && mJobs.mCurrentJob != null && mJobs.mCurrentJob.IsVhdSystemBackup)
            {
                DisplayUiPage(UiPage.VhdManagerPage);
                return;
            }
            // Identify the first tab item to be loaded -- first run config page
            else if (!(ArgsIsRestoreProcess || ArgsIsJobGuid))
            {
                DisplayUiPage(UiPage.InstallPage);
            }
            // Identify the first tab item to be loaded -- target select page
            else if (ArgsIsRestoreProcess)
            {                
                // A restore with no job passed in falls back to the system job, if one exists.
                if (mJobs.mCurrentJob == null && mJobs.mSystemJobIndex != -1)
                { // no passed job, and restore process, and no system job in the list
                    mJobs.mCurrentJob = BackupSettings.DataAccess.BackupJobRepository.Instance.mJobs[mJobs.mSystemJobIndex];
                    mJobs.mCurrentJobGuid = mJobs.mCurrentJob.JobId;
                    mAppLog.LogText("MainWindow: Updating current job for full-system restore.");
                }
                else if (mJobs.mCurrentJob != null && mJobs.mCurrentJob.IsVhdSystemBackup)
                {
                    mJobs.CreateSystemJob(mJobs.mCurrentJob.VhdSignature); //If system restore from WinPE, pass in the VHD signature   
                }
                else if (mJobs.NoSystemJobsExist)
                {
                    mJobs.CreateSystemJob();
                }

                // Every restore clears the startup boot-menu item id.
                BackupUtilities.BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
            }
                        	
            if (ArgsIsJobGuid && mJobs.mCurrentJob == null)
            { // this block for passed job, check if current job was deleted, show install page
                DisplayUiPage(UiPage.InstallPage);
                btnBack.IsEnabled = false; // can not go back on the install screen
            }
            else if (ArgsIsJobGuid)
            {
                if (mJobs.mCurrentJob == null && mBackupConfig.ConfigSurvivalSoftware)
                {
                    DisplayUiPage(UiPage.IntroductionPage);
                    btnBack.IsEnabled = false; // can not go back on the install screen
                    return;
                }
                else if (mJobs.mCurrentJob == null || mJobs.mCurrentJob.IsSystemBackup)
                {
                    // This branch can be entered with mCurrentJob null, and the line below reads
                    // its members, so it relies on the earlier null check having already sent that
                    // case to the install page.
                    if (mJobs.mCurrentJob.SourceSignature != null && devices.mDeviceSigLookup.ContainsKey(mJobs.mCurrentJob.SourceSignature))
                    {
                        devices.mSourceDevicePtr = devices.mDeviceSigLookup[mJobs.mCurrentJob.SourceSignature];
                    }
                    // If system job, check whether we're doing a full backup now. If not, go on as usual. If so, behave as if an add-on source option was launched.
                    if( mJobs.mCurrentJob.IsVhdSystemBackup && mBackupConfig.ConfigWinPE)
                    {
                        // Under WinPE, the VHD system-backup path looks up the device stored under
                        // this fixed signature key. The indexer throws if that key is absent.
                        mDevice = devices.mDeviceSigLookup["0x12345678"];
                        DisplayUiPage(UiPage.VhdManagerPage);
                        return;
                    }
                    
                    if (ArgsIsFullSysBackup)
                    {
                        btnBack.IsEnabled = false;
                        DisplayUiPage(UiPage.BootTargetPage);
                        return;
                    }
                }

                if (!ArgsIsRestoreProcess)
                {
                    mAppLog.LogText(mJobs.mCurrentJob.IsSystemBackup ? "MainWindow: Launching Incremental System Backup" : "MainWindow: Launching Incremental Data Backup");
                    // A full backup is forced for a full data backup request, or when the job
                    // never completed its first backup.
                    LaunchIncrementalBackup(ArgsIsFullDataBackup || !mJobs.mCurrentJob.IsInitialBackupComplete);
                    return;
                }
            }
            else
            {
                if (!ArgsIsRestoreProcess)
                {
                    // Default launch device list fetcher.
                    PipeServer.MessageStruct resumemessage = new PipeServer.MessageStruct();
                    resumemessage.id = PipeServer.MessageFlag.StartDeviceWatching;
                    mServicePipe.SendMessage(resumemessage);
                    mAppLog.LogText("MainWindow: SendMessage=StartDeviceWatching");
                }
            }

            // WinPE and restore launches open on the boot target page with Back turned off.
            if (mBackupConfig.ConfigWinPE || ArgsIsRestoreProcess)
            {
                DisplayUiPage(UiPage.BootTargetPage);
                btnBack.IsEnabled = false; // can not go back on the install screen
            }

            // Identify the first tab item to be loaded -- USB backup
            if (ArgsIsCreateFlashDriveNow)
            {
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;

                mBootTargetPage.ConfigureDeviceScreen(DeviceListDisplay.ShowFlashDevice);
                GetHelpMessage(HelpStatePages.FlashDrivePage);

                TabItem3Destination.IsSelected = true;
                CloseAutoPlay.StartClosePopupThread();
                mAppLog.LogText("MainWindow: User chose to create a WinPE flash drive.");
            }
        }

        // Centers the main window on the desktop.
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            NativeMethods.Rect desktopRect = new NativeMethods.Rect();
            NativeMethods.GetWindowRect(NativeMethods.GetDesktopWindow(), ref desktopRect);

            // The desktop bounds are in device pixels, so they are converted to DIPs before
            // centering. At 144 DPI, a 2880-pixel width becomes 1920.
            var topLeft = GetDpiSafeLocation(new Point(desktopRect.Left, desktopRect.Top));
            var bottomRight = GetDpiSafeLocation(new Point(desktopRect.Right, desktopRect.Bottom));

            this.Top = topLeft.Y + (bottomRight.Y - topLeft.Y) / 2 - this.Height / 2;
            this.Left = topLeft.X + (bottomRight.X - topLeft.X) / 2 - this.Width / 2;

            mAppLog.LogText("Window_ContentRendered: Top=" + Top + ", Left=" + Left);
        }

        // Returns a new point calculated by dividing location by the DPI setting of the main window's UI.
        // not the default of 96 ... example: this.DpiSafePoint(PointToScreen(new Point(0, 0)));
        public Point GetDpiSafeLocation(Point location)
        {
            PresentationSource ps2 = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (ps2 != null)
            {
                mAppLog.LogText("GetDpiSafeLocation: TransformToDevice.M11=" + ps2.CompositionTarget.TransformToDevice.M11.ToString("N2") + ", TransformToDevice.M22=" +
                    ps2.CompositionTarget.TransformToDevice.M22.ToString("N2"));
                double dpiX, dpiY;
                // M11 and M22 are the scale from DIPs to device pixels. A scale of 1.5 means 144
                // DPI, so a location is divided by 1.5. If there is no presentation source yet,
                // the location comes back unchanged.
                dpiX = ps2.CompositionTarget.TransformToDevice.M11 * 96.0;
                dpiY = ps2.CompositionTarget.TransformToDevice.M22 * 96.0;
                return new Point(location.X / dpiX * 96.0, location.Y / dpiY * 96.0);
            }

            return location;
        }

        /// <summary>
        ///  Support clean closing of MainWindow for Internal VHD Booting
        /// </summary>
        private bool PromptForCancel()
        {

            try
            {

                // Added 5-29-15 - Don't close this window and shut down if we are in a scheduled backup!
                if (ArgsIsScheduledBackup)
                {
                    return true;
                }

                // If we're just restoring using WinPE shortcut, then don't do this
                if (!mRebootStatus && !mShutdownStatus && !ArgsIsCreateFlashDriveNow && !mSkipClosingPrompt && !MainWindow.ArgsIsLoadVhdManager && !TabItemJobList.IsSelected && !TabItem7Results.IsSelected)
                {
                    // A backup that is running is paused while the dialog is open, and it is
                    // resumed below if the user keeps the window.
                    if (TabItem6Backup.IsSelected)
                    {
                        // => Pause the backup

                        PipeServer.MessageStruct pausemessage = new PipeServer.MessageStruct();
                        pausemessage.id = PipeServer.MessageFlag.PauseBackup;
                        mServicePipe.SendMessage(pausemessage);
                        mAppLog.LogText("OnClosing: SendMessage=PauseBackup");
                    }

                    // Produce the confirmation window
                    string msgtext = string.Empty;
                    bool exitEarly = mConfirmPage != null && mConfirmPage.mExitEarly;
                    if (exitEarly) // initial success screen -> exsiting backup, old pages
                    {
                        msgtext = "You have successfully created your first backup job!\r\n\r\nYour first full-system backup will launch at the scheduled time.";
                    }
                    else if (MainWindow.ArgsIsRestoreProcess)
                    {
                        msgtext = AppStrings.App_Msg_NoRestoredDrive + "\r\n\r\n" + AppStrings.App_Msg_CancelBackup;
                    }
                    else if (!mBackupConfig.IsInitialBackupCompleted && !TabItemJobList.IsSelected && !mBackupConfig.ConfigCloningSoftware) // no exsiting backup, no old pages( probability of existing backup is low)
                    {
                        msgtext = AppStrings.App_Msg_NoBootableDrive.Replace("@", SkinSettingsAccess.ProductName) + "\r\n\r\n" + AppStrings.App_Msg_CancelBackup;
                    }
                    else
                    {
                        msgtext = AppStrings.App_Msg_CancelBackup;
                    }

                    // Make the user verify whether to stop making the backup or click the [X] button
                    PopupDialog popup = new PopupDialog(SkinSettingsAccess.ProductName, msgtext,
                        (exitEarly ? false : true)); // Remove the cancel button (second) if exiting early request for popup
                    bool? result = popup.ShowDialog();

                    // If the user declined closing the software, resume and keep the window open.
                    if (result == false)
                    {
                        if (TabItem6Backup.IsSelected)
                        {
                            // => Resume the backup

                            PipeServer.MessageStruct resumemessage = new PipeServer.MessageStruct();
                            resumemessage.id = PipeServer.MessageFlag.ResumeBackup;
                            mServicePipe.SendMessage(resumemessage);
                            mAppLog.LogText("OnClosing: SendMessage=ResumeBackup");
                        }

                        return false;
                    }
                }

                // This cancel is sent for every close that goes ahead from the backup or formatter
                // page, prompted or not. OnClosing then sends it again from the same pages.
                if (TabItem6Backup.IsSelected || TabItem5Formatter.IsSelected)
                {
                    PipeServer.MessageStruct cancelmessage = new PipeServer.MessageStruct();
                    cancelmessage.id = PipeServer.MessageFlag.CancelBackup;
                    mServicePipe.SendMessage(cancelmessage);
                    mAppLog.LogText("OnClosing: SendMessage=CancelBackup");
                }
            }
            catch (Exception e)
            {
                mAppLog.LogError($"PromptForCancel: Exception error={e.Message}");
            }

            return true;
        }

        public void CloseApp()
        {
            // Send priority queues the close ahead of other pending dispatcher work. Because the
            // close runs through the dispatcher, it can be requested from the constructor before
            // the window is shown. closedFromX is cleared first, so OnClosing knows the close came
            // from code and not from the title-bar X.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(delegate
            {
                closedFromX = false;
                Close();
            }));
        }

        /// <summary>
        ///  Handles cleanup before unloading Main Window
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // A close that was just cancelled sets NoDoubleClose. A second Closing event raised
            // before the dispatcher goes idle then returns without prompting again.
            if (NoDoubleClose)
            {
                return;
            }

            // A close by the X button never counts as a requested shutdown, so it cannot trigger
            // the system shutdown branch below.
            if(closedFromX)
                mShutdownStatus = false;

            // Test if the user wants to close the software
            if (!PromptForCancel())
            {
                NoDoubleClose = true;
                closedFromX = false;
                e.Cancel = true;
                // The flag is cleared at ApplicationIdle, after the queued Closing events have
                // been handled, so later close attempts prompt the user again.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate
                {
                    NoDoubleClose = false;
                }));
                return;
            }

            try
            {
                // Newly created schedule item -- message the Service to 1) immediately overwrite template with configured schedule 2) stop services and manager
                PipeServer.MessageStruct scheduleMessage = new PipeServer.MessageStruct();

                // No job was created and no first backup finished, so the jobs file is removed,
                // and the service is told to write the schedule for the current job GUID, with
                // "/R".
                if (!mBackupConfig.IsBackupJobCreated && !mBackupConfig.IsInitialBackupCompleted && !mBackupConfig.ConfigCloningSoftware)
                {
                    if (File.Exists(Logging.GetBackupJobsPath()))
                        File.Delete(Logging.GetBackupJobsPath());

                    scheduleMessage.id = PipeServer.MessageFlag.CreateSchedule;
                    scheduleMessage.message = "/GUID " + mJobs.mCurrentJobGuid + " /R";
                    mServicePipe.SendMessage(scheduleMessage);
                    mAppLog.LogText("OnClosing: SendMessage=CreateSchedule");
                }

                // Cloning builds stop all services on a normal exit. They skip the usual job
                // flush, device-watch resume and backup cancel in the else branch. This step is
                // skipped while debugging.
                if (mBackupConfig.ConfigCloningSoftware && !mShutdownStatus && !mRebootStatus && !Logging.IsDebuggingActive)
                {
                    scheduleMessage.id = PipeServer.MessageFlag.StopAllServices;
                    mServicePipe.SendMessage(scheduleMessage);
                    mAppLog.LogText("OnClosing: SendMessage=StopAllServices");
                }
                else
                {

                    if (mBackupJobListPage != null)
                    {
                        mBackupJobListPage.FlushJobNameChanges();
                    }

                    if(!mShutdownStatus && !mRebootStatus)
                    {
                        // Return to normal device fetch
                        PipeServer.MessageStruct resumemessage = new PipeServer.MessageStruct();
                        resumemessage.id = PipeServer.MessageFlag.StartDeviceWatching;
                        mServicePipe.SendMessage(resumemessage);
                        mAppLog.LogText("OnClosing: SendMessage=StartDeviceWatching");
                    }

                    if ((TabItem6Backup?.IsSelected ?? false) || (TabItem5Formatter?.IsSelected ?? false))
                    {
                        PipeServer.MessageStruct cancelmessage = new PipeServer.MessageStruct();
                        cancelmessage.id = PipeServer.MessageFlag.CancelBackup;
                        mServicePipe.SendMessage(cancelmessage);
                        mAppLog.LogText("OnClosing: SendMessage=CancelBackup");
                    }
                }

                CloseAutoPlay.StopClosePopupThread();
            }
            catch (Exception ex1)
            {
                mAppLog.LogError($"OnClosing: Exception error={ex1.Message}");
            }
            finally
            {
                // This cleanup and the next step always run, even after an exception above. The
                // process is killed at the end, so nothing after OnClosing runs.
                BackupSettings.DataAccess.BackupJobRepository.Inst.RemoveUnusedJobs();
                // Reboot wins over shutdown. The reboot is immediate with "/r /t 0", while
                // shutdown waits 10 seconds with "/s /t 10".
                if (mRebootStatus)
                {
                    PipeServer.MessageStruct rebootmessage = new PipeServer.MessageStruct();
                    rebootmessage.id = PipeServer.MessageFlag.ShutDownSystem;
                    rebootmessage.message = "/r /t 0";
                    mServicePipe.SendMessage(rebootmessage);
                    mAppLog.LogText("OnClosing: SendMessage=ShutDownSystem");
                }
                else if (mShutdownStatus)
                {
                    // Added 19-10-09: Otherwise, this checks back in to the service after service stops, and we get an error in logs
                    mProgressPipe.Dispose();

                    PipeServer.MessageStruct shutdownmessage = new PipeServer.MessageStruct();
                    shutdownmessage.id = PipeServer.MessageFlag.ShutDownSystem;
                    shutdownmessage.message = "/s /t 10";
                    mServicePipe.SendMessage(shutdownmessage);
                    mAppLog.LogText("OnClosing: SendMessage=ShutDownSystem");
                }
                else
                {
                    if (mFirstTimeLaunch && mBackupConfig.IsInitialBackupCompleted && !MainWindow.ArgsIsRestoreProcess && !ArgsIsCreateFlashDriveNow && !ArgsIsScheduledBackup &&
                        !mBackupConfig.ConfigWinPE && !mBackupConfig.ConfigCloningSoftware && !Logging.IsDebuggingActive)
                    {
                        Process p = new Process();
                        p.StartInfo.FileName = @"MessageWindow.exe";
                        p.StartInfo.WorkingDirectory = Logging.GetAppPath(false);
                        p.Start();

                        mBackupConfig.HasMonitorWindowBeenShown = true;
                    }

                    // Ransomware, pass the current job Guid
                    if (ArgsIsJobGuid && mJobs.mCurrentJob != null && mJobs.mCurrentJob.IsRansomwareProtection)
                    {
                        PipeServer.MessageStruct lockVhdMessage = new PipeServer.MessageStruct();
                        lockVhdMessage.id = PipeServer.MessageFlag.UpdateVhdStatus;
                        lockVhdMessage.message = "/GUID " + mJobs.mCurrentJob.JobId + " /LOCK";
                        mServicePipe.SendMessage(lockVhdMessage);
                        mAppLog.LogText("OnClosing: SendMessage=UpdateVhdStatus");
                    }

                    mProgressPipe.Dispose();
                    mServicePipe.Dispose();

                    // This base OnClosed call and the pipe disposals happen only on the normal
                    // path. The reboot and shutdown paths leave the service pipe open so the
                    // message can be delivered before the kill.
                    if (e != null)
                    {
                        base.OnClosed(e);
                    }
                }

                // The process is ended outright instead of letting WPF finish closing. Any work
                // still queued on the dispatcher is dropped.
                Process.GetCurrentProcess().Kill();         
            }
        }

        public void ChangeAOSTabConfiguration(int low, int high, bool noArrow)
        {
            // If you need to do something on the main page tabs.
        }
    }
}
