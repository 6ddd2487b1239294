/*
 * Runs the tray-based monitor window. The constructor reads command-line switches and may hand off
 * to a helper executable and exit (expired trial, license agreement) or send an uninstall message
 * and exit. Otherwise it starts the server process if it is not running and binds the tray icon
 * and status controls to a BackupInProgressMonitor. If the tray icon was not created, the process
 * relaunches itself with the same switches, limited by a counter stored in BackupConfig, and
 * requests shutdown. After startup, a tray click slides the window in, each list item index maps
 * to an action, and the context menu is rebuilt on every opening. The static Instance is set first
 * so nested and static members can reach the window's log and tray icon.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using BackupUtilities;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace BackupMonitor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Taken from the "StatusIcon" resource in the constructor. It stays null if that lookup
        /// throws, and the constructor then treats the icon as not created.
        /// </summary>
        public TaskbarIcon mTaskBar;
        /// <summary>
        /// Initialised as a field, so it exists before the constructor body runs; JobsClass and the
        /// queued callbacks in ToggleRansomwareProt reach it through Inst.
        /// </summary>
        public Logging mMonitorLog = new Logging(Logging.LogFile.BackupMonitor);
        /// <summary>
        /// True when the joined command line contains /STARTUP; the match is case-sensitive and can
        /// fall anywhere in the text.
        /// </summary>
        public bool mMonitorStartup = false;
        /// <summary>
        /// Set to true when the window is shown by TrayIcon_Click and to false when
        /// btnCollapse_Click starts sliding it away.
        /// </summary>
        public bool mMenuOpen = false;
        /// <summary>
        /// Used as the window and gridMain height, and as the offset that places the window against
        /// the bottom of the work area.
        /// </summary>
        public int mWinHeight = 495;
        /// <summary>
        /// A value of 0 makes TrayIcon_Click compute the top from the work area; any other value is
        /// used as the top directly.
        /// </summary>
        public double mWinTop = 0;
        public BackupInProgressMonitor mBackupMonitor;
        /// <summary>
        /// Assigned as the constructor's first statement, so Inst and GetTaskBarAccess return null
        /// until a window has been constructed.
        /// </summary>
        static MainWindow Instance = null;
        /// <summary>
        /// This and mQueueBuffSize are copied into BackupConfig only during /UPGRADE, and only when
        /// the stored queue limit is "0".
        /// </summary>
        private int mQueueSize = 5;
        private int mQueueBuffSize = 20;
        public static MainWindow Inst => Instance;

        /// <summary>
        /// Each construction takes a fresh snapshot of the configured backup jobs. If reading
        /// fails, the error is logged through MainWindow.Inst and the collection keeps whatever was
        /// added before the exception, which may be nothing.
        /// </summary>
        public class JobsClass
        {
            /// <summary>
            /// Static, so every JobsClass instance shares the same config object.
            /// </summary>
            static BackupConfig mBackupConfig = BackupConfig.Instance;
            public ObservableCollection<BackupConfig.JobData> mBackupJobs = new ObservableCollection<BackupConfig.JobData>();

            public JobsClass()
            {
                try
                {
                    // Rereads the jobs on every construction, so the Start Backup item and the job
                    // menu see the current configuration.
                    mBackupConfig.ReadBackupJobs();
                    foreach (BackupConfig.JobData job in mBackupConfig.GetBackupJobs())
                    {
                        mBackupJobs.Add(job);
                    }
                }
                catch (Exception err)
                {
                    // Relies on MainWindow.Instance already being set; the constructor does that
                    // first.
                    MainWindow.Inst.mMonitorLog.LogError("JobsClass constructor: Exception error=" + err.Message);
                }
            }

        }

        public MainWindow()
        {
            Instance = this;
            // Declared outside the try because the relaunch block after the catch passes the same
            // switches to the new process.
            string commandLine = string.Empty;

            try
            {
                // Index 0 is the program path and is skipped. The other arguments are joined with
                // a trailing space, so [exe, /STARTUP, /SHOWREPORTS] gives "/STARTUP /SHOWREPORTS
                // ".
                string[] parts = Environment.GetCommandLineArgs();
                int index = 0;

                foreach (string part in parts)
                    if (index++ != 0) commandLine += (part + " ");
                mMonitorStartup = (commandLine.Contains("/STARTUP") == true);
                bool uninstall = commandLine.Contains("/UNINSTALL");

                // Uninstall is exempt from this check, so /UNINSTALL still runs after the trial
                // has expired.
                if (SoftwareTrial.IsTrialExpired && !uninstall)
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = Logging.GetAppPath() + @"\MessageWindow.exe";
                    proc.StartInfo.Arguments = @"/TrialExpired";
                    proc.Start();
                    Inst.mMonitorLog.LogText("MainWindow: Expired trial message displayed");
                    // Exit ends the process at this point, so the return that follows is never
                    // reached.
                    Environment.Exit(1);
                    return;
                }
                bool upgrade = commandLine.Contains("/UPGRADE");

                // Only an upgrade whose stored "backupqueuelimit" is "0" turns the read queue on,
                // with limit 5 and buffer size 20 from the fields above.
                if (upgrade && BackupConfig.Instance.ReadConfigSetting(Logging.GetSoftwareSettingsPath(), "backupqueuelimit") == "0")
                {
                    BackupConfig.Instance.ConfigBackupReadQueueEnabled = true;
                    BackupConfig.Instance.ConfigBackupReadQueueLimit = mQueueSize;
                    BackupConfig.Instance.ConfigBackupReadQueueBufSize = mQueueBuffSize;
                }
                // Makes relative paths resolve against the application's base directory, whatever
                // directory the process was started from.
                System.Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // Must run before gridMain, menuRestoreData and the other named controls are
                // touched below.
                this.InitializeComponent();

                this.Height = mWinHeight;
                gridMain.Height = mWinHeight;
                mBackupMonitor = new BackupInProgressMonitor();
                // Lets the monitor change the status text colour by calling UpdateStatusFontColor
                // through its callback.
                mBackupMonitor.mMainStatusCallback = new BackupInProgressMonitor.MainStatusDelegate(UpdateStatusFontColor);
                menuRestoreData.Visibility = BackupConfig.Instance.ConfigSurvivalSoftware ? Visibility.Collapsed : Visibility.Visible;

                // On a fresh install, the monitor shows the license agreement and exits. Upgrade,
                // uninstall and the flash-installer setting all skip this step.
                if (!upgrade && !uninstall && BackupConfig.Instance.IsInstallationJustStarted && !(BackupConfig.Instance.ConfigFlashInstallerSoftware))
                {
                    Process licenseAgreeProc = new Process();
                    licenseAgreeProc.StartInfo.FileName = Logging.GetAppPath() + @"\LicenseAgreement.exe";
                    licenseAgreeProc.StartInfo.WorkingDirectory = Logging.GetAppPath();
                    licenseAgreeProc.Start();
                    Environment.Exit(1);
                    return;
                }
                // Starts the server hidden, then waits 4 seconds before the following steps, such
                // as the uninstall pipe connect, need it.
                if (!BackupUtil.IsProcessRunning("BackupServer"))
                {
                    Process serverProc = new Process();
                    serverProc.StartInfo.FileName = Logging.GetAppPath() + @"\BackupServer.exe";
                    serverProc.StartInfo.WorkingDirectory = Logging.GetAppPath();
                    serverProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    serverProc.Start();
                    Thread.Sleep(4000);
                }
                // Uninstall path: it builds a service pipe, updates the antivirus exclusions with
                // false, and connects the pipe if needed. It then sends an Uninstall message
                // carrying the product name, waits one second, and shuts down and kills the
                // process without creating the tray icon.
                if (uninstall)
                {
                    BackupInProgressMonitor.mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.BackupMonitor);
                    BackupUtil.UpdateAntivirusExclusions(false);

                    if (!BackupInProgressMonitor.mServicePipe.Connected)
                    {
                        BackupInProgressMonitor.mServicePipe.Connect();
                    }
                    PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                    message.id = PipeServer.MessageFlag.Uninstall;
                    message.message = Shared.SkinSettingsAccess.ProductName;
                    BackupInProgressMonitor.mServicePipe?.SendMessage(message);
                    Thread.Sleep(1000);
                    Application.Current.Shutdown();
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                // The lookup has its own try, so a missing or mistyped resource leaves mTaskBar
                // null and reaches the relaunch check below instead of the outer catch's Kill.
                try
                {
                    mTaskBar = (TaskbarIcon)FindResource("StatusIcon");
                }
                catch (Exception err)
                {
                    mMonitorLog.LogError("MainWindow: FindResource exception=" + err.Message);
                }
                // Bindings and monitoring are set up only when the icon really exists. Otherwise
                // the relaunch block after the catch takes over.
                if (mTaskBar?.IsTaskbarIconCreated == true)
                {
                    mBackupMonitor.mTaskBar = mTaskBar;

                    mTaskBar.DataContext = mBackupMonitor;
                    imgStatus.DataContext = mBackupMonitor;
                    tbStatus.DataContext = mBackupMonitor;

                    lvItems.DataContext = mBackupMonitor;

                    // In secure-boot mode the monitoring thread is not started; a balloon tip and
                    // the message window are shown instead.
                    if (!BackupConfig.Instance.ConfigSecureBootSoftware)
                    {
                        mBackupMonitor.BackupInProgressThreadStart();
                    }
                    else
                    {
                        mTaskBar.ShowBalloonTip(Shared.SkinSettingsAccess.ProductName, "Your system has started from your\r\nsecure drive!", BalloonIcon.Info);

                        Process proc = new Process();
                        proc.StartInfo.FileName = Logging.GetAppPath() + @"\MessageWindow.exe";
                        proc.StartInfo.Arguments = @"/SecureBoot";
                        proc.Start();
                    }
                    // The counter reset is queued at ContextIdle, so it happens only once the
                    // dispatcher has reached idle after this startup. A later failure then starts
                    // counting from zero again.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(delegate
                    {
                        BackupConfig.Instance.ConfigMonitorRestartCounter = 0;
                    }));
                }
                // /SHOWMONITOR is checked first, so if both switches are present the window opens
                // without selecting Backup Results.
                index = commandLine.IndexOf("/SHOWMONITOR");

                if (index != -1)
                {
                    Instance.ShowBackupReports(false);
                }
                else
                {
                    index = commandLine.IndexOf("/SHOWREPORTS");

                    if (index != -1)
                    {
                        Instance.ShowBackupReports(true);
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception during startup is logged and ends the process at once.
                mMonitorLog.LogError("MainWindow constructor: Exception error=" + err.Message);
                Process.GetCurrentProcess().Kill();
            }
            // Relaunch rule: the stored counter is incremented, and the process restarts with the
            // same switches only while the count is 5 or less. For example, 0 becomes 1 and a
            // relaunch follows after 2 seconds, but 5 becomes 6 and the process only shuts down.
            if (mTaskBar?.IsTaskbarIconCreated != true)
            {
                BackupConfig.Instance.ConfigMonitorRestartCounter++;

                if (BackupConfig.Instance.ConfigMonitorRestartCounter <= 5)
                {
                    Thread.Sleep(2000);
                    Process.Start(Application.ResourceAssembly.Location, commandLine);
                }
                Application.Current.Shutdown();
            }
            // The menu's items are not taken from the resource as they are; OnContextMenuOpening
            // clears and rebuilds them every time it opens.
            lvItems.ContextMenu = (ContextMenu)FindResource("tbMenu");

            // Without a server response, the action menu items are disabled. The four
            // backup-related ones are also dimmed to 0.6 opacity; scan and safe mode are disabled
            // but not dimmed.
            if (mBackupMonitor.BackupStatus == BackupStatus.NoServerResponse)
            {
                menuLaunchScan.IsEnabled = false;
                menuToggleSafeMode.IsEnabled = false;
                menuStartBackup.IsEnabled = false;
                menuEditBackup.IsEnabled = false;
                menuBackupOptions.IsEnabled = false;
                menuRestoreData.IsEnabled = false;
                menuStartBackup.Opacity = 0.6;
                menuEditBackup.Opacity = 0.6;
                menuBackupOptions.Opacity = 0.6;
                menuRestoreData.Opacity = 0.6;
            }
        }

        /// <summary>
        /// Invoked by the monitor through mMainStatusCallback, set in the constructor.
        /// </summary>
        private void UpdateStatusFontColor(SolidColorBrush color)
        {
            tbStatus.Foreground = color;
        }

        /// <summary>
        /// Index 5 is the item at position 5 in lvItems (Backup Results), handled by case 5 in
        /// lvItems_SelectionChanged.
        /// </summary>
        public void ShowBackupReports(bool reportMode)
        {
            // Reuses the tray-click path to show and place the window; that handler never reads
            // its arguments, so nulls are passed.
            this.TrayIcon_Click(null, null);

            if (reportMode == true)
            {
                lvItems.SelectedIndex = 5;
            }
        }

        private void TrayIcon_Click(object sender, RoutedEventArgs e)
        {
            this.Activate();
            // Example: with a work area 1040 pixels high and mWinHeight 495, the top is 545, so
            // the window's bottom meets the bottom of the work area.
            double posTop = (this.mWinTop == 0) ? ((System.Windows.SystemParameters.WorkArea.Height - this.mWinHeight)) : this.mWinTop;

            // In secure-boot mode only the message window is launched and the window is not shown,
            // although Left and Top are still set below.
            if (BackupConfig.Instance.ConfigSecureBootSoftware)
            {
                Process proc = new Process();
                proc.StartInfo.FileName = Logging.GetAppPath() + @"\MessageWindow.exe";
                proc.StartInfo.Arguments = @"/SecureBoot";
                proc.Start();
            }
            else if (this.Visibility == Visibility.Hidden)
            {
                // The window is made transparent before Show, then Top is animated from the
                // primary screen height up to posTop over 2 seconds. The steep ease keeps most of
                // the motion in the middle of that time.
                this.Opacity = 0.00;
                this.Show();
                DoubleAnimation sb = new DoubleAnimation(System.Windows.SystemParameters.PrimaryScreenHeight, posTop, TimeSpan.FromSeconds(2));
                sb.EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseInOut, Exponent = 16 };
                this.BeginAnimation(Window.TopProperty, sb);
                this.Opacity = 1.00;
            }
            // Puts the window's right edge at the right edge of the work area.
            this.Left = (System.Windows.SystemParameters.WorkArea.Width - this.Width);
            this.Top = posTop;
            mMenuOpen = true;
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
            Process.GetCurrentProcess().Kill();
        }
        /// <summary>
        /// Slides the window below the primary screen over 2 seconds and hides it only when the
        /// animation completes. The next tray click therefore finds it Hidden and slides it back
        /// in.
        /// </summary>
        private void btnCollapse_Click(object sender, RoutedEventArgs e)
        {
            mMenuOpen = false;
            DoubleAnimation sb = new DoubleAnimation(this.Top, System.Windows.SystemParameters.PrimaryScreenHeight, TimeSpan.FromSeconds(2));
            sb.EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseInOut, Exponent = 16 };
            sb.Completed += new EventHandler(StoryHide_Completed);
            this.BeginAnimation(Window.TopProperty, sb);
        }
        private void StoryHide_Completed(object sender, EventArgs e)
        {
            this.Hide();
        }
        /// <summary>
        /// Keeps the last real selection after the list is reset to -1, so OnContextMenuOpening can
        /// tell an opening from item 7 (help) from one that should list jobs.
        /// </summary>
        private int selectedIndex = -1;
        private void lvItems_LeftButtonUp(object sender, MouseEventArgs e)
        {
            // Marking the release handled stops the routed event from travelling any further.
            e.Handled = true;
        }
        private void lvItems_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // The reset to -1 at the end of this handler raises SelectionChanged again; this check
            // makes that second call do nothing.
            if (lvItems.SelectedIndex != -1)
            {
                this.selectedIndex = lvItems.SelectedIndex;

                // Each list position maps to one action. Positions without a case, such as 8 or
                // more, only reset the selection.
                switch (this.selectedIndex)
                {
                    case 0:
                        Commands.LaunchScanCommand scanCommand = new Commands.LaunchScanCommand();
                        scanCommand.Execute(null);
                        break;
                    case 1:
                        Commands.ToggleSafeModeCommand togCommand = new Commands.ToggleSafeModeCommand();
                        togCommand.Execute(null);
                        break;
                    // If the system booted from the backup drive, a restore runs instead.
                    // Otherwise: more than one job opens the job menu, exactly one job launches
                    // it, and no jobs launches a backup with Guid.Empty when the survival setting
                    // is on, or opens the jobs view when it is not.
                    case 2:
                        if (mBackupMonitor.BootingBackupDrive == false)
                        {
                            JobsClass jobs = new JobsClass();

                            if (jobs.mBackupJobs.Count > 1)
                            {
                                // The menu opening is queued at ContextIdle so it runs after this
                                // selection change has been fully processed.
                                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(delegate
                                {
                                    lvItems.ContextMenu.IsOpen = true;
                                }));
                            }
                            else if (jobs.mBackupJobs.Count == 1 && jobs.mBackupJobs[0] != null)
                            {
                                Commands.LaunchBackupCommand command = new Commands.LaunchBackupCommand();
                                BackupConfig.JobData job = jobs.mBackupJobs[0];
                                command.Execute(job.setGuid);
                            }
                            else if (BackupConfig.Instance.ConfigSurvivalSoftware)
                            {
                                Commands.LaunchBackupCommand command = new Commands.LaunchBackupCommand();
                                command.Execute(Guid.Empty);
                            }
                            else
                            {
                                // A wait cursor is shown while the jobs view launches. The queued
                                // callback sleeps 1.8 seconds on the dispatcher thread before
                                // clearing it.
                                this.Cursor = System.Windows.Input.Cursors.Wait;

                                Commands.ViewJobsCommand command = new Commands.ViewJobsCommand();
                                command.Execute(null);
                                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate
                                {
                                    Thread.Sleep(1800);
                                    this.Cursor = null;
                                }));

                            }
                        }
                        else
                        {
                            Commands.RestoreCommand restoreCommand = new Commands.RestoreCommand();
                            restoreCommand.Execute(null);
                        }
                        break;
                    case 3:
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        Commands.ViewJobsCommand viewCommand = new Commands.ViewJobsCommand();
                        viewCommand.Execute(null);
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate
                        {
                            Thread.Sleep(1800);
                            this.Cursor = null;
                        }));
                        break;
                    case 4:
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        Commands.ViewVhdManagerCommand command2 = new Commands.ViewVhdManagerCommand();
                        command2.Execute(null);
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate
                        {
                            Thread.Sleep(1800);
                            this.Cursor = null;
                        }));
                        break;
                    case 5:
                        Commands.BackupResultsCommand resultsCommand = new Commands.BackupResultsCommand();
                        resultsCommand.Execute(null);
                        break;
                    case 6:
                        // The options panel is initialised and shown inside this window rather
                        // than through a command.
                        OptsControl.Initialize();
                        OptsControl.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case 7:
                        // Because selectedIndex is now 7, the queued opening makes
                        // OnContextMenuOpening fill the menu with help entries instead of jobs.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(delegate
                        {
                            lvItems.ContextMenu.IsOpen = true;
                        }));
                        break;
                }
                // Clearing the selection lets the same item be chosen again and raise
                // SelectionChanged.
                lvItems.SelectedIndex = -1;
            }
        }
        /// <summary>
        /// Marking right-button presses handled at the preview stage keeps them from reaching the
        /// list items. The list itself then gets no right-click selection.
        /// </summary>
        private void OnListViewItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        private void OnListViewItemPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        /// <summary>
        /// Static access for other code. It throws if no MainWindow has been constructed, because
        /// Instance is null until then.
        /// </summary>
        public static TaskbarIcon GetTaskBarAccess()
        {
            return Instance.mTaskBar;
        }

        private void OnContextMenuOpening(object sender, RoutedEventArgs e)
        {
            try
            {
                // Items are cleared first, so repeated openings never pile up duplicate entries.
                lvItems.ContextMenu.Items.Clear();

                // After item 7 the menu holds four fixed help entries. They differ only in text,
                // margins, icon and HelpCommand type.
                if (this.selectedIndex == 7)
                {
                    MenuItem menuItem = new MenuItem();
                    var textBlock = new TextBlock();
                    textBlock.Text = "Online Help";
                    textBlock.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    textBlock.FontSize = 16;
                    textBlock.FontWeight = System.Windows.FontWeights.Bold;
                    textBlock.Height = 30;
                    textBlock.Margin = new Thickness(5, 8, 0, 0);
                    textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    menuItem.Header = textBlock;
                    menuItem.Command = new Commands.HelpCommand() { type = Commands.HelpCommand.HELP_ITEM.BACKUP_HELP };
                    menuItem.Style = (Style)FindResource("MenuItemStyleSmall");
                    string image = "pack://application:,,,/AppImages;component/Images/RestoreCloud.png";
                    menuItem.Icon = new Image { Margin = new Thickness(2, 0, 0, 0), Source = new BitmapImage(new Uri(image, UriKind.Absolute)) };
                    lvItems.ContextMenu.Items.Add(menuItem);

                    menuItem = new MenuItem();
                    textBlock = new TextBlock();
                    textBlock.Text = "Antivirus Info";
                    textBlock.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    textBlock.FontSize = 16;
                    textBlock.FontWeight = System.Windows.FontWeights.Bold;
                    textBlock.Height = 30;
                    textBlock.Margin = new Thickness(3, 6, 0, 0);
                    textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    menuItem.Header = textBlock;
                    menuItem.Command = new Commands.HelpCommand() { type = Commands.HelpCommand.HELP_ITEM.ANTIVIRUS_HELP };
                    menuItem.Style = (Style)FindResource("MenuItemStyleSmall");
                    image = "pack://application:,,,/AppImages;component/Images/Disable.png";
                    menuItem.Icon = new Image { Source = new BitmapImage(new Uri(image, UriKind.Absolute)) };
                    lvItems.ContextMenu.Items.Add(menuItem);

                    menuItem = new MenuItem();
                    textBlock = new TextBlock();
                    textBlock.Text = "Contact Us";
                    textBlock.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    textBlock.FontSize = 16;
                    textBlock.FontWeight = System.Windows.FontWeights.Bold;
                    textBlock.Height = 30;
                    textBlock.Margin = new Thickness(6, 6, 0, 0);
                    textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    menuItem.Header = textBlock;
                    menuItem.Command = new Commands.HelpCommand() { type = Commands.HelpCommand.HELP_ITEM.CONTACT_HELP };
                    menuItem.Style = (Style)FindResource("MenuItemStyleSmall");
                    image = "pack://application:,,,/AppImages;component/Images/Help.png";
                    menuItem.Icon = new Image { Margin = new Thickness(3, 0, 0, 0), Source = new BitmapImage(new Uri(image, UriKind.Absolute)) };
                    lvItems.ContextMenu.Items.Add(menuItem);

                    menuItem = new MenuItem();
                    textBlock = new TextBlock();
                    textBlock.Text = "About";
                    textBlock.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    textBlock.FontSize = 16;
                    textBlock.FontWeight = System.Windows.FontWeights.Bold;
                    textBlock.Height = 30;
                    textBlock.Margin = new Thickness(0, 6, 0, 0);
                    textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    menuItem.Header = textBlock;
                    menuItem.Command = new Commands.HelpCommand() { type = Commands.HelpCommand.HELP_ITEM.ABOUT_HELP };
                    menuItem.Style = (Style)FindResource("MenuItemStyleSmall");
                    image = "pack://application:,,,/AppImages;component/Images/LogoMain.png";
                    menuItem.Icon = new Image { Margin = new Thickness(-2, 0, 0, 0), Source = new BitmapImage(new Uri(image, UriKind.Absolute)) };
                    lvItems.ContextMenu.Items.Add(menuItem);
                    return;
                }
                // The jobs are reread on each opening. With none, the menu is left empty because
                // of the Clear above.
                JobsClass jobs = new JobsClass();

                if (jobs.mBackupJobs.Count == 0)
                {
                    return;
                }
                // The menu width becomes the widest measured job name plus 265. For example, names
                // measuring 80 and 120 give a width of 385.
                double maxlen = 0;

                foreach (BackupConfig.JobData job in jobs.mBackupJobs)
                {
                    MenuItem menuItem = new MenuItem();
                    var textBlock = new TextBlock();
                    textBlock.Inlines.Add(new Run("Launch  "));
                    textBlock.Inlines.Add(new Run(job.JobName) { FontStyle = FontStyles.Italic, Foreground = (Brush)new BrushConverter().ConvertFrom("#FF0058AA") });
                    
                    textBlock.Margin = new Thickness(0, 5, 0, 0);
                    textBlock.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    textBlock.FontSize = 18;
                    textBlock.FontWeight = System.Windows.FontWeights.Bold;
                    menuItem.Header = textBlock;
                    menuItem.Command = new Commands.LaunchBackupCommand();
                    menuItem.CommandParameter = job.setGuid;
                    menuItem.Style = (Style)FindResource("MenuItemStyle");
                    string image = string.Empty;

                    // Icon choice: a VHD system backup takes precedence, then a system backup, and
                    // any other job gets the folder icon.
                    if (job.Schedule.IsVhdSystemBackup)
                    {
                        image = "pack://application:,,,/AppImages;component/Images/SystemBackup.png";
                    }
                    else
                    {
                        image = (job.Schedule.IsSystemBackup) ? "pack://application:,,,/AppImages;component/Images/app.png" : "pack://application:,,,/AppImages;component/Images/FolderClosed.png";
                    }
                    menuItem.Icon = new Image { Source = new BitmapImage(new Uri(image, UriKind.Absolute)) };
                    // Only the job name is measured, using the text block's bold 18-point font;
                    // the "Launch  " prefix and the icon are covered by the fixed 265 added below.
                    FormattedText text = new FormattedText(job.JobName,CultureInfo.CurrentCulture,System.Windows.FlowDirection.LeftToRight,new Typeface(textBlock.FontFamily,textBlock.FontStyle,textBlock.FontWeight,textBlock.FontStretch),textBlock.FontSize,Brushes.Black,new NumberSubstitution(),1);
                    
                    maxlen = Math.Max(maxlen, text.Width + 265);
                    lvItems.ContextMenu.Items.Add(menuItem);
                }
                lvItems.ContextMenu.Width = maxlen;
            }
            catch (Exception err)
            {
                mMonitorLog.LogError("OnContextMenuOpening: Exception error=" + err.Message);
            }
        }
        /// <summary>
        /// Attached as a handler but does nothing, so a left press on the tray icon has no effect
        /// here.
        /// </summary>
        private void TaskbarIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// For each job with ransomware protection, a TargetStatus message carrying the switch
        /// state and the job's device is queued to the service. The panel is disabled at once, and
        /// re-enabling is queued in finally, so it happens even when the pipe is null or an
        /// exception occurs.
        /// </summary>
        public void ToggleRansomwareProt(object sender, RoutedEventArgs e)
        {
            string ransomwareDevice = string.Empty;

            try
            {
                if (BackupInProgressMonitor.mServicePipe != null)
                {
                    // A single device list serves every job. A target signature with no matching
                    // device throws inside that job's callback, which logs it, and the other jobs
                    // still send.
                    DeviceList devList = new DeviceList(false,false,Inst.mMonitorLog);
                    // Captured when the switch changes, so every queued message carries the state
                    // at click time, even if the switch changes again before the callbacks run.
                    string props = (tsRansomwareProtection.IsChecked == true) ? "1" : "0";
                    stackRansomware.IsEnabled = false;

                    // Uses the jobs already held by the config, without the reread that JobsClass
                    // does.
                    foreach (BackupConfig.JobData job in BackupConfig.Instance.GetBackupJobs())
                    {
                        if (job.Schedule.IsRansomwareProtection == true)
                        {
                            // Each queued callback captures its own loop variable job, so each
                            // message targets its own job's device.
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate
                            {
                                try
                                {
                                    Thread.Sleep(500);
                                    stackRansomware.IsEnabled = false;
                                    ransomwareDevice = devList[job.targetSigniture].alternateString;
                                    PipeServer.MessageStruct params3 = new PipeServer.MessageStruct();
                                    params3.id = PipeServer.MessageFlag.TargetStatus;
                                    // Example: with the switch checked and a device string D, the
                                    // message is "/L 1 /T D".
                                    params3.message = "/L " + props + " /T " + ransomwareDevice;
                                    BackupInProgressMonitor.mServicePipe.SendMessage(params3);
                                    mMonitorLog.LogText("ToggleRansomwareProt: SendMessage=TargetStatus -> " + params3.message);
                                }
                                catch (Exception err)
                                {
                                    Inst.mMonitorLog.LogError("ToggleRansomwareProt: Exception error=" + err.Message);
                                }
                            }));
                        }
                    }
                }
            }
            catch (Exception err)
            {
                mMonitorLog.LogError("ToggleRansomwareProt: Exception error=" + err.Message);
            }
            finally
            {
                // Queued at ApplicationIdle after the per-job callbacks. It sleeps 4 seconds on
                // the dispatcher thread before enabling the panel again.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate
                {
                    Thread.Sleep(4000);
                    stackRansomware.IsEnabled = true;
                }));
            }
        }
    }
}
