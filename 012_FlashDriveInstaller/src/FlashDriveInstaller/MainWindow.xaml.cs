/*
 * Runs the main window of a wizard that first shows an install tab and then a tab for choosing a
 * target flash device, with help text that follows the current page. The constructor sets things
 * up in a fixed order: it reads the skin settings, builds the UI, connects the service pipe and
 * then the progress pipe, and closes the window if either pipe fails. If both connect, it creates
 * the boot-target page, polls the device repository, subscribes to service messages, shows the
 * install page and finally asks the service to start device watching. Parsed command-line flags,
 * the help text blocks and both pipes are static, so other pages share them. DeviceChange messages
 * rebuild the device list on the dispatcher, and closing kills setup processes and disposes the
 * pipes.
 */
using BackupSettings;
using BackupSettings.Model;
using BackupUtilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Interop;
using Shared;

namespace FlashDriveInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Selects which help text and header GetHelpMessage writes into the shared help text
        /// blocks.
        /// </summary>
        public enum HelpStatePages
        {
            StartPage,
            ProgressPage,
            DevicePage,
            FormattingPage,
            CompletePage
        }

        public static bool mIsAosVersion = false;
        public static int mFullBackup = 0;
        /// <summary>
        /// Bit flags built by LoadAppArguments and the Args* properties; each property tests or
        /// changes one bit, so any number of flags can be set at once.
        /// </summary>
        public static AppArgumentType mAppArguments = AppArgumentType.None;
        /// <summary>
        /// Every command-line argument, including the executable path that
        /// Environment.GetCommandLineArgs returns first, each followed by a space; LoadAppArguments
        /// appends to it without resetting it.
        /// </summary>
        public static string mArgumentList = string.Empty;
        /// <summary>
        /// Set only by LoadAppArguments, when /LicenseOK is present without /GUID or
        /// /LoadJobEditor.
        /// </summary>
        public static bool ArgsIsInstallation = false;

        public static BackupConfig mBackupConfig = BackupConfig.Instance;
        public static Logging mAppLog = new Logging(Logging.LogFile.Formatter);

        /// <summary>
        /// Found by name in the constructor and kept static so the static GetHelpMessage can reach
        /// them; both are null until the window has been constructed.
        /// </summary>
        public static TextBlock mHelpMessage = null;
        public static TextBlock mHelpMessageHeader = null;
        /// <summary>
        /// Carries commands such as StartDeviceWatching to the service and raises MessageFromServer
        /// with DeviceChange and FlashDriveActivated messages handled by MessageReceived.
        /// </summary>
        public static PipeClient mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.Formatter);

        /// <summary>
        /// Connected in the constructor only after the service pipe is up; in this class it is
        /// checked for connection and disposed on close.
        /// </summary>
        static PipeClient mProgressPipe = new PipeClient(PipeAccess.Progress, Logging.LogFile.Formatter);

        public byte[] mPageManagerMessage;

        static MainWindowBindingSettings mMwbs = MainWindowBindingSettings.Instance;

        public bool mGptTransfer = false;

        public CtrlBootTarget mBootTargetPage;

        public CtrlInstall mInstallPage;

        /// <summary>
        /// Created by the constructor's polling loop; MessageReceived reloads its _devices list and
        /// reads its mDeviceSigLookup to spot new devices.
        /// </summary>
        public BackupSettings.DataAccess.DeviceRepository devices;

        public BackupSettings.Model.Devices mDevice;

        /// <summary>
        /// Both help files sit in the folder from Logging.GetAppPath(true); the PDF is used unless
        /// the AOS UI is active, in which case the CHM is used.
        /// </summary>
        public static string GetHelpPath()
        {
            if (!SkinSettingsAccess.IsAosUi)
                return Logging.GetAppPath(true) + @"\Help.pdf";

            return Logging.GetAppPath(true) + @"\Help.chm";
        }

#region This Code generates the Help Messages that are loaded heers

        // Compose the Messages that are shown
        public static void GetHelpMessage(HelpStatePages help)
        {
            // Any exception, including the one raised when the text blocks are still null before
            // construction, is swallowed and leaves the current help text unchanged.
            try
            {
                switch (help)
                {
                    case HelpStatePages.StartPage:

                        mHelpMessage.Text = FlashDriveInstaller.Resources.FlashStrings.Help_StartPage;
                        mHelpMessageHeader.Text = SkinSettingsAccess.ProductName;
                        break;

                    case HelpStatePages.ProgressPage:

                        // Each "@" in the resource text is replaced with the product application
                        // name, so a resource such as "@ is copying" names the product.
                        mHelpMessage.Text = FlashDriveInstaller.Resources.FlashStrings.Help_ProgressPage.Replace("@", SkinSettingsAccess.ProductAppName);
                        mHelpMessageHeader.Text = FlashDriveInstaller.Resources.FlashStrings.Help_ProgressPageHdr;
                        break;

                    case HelpStatePages.DevicePage:

                        mHelpMessage.Text = FlashDriveInstaller.Resources.FlashStrings.Help_DevicePage;
                        mHelpMessageHeader.Text = FlashDriveInstaller.Resources.FlashStrings.Help_DevicePageHdr;
                        break;

                    case HelpStatePages.FormattingPage:

                        mHelpMessage.Text = FlashDriveInstaller.Resources.FlashStrings.Help_FormattingPage;
                        mHelpMessageHeader.Text = FlashDriveInstaller.Resources.FlashStrings.Help_FormattingPageHdr;
                        break;

                    case HelpStatePages.CompletePage:

                        mHelpMessage.Text = FlashDriveInstaller.Resources.FlashStrings.Help_CompletePage.Replace("@", SkinSettingsAccess.ProductAppName);
                        mHelpMessageHeader.Text = FlashDriveInstaller.Resources.FlashStrings.Help_CompletePageHdr;
                        break;
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Any UiPage value other than these two leaves the window unchanged.
        /// </summary>
        public void DisplayUiPage(UiPage page)
        {
            switch (page)
            {
                case UiPage.InstallPage:
                    DisplayInstallPage();
                    break;

                case UiPage.FlashDrivePage:
                    DisplayBootTargetPage();
                    break;
            }
        }

        /// <summary>
        /// The install page is created on the first visit only and reused when the user comes back
        /// from the target tab.
        /// </summary>
        void DisplayInstallPage()
        {
            try
            {
                // The tab is selected before the page is created, so if creation throws, the tab
                // still shows and the error is only logged.
                TabItem1Install.IsSelected = true;     // Set tab selection to this page

                if (mInstallPage == null)
                {
                    // Create and initialize install page
                    mInstallPage = new CtrlInstall();
                    Tab1Grid.Children.Add(mInstallPage);    // Set page into tab control

                    mAppLog.LogText("DisplayInstallPage: mInstallPage initialized");
                }

                // When leaving the target page after it was set up to create a WinPE flash drive,
                // its free-space timer is disposed so it stops firing while the install tab is
                // shown.
                if (mBootTargetPage != null)
                {
                    if (mBootTargetPage.CreateWinPeFlashDrive)
                        mBootTargetPage.mFlashFreeSpaceTimer.Dispose();
                }
            }
            catch (Exception e) { mAppLog.LogError("DisplayInstallPage: Exception error=" + e.Message); }
        }

        // Display source and target devices
        void DisplayBootTargetPage()
        {
            try
            {
                // Started here when the device tab opens; OnClosing stops it with
                // StopClosePopupThread.
                CloseAutoPlay.StartClosePopupThread();

                // Load the devices
                mBootTargetPage.ConfigureDeviceScreen(DeviceListDisplay.ShowFlashDevice);

                // The device screen is configured before the tab is shown, so the list is already
                // loaded when it appears.
                TabItem3Destination.IsSelected = true;  // Set tab selection to this page
                GetHelpMessage(HelpStatePages.DevicePage);
            }
            catch (Exception e) { mAppLog.LogError("DisplayBootTargetPage: Exception error=" + e.Message); }
        }

        // The mArgumentList must be loaded before Service address can be built
        public static void LoadAppArguments()
        {
            // Joins the arguments into one string so each switch below can be found with a plain
            // substring search.
            foreach (String s in Environment.GetCommandLineArgs())
            {
                mArgumentList += s + " ";
            }

            // Matching is a case-sensitive substring test, so "/GUID=x" sets JobGuid but
            // "/licenseok" sets nothing; "/FULL" does not match "/FullSysWithEdit" or
            // "/fullmonthly" because the case differs.
            if (mArgumentList.IndexOf("/LicenseOK") != -1)
                mAppArguments |= AppArgumentType.LicenseOk;

            if (mArgumentList.IndexOf("/GUID") != -1)
                mAppArguments |= AppArgumentType.JobGuid;

            if (mArgumentList.IndexOf("/FULL") != -1)
                mAppArguments |= AppArgumentType.FullDataBackup;

            if (mArgumentList.IndexOf("/fullmonthly") != -1)
                mAppArguments |= AppArgumentType.MonthlyFullSys;

            if (mArgumentList.IndexOf("/LoadVhdManager") != -1)
                mAppArguments |= AppArgumentType.LoadVhdPage;

            if (mArgumentList.IndexOf("/LoadJobEditor") != -1)
                mAppArguments |= AppArgumentType.LoadJobEditor;

            if (mArgumentList.IndexOf("/ShutdownOption") != -1)
                mAppArguments |= AppArgumentType.SetShutdownOpt;

            if (mArgumentList.IndexOf("/WINPE") != -1)
                mAppArguments |= AppArgumentType.WinPeAccess;         // Create FlashDrive now

            if (mArgumentList.IndexOf("/Restore") != -1)
                mAppArguments |= AppArgumentType.PerformRestore;

            if (mArgumentList.IndexOf("/FullSysWithEdit") != -1)
                mAppArguments |= AppArgumentType.FullSysBackupWithEdit;

            if (mArgumentList.IndexOf("/TASKSCHEDULER") != -1)
                mAppArguments |= AppArgumentType.ScheduledBackup;

            // For example, "/LicenseOK" alone gives installation mode, while "/LicenseOK /GUID x"
            // does not.
            if (ArgsIsLicenseOk && !ArgsIsJobGuid && !ArgsIsLoadJobEditor)
                ArgsIsInstallation = true;
        }

        /// <summary>
        /// Each getter masks out one bit and compares it with that flag, so other set bits do not
        /// affect the result.
        /// </summary>
        public static bool ArgsIsLicenseOk
        {
            get { return (mAppArguments & AppArgumentType.LicenseOk) == AppArgumentType.LicenseOk; }
        }

        public static bool ArgsIsJobGuid
        {
            get { return (mAppArguments & AppArgumentType.JobGuid) == AppArgumentType.JobGuid; }
        }

        public static bool ArgsIsFullDataBackup
        {
            get { return (mAppArguments & AppArgumentType.FullDataBackup) == AppArgumentType.FullDataBackup; }
        }

        public static bool ArgsIsMonthlyFullSys
        {
            get { return (mAppArguments & AppArgumentType.MonthlyFullSys) == AppArgumentType.MonthlyFullSys; }
        }

        public static bool ArgsIsLoadVhdManager
        {
            get { return (mAppArguments & AppArgumentType.LoadVhdPage) == AppArgumentType.LoadVhdPage; }
        }

        public static bool ArgsIsShutdownOptionSet
        {
            get { return (mAppArguments & AppArgumentType.SetShutdownOpt) == AppArgumentType.SetShutdownOpt; }
        }

        public static bool ArgsIsCreateFlashDriveNow
        {
            get { return (mAppArguments & AppArgumentType.WinPeAccess) == AppArgumentType.WinPeAccess; }
        }

        public static bool ArgsIsScheduledBackup
        {
            get { return (mAppArguments & AppArgumentType.ScheduledBackup) == AppArgumentType.ScheduledBackup; }
        }

        /// <summary>
        /// LoadAppArguments never sets this flag; only this setter does. The setter clears or sets
        /// the single bit and keeps every other flag as it was.
        /// </summary>
        public static bool ArgsDelayedScheduledBackup
        {
            get { return (mAppArguments & AppArgumentType.DelayedScheduledBackup) == AppArgumentType.DelayedScheduledBackup; }
            set
            {
                if (!value)
                    mAppArguments &= ~AppArgumentType.DelayedScheduledBackup;
                else
                    mAppArguments |= AppArgumentType.DelayedScheduledBackup;
            }
        }

        public static bool ArgsIsFullSyBackupWithEdit
        {
            get { return (mAppArguments & AppArgumentType.FullSysBackupWithEdit) == AppArgumentType.FullSysBackupWithEdit; }
            set
            {
                if (!value)
                    mAppArguments &= ~AppArgumentType.FullSysBackupWithEdit;
                else
                    mAppArguments |= AppArgumentType.FullSysBackupWithEdit;
            }
        }

        public static bool ArgsIsRestoreProcess
        {
            get { return (mAppArguments & AppArgumentType.PerformRestore) == AppArgumentType.PerformRestore; }
            set
            {
                if (!value)
                    mAppArguments &= ~AppArgumentType.PerformRestore;
                else
                    mAppArguments |= AppArgumentType.PerformRestore;
            }
        }

        public static bool ArgsIsLoadJobEditor
        {
            get { return (mAppArguments & AppArgumentType.LoadJobEditor) == AppArgumentType.LoadJobEditor; }
            set
            {
                if (!value)
                    mAppArguments &= ~AppArgumentType.LoadJobEditor;
                else
                    mAppArguments |= AppArgumentType.LoadJobEditor;
            }
        }
#endregion

        /// <summary>
        /// Lets the user drag the window by holding the left mouse button anywhere that forwards
        /// this event.
        /// </summary>
        void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        public string mCurrentDevice = string.Empty;

        /// <summary>
        /// Cleared when a pipe fails to connect, so PromptForCancel closes the window without
        /// asking.
        /// </summary>
        bool mExitPrompt = true;

        /// <summary>
        /// The order matters: settings are read before Title and the UI are built, pipes must
        /// connect before pages are created, and watching starts only after the message handler is
        /// attached.
        /// </summary>
        public MainWindow(String args)
        {
            mAppLog.LogVersion();
            // The skin settings are read before Title and the style checks below, because both use
            // SkinSettingsAccess values.
            SkinSettingsAccess.ReadSettings();

            Title = SkinSettingsAccess.ProductName;

            InitializeComponent();

            // The AOS background and button styles apply only when the cloning-software
            // configuration and the AOS UI are both on.
            if (mBackupConfig.ConfigCloningSoftware && SkinSettingsAccess.IsAosUi)
            {
                ImageBrush MainGridImageBrush = new ImageBrush();

                MainGridImageBrush.ImageSource = new BitmapImage(new Uri(@"pack://application:,,,/AppImages;component/Images/Background.png"));
                MainGrid.Background = MainGridImageBrush;            // Load AOS background image
                LogoGrid.Background = Brushes.Transparent;           // Clear logo area background
                imgLogo.Source = null;                               // Hide Logo at top right.
                bdrSquare.BorderBrush = Brushes.Transparent;         // Hide tabcontrol rectangle

                // Set new buttons for AOS version GUI
                glassNext.Style = FindResource("AOSNextButtonStyle") as Style;
                glassBack.Style = FindResource("AOSBackButtonStyle") as Style;
                btnHelp.Style = FindResource("AOSRoundButtonStyle") as Style;
                btnAbout.Style = FindResource("AOSRoundButtonStyle") as Style;
                btnHelp.Width = 88;
                btnHelp.Height = 27;
                btnAbout.Width = 88;
                btnAbout.Height = 27;
            }

            TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;

            // cast the help message items
            mHelpMessage = gridHelp.FindName("tbHelpMessage") as TextBlock;
            mHelpMessageHeader = gridHelp.FindName("tbHelpMessageHeader") as TextBlock;

            // Bind the view to the binding settings
            this.DataContext = mMwbs;

            #region This Section of code creates and open two pipes for communications
            // Each failed attempt waits 500 ms and uses up one try; a success waits another 500 ms
            // and leaves the loop. For example, 20 failures add up to about 10 seconds of waiting
            // plus connect time.
            int waitCnt = 20;
            while (!mServicePipe.Connected && waitCnt > 0)
            {
                Thread.Sleep(500);
                mServicePipe.Connect();

                if (mServicePipe.Connected)
                    Thread.Sleep(500);
                else
                    waitCnt--;
            }

            // On a service failure the progress pipe is never tried, and the error dialog blocks
            // until it is dismissed.
            if (!mServicePipe.Connected)
            {
                // Main app ServicePipe must be connected to the to background BackupServicePipe.
                mAppLog.LogError("MainWindow: Service connection failed.");
                new FlashDriveInstaller.Dialogs.PopupDialog(SkinSettingsAccess.ProductName, FlashDriveInstaller.Resources.FlashStrings.Errors_ServiceConnect, false).ShowDialog();
            }
            else
            {
                waitCnt = 20;
                while (!mProgressPipe.Connected && waitCnt > 0)
                {
                    Thread.Sleep(500);
                    mProgressPipe.Connect();

                    if (mProgressPipe.Connected)
                        Thread.Sleep(500);
                    else
                        waitCnt--;
                }

                if (!mProgressPipe.Connected)
                {
                    // Main app ProgressPipe must be connected to the background service.
                    mAppLog.LogError("MainWindow: Progress connection failed.");
                    new FlashDriveInstaller.Dialogs.PopupDialog(SkinSettingsAccess.ProductName, FlashDriveInstaller.Resources.FlashStrings.Errors_ServiceConnect, false).ShowDialog();
                }
            }

            #endregion

            // With either pipe down, the device list file is deleted, with errors ignored, and the
            // window is queued to close without a prompt; returning here means no pages or device
            // list are created.
            if (!mProgressPipe.Connected || !mServicePipe.Connected)
            {
                try
                {
                    File.Delete(Logging.GetDeviceListPath());
                }
                catch (Exception) { }

                mExitPrompt = false;
                // CloseApp only queues Close on the dispatcher, so the window actually closes
                // after the constructor has returned.
                CloseApp();
                return;
            }

            #region Create UserControl for each page of the installer
            // Attach user control to page
            mBootTargetPage = new CtrlBootTarget();
            Grid.SetRow(mBootTargetPage, 1);
            Tab3Grid.Children.Add(mBootTargetPage);          // Set page into tab control

            // Up to 24 tries 250 ms apart (about 6 seconds) for the service to write the device
            // file. The loop ends early once a source device is found; with ConfigWinPE on, the
            // condition is false, so only one try is made.
            int loadDevicesAttempts = 24;
            do
            {
                Thread.Sleep(250);    // Wait for service to create local device file on disk
                devices = new BackupSettings.DataAccess.DeviceRepository(mAppLog);
                loadDevicesAttempts--;
            } while (loadDevicesAttempts > 0 && (!mBackupConfig.ConfigWinPE && devices.mSourceDevicePtr == null));

            // Binds the target list to the repository's collection; MessageReceived later replaces
            // and rebinds it.
            mBootTargetPage.listView1.DataContext = devices._devices;
            #endregion

            // Monitors Pipe connection for device changes
            mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);

            // Set initial page to explain the process and display help button, next is enabled
            DisplayUiPage(UiPage.InstallPage);

            // Start device watching
            PipeServer.MessageStruct messageToExchange = new PipeServer.MessageStruct();
            // Sent last so that any DeviceChange it triggers finds the handler attached and
            // mBootTargetPage and devices already set.
            messageToExchange.id = PipeServer.MessageFlag.StartDeviceWatching;
            mServicePipe.SendMessage(messageToExchange);
            mAppLog.LogText("MainWindow: SendMessage=StartDeviceWatching");
        }

        // Confirm cancel from setup
        bool PromptForCancel()
        { 
            // Prompt to close application excepting when in last tab control for exit.
            try
            {
                // No confirmation is asked for once the Next button reads Exit, on the final page,
                // or when mExitPrompt has been cleared.
                if (glassNext.Content.ToString() != FlashDriveInstaller.Resources.FlashStrings.Button_Exit && mExitPrompt)
                {
                    bool? result = new FlashDriveInstaller.Dialogs.PopupDialog(SkinSettingsAccess.ProductName, FlashDriveInstaller.Resources.FlashStrings.App_Msg_CancelBackup, true).ShowDialog();
                    // Only an explicit No blocks closing; a dialog closed without a result (null)
                    // counts as consent.
                    if (result.HasValue && result == false) return false;
                }
            }
            catch (Exception e) { mAppLog.LogError("PromptForCancel: Exception error=" + e.Message); }

            // Exceptions also fall through to true, so closing goes ahead.
            return true;
        }

        // Return to normal device fetch after the device page's StopDeviceWatching
        public static void ResumeDeviceWatching()
        {
            // Sends the same StartDeviceWatching message the constructor sends at startup.
            PipeServer.MessageStruct resumemessage = new PipeServer.MessageStruct();
            resumemessage.id = PipeServer.MessageFlag.StartDeviceWatching;
            mServicePipe.SendMessage(resumemessage);
            mAppLog.LogText("MainWindow: SendMessage=StartDeviceWatching");
        }

        // Close application
        public void CloseApp()
        {
            // Send priority queues Close ahead of other dispatcher work; because the call is
            // asynchronous, CloseApp can be called from any thread and returns at once.
            Application.Current.Dispatcher.BeginInvoke(
              System.Windows.Threading.DispatcherPriority.Send,
              new ThreadStart(delegate { this.Close(); }));
        }

        /// <summary>
        /// Exit code 99 marks a cancel from the first screen: it skips the prompt, leaves
        /// BackupServer running and skips the forced process kill at the end.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel by user from first screen or fatal error
            if (TabItem1Install.IsSelected && CtrlInstall.mInitialPage)
            {
                MainAccessHook.MyApplication.ExitCode = 99;
            }
            else if (!PromptForCancel())
            {
                // Cancelling the close keeps the window open, and none of the teardown below runs.
                e.Cancel = true;
                return;
            }

            try
            {
                // Restores device watching in the service before this client goes away.
                ResumeDeviceWatching();

                // Kill setup process if application is active
                Process[] processes = Process.GetProcessesByName("adksetup");
                // This is computed before any kill, so the msiexec check below uses whether either
                // setup was running at the moment of closing; adkwinpesetup is only counted here.
                bool setupRunning = processes.Length != 0 || Process.GetProcessesByName("adkwinpesetup").Length != 0;
                // Up to three kill attempts, each on the first adksetup process found, for a setup
                // that may still be present after the first kill.
                if (processes.Length != 0)
                {
                    processes[0].Kill();

                    processes = Process.GetProcessesByName("adksetup");         // Check again for busy process
                    if (processes.Length != 0) 
                        processes[0].Kill();

                    processes = Process.GetProcessesByName("adksetup");
                    if (processes.Length != 0) 
                        processes[0].Kill();
                }

                // Kill the kit's installation process only while one of this application's setups
                // runs (Windows Installer runs one installation at a time, so it is the kit's).
                processes = Process.GetProcessesByName("msiexec");
                if (setupRunning && processes.Length != 0)
                {
                    // Only the first msiexec process returned is killed.
                    processes[0].Kill();
                }

                // Check for win pe flash source volume open in file explorer
                CloseAutoPlay.StopClosePopupThread();

                // Stop the service when debugging is not active
                if (MainAccessHook.MyApplication.ExitCode != 99 && !Logging.IsDebuggingActive)
                    BackupUtil.KillProcessIfRunning("BackupServer");
            }
            catch (Exception x) { mAppLog.LogError("OnClosing: Exception error=" + x.Message); }
            finally
            {
                // Recover kernel objects before process termination.
                mProgressPipe.Dispose();
                // Both pipes are disposed in finally, so even after an exception above they are
                // released before the process ends.
                mServicePipe.Dispose();

                if (e != null)
                    base.OnClosed(e);       // Call OnClosed before process termination occurs.

                // Unless the user cancelled from the first screen, the process is killed right
                // away instead of waiting for a normal shutdown.
                if (MainAccessHook.MyApplication.ExitCode != 99)
                    Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// On any other tab, Next does nothing here.
        /// </summary>
        private void Next_ClickHandler(object sender, RoutedEventArgs e)
        {
            if (TabItem1Install.IsSelected)
            {
                mInstallPage.InstallNextHandler();
            }
            else if (TabItem3Destination.IsSelected)
            {
                // Disable back button for formatting flash page
                btnBack.IsEnabled = false;

                // Back is disabled before the handler runs, so it is already off while the
                // formatting step starts.
                mBootTargetPage.BootTargetNextHandler();
            }
        }

        /// <summary>
        /// From the install tab the page handles Back itself, from the target tab it returns to the
        /// install page, and from any other tab it closes the app.
        /// </summary>
        private void Back_ClickHandler(object sender, RoutedEventArgs e)
        {
            if (TabItem1Install.IsSelected)
            {
                mInstallPage.InstallBackHandler();
            }
            else if (TabItem3Destination.IsSelected)
            {
                DisplayInstallPage();
            }
            else     // Close app when back is selected from exit page
            {
                CloseApp();
            }
        }

        /// <summary>
        /// The about box is started only in the CBS UI; a failure to start it is logged.
        /// </summary>
        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (mBackupConfig.IsCbsUi)
                {
                    // Started by this bare name, so the process must be resolvable from the
                    // current working directory or the search path.
                    Process.Start(@"AboutBox");
                }
            }
            catch (Exception ex) { mAppLog.LogError("btnAbout_Click: Exception error=" + ex.Message); }
        }
        
        /// <summary>
        /// The first byte is the message flag and the rest is ignored here. An empty array throws,
        /// and the exception is caught and logged; other flags are ignored.
        /// </summary>
        public void MessageReceived(byte[] message)
        {
            try
            {
                if((PipeServer.MessageFlag)message[0] == PipeServer.MessageFlag.DeviceChange)
                {
                    mAppLog.LogText("MessageReceived=DeviceChange");

                    // UI work runs through the dispatcher at Background priority, so it happens on
                    // the UI thread whatever thread raises the pipe event.
                    Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new ThreadStart(delegate
                    {
                        // Save selected device signature
                        string devSig = string.Empty;
                        // The current selection is read before the list is cleared and reloaded.
                        if (mBootTargetPage.listView1.SelectedItem != null)
                        {
                            devSig = (mBootTargetPage.listView1.SelectedItem as Devices).DeviceSignature;
                        }

                        // Lookup new device addition in case no device is selected
                        Dictionary<string, Devices> originalLookup = new Dictionary<string, Devices>(devices.mDeviceSigLookup);

                        devices._devices.Clear();
                        // Reloads the device list, replacing the collection object.
                        devices._devices = devices.LoadDevices(true, false, false);

                        // Ends up as the index of the last device whose signature was not in the
                        // old set. For example, old {A, B} and new [A, C, B, D] give 3; if devices
                        // were only removed, it stays at MaxValue.
                        int newDeviceIndex = Int32.MaxValue;     // Value is set after device changes are detected

                        for (int i = 0; i < devices._devices.Count; i++)
                        {
                            if (!originalLookup.ContainsKey(devices._devices[i].DeviceSignature))
                                newDeviceIndex = i;
                        }

                        // Cleared and then reassigned so the list view rebinds to the newly loaded
                        // collection.
                        mBootTargetPage.listView1.DataContext = null;
                        mBootTargetPage.listView1.DataContext = devices._devices;

                        // Clear page 2 data displayed, and let user know plugged in devices have changed.
                        mBootTargetPage.lblPage2TargetInterface.Text = "";
                        mBootTargetPage.lblPage2Model.Text = FlashDriveInstaller.Resources.FlashStrings.Page2_tbNoDevSel;
                        mBootTargetPage.lblPage2Capacity.Text = "";
                        mBootTargetPage.lblPage2UsedSpace.Text = "";
                        mBootTargetPage.lblPage2Letters.Text = "";

                        // With at least one connected device, a target is selected after a delay;
                        // with none, Next is turned off, but only while the target tab is shown.
                        if (devices.mConnectedCount > 0)
                        {
                            try
                            {
                                // Validate that device signature does not exist
                                if (!devices.mDeviceSigLookup.ContainsKey(devSig))
                                    devSig = string.Empty;

                                // Use index of new device that is found true
                                int gdsPosition = Int32.MaxValue;
                                // A new device takes priority; otherwise the page's current
                                // selection index is used. The one-shot 300 ms timer then calls
                                // SelectTarget on a thread-pool thread, and storing it in the page
                                // keeps it referenced until it fires.
                                if (newDeviceIndex != Int32.MaxValue)
                                    gdsPosition = newDeviceIndex;
                                else
                                    gdsPosition = mBootTargetPage.GetSelectedDeviceIndex(false);

                                // Select the target device after a short delay
                                TargetDeviceSelector deviceSelector = new TargetDeviceSelector(gdsPosition);

                                // Create new timer
                                mBootTargetPage.mDeviceSelectorTimer = new Timer(deviceSelector.SelectTarget,
                                                                                    null,
                                                                                    300,
                                                                                    Timeout.Infinite);
                            }
                            catch (Exception e) { mAppLog.LogText("MessageReceived: DeviceChange message exeption error=" + e.Message); }
                        }
                        else
                        {
                            // Without connected devices there is nothing to continue with on the
                            // target tab, so Next is disabled there.
                            if (TabItem3Destination.IsSelected)
                                btnNext.IsEnabled = false;
                        }
                    }));                    
                }
                else if ((PipeServer.MessageFlag)message[0] == PipeServer.MessageFlag.FlashDriveActivated)
                {
                    // The copy is not run inline: a one-shot 300 ms timer starts CopyWinPeFiles on
                    // a thread-pool thread, with this window and the target page passed in.
                    mAppLog.LogText("MessageReceived=FlashDriveActivated");

                    CtrlBootTarget.CopyPeToFlash StartCopyPeToFlash = new CtrlBootTarget.CopyPeToFlash(this, mBootTargetPage);
                    // Keeping the timer in the page field keeps it referenced until it fires;
                    // Timeout.Infinite makes it run only once.
                    mBootTargetPage.mPeToFlashTimer = new Timer(StartCopyPeToFlash.CopyWinPeFiles, null, 300, Timeout.Infinite);
                }
            }
            catch (Exception e) { mAppLog.LogError("MessageReceived: Exception error=" + e.Message); }
        }

        /// <summary>
        /// Turns raw pipe bytes into a MessageStruct by copying exactly the struct's marshalled
        /// size into unmanaged memory and reading it back. The array must hold at least that many
        /// bytes, or Marshal.Copy throws.
        /// </summary>
        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            int buffSize = Marshal.SizeOf(typeof(PipeServer.MessageStruct));

            IntPtr data = Marshal.AllocHGlobal(buffSize);
            Marshal.Copy(message, 0, data, buffSize);

            PipeServer.MessageStruct mss = (PipeServer.MessageStruct)Marshal.PtrToStructure(data, typeof(PipeServer.MessageStruct));
            // Freed right after PtrToStructure, which has already copied the data into the managed
            // struct.
            Marshal.FreeHGlobal(data);   // Release handle after copying buffer

            return mss;
        }
    }
}
