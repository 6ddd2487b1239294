/*
 * Main window of the launcher. Its constructor reads skin settings, joins the command line into
 * one string and picks one action by switch, testing /GUID, /REMOVESCHEDULES, /UNINSTALLDRIVER,
 * /CONNECTDEVICE and /CLOSEWINDOWS in that order, so the first one present wins. The backup and
 * device-connect actions size the window and host a ConnectDevice control in row 1 of MainGrid.
 * The other actions hide the window and then either ask the backup service over a pipe to do the
 * work, or run the auto-play closer for ten seconds. A constructor failure, or closing the window,
 * ends the process with exit code 1.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Threading;

using BackupUtilities;
using Shared;

using System.IO.Pipes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace ScheduleLauncher
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
    public partial class MainWindow : Window
	{
        // Log file m_aust be here before initialize component is called
        private Logging mLog;
        // Member Variables
        public static bool mLaunchedBySettings = false;
        /// <summary>
        /// These flags are public static so other classes can read them without a window reference;
        /// each stays at its default unless its switch appears.
        /// </summary>
        public static bool mLaunchedByMonitor = false;
        public static bool mLaunchedByScheduler = false;
        /// <summary>
        /// Both incremental flags start true and are cleared only by /FULL or /FullSystem.
        /// string.Contains is case-sensitive, so "/FullSystem" does not also match "/FULL".
        /// </summary>
        public static bool mIncrementalDataBackup = true;
        public static bool mIncrementalSysBackup = true;

        /// <summary>
        /// Holds every argument followed by one space, starting with the program path that
        /// GetCommandLineArgs returns first. Example: app.exe /GUID x gives "app.exe /GUID x ".
        /// </summary>
        public static string mArgumentList = string.Empty;

        public MainWindow()
		{
            try
            {
                SkinSettingsAccess.ReadSettings();

                foreach (string s in Environment.GetCommandLineArgs())
                {
                    mArgumentList += s + " ";
                }
                // Sets the working directory to the executable's folder, so relative paths used
                // later resolve there no matter where the launcher was started from.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

                mLog = new Logging(Logging.LogFile.ScheduleLauncher);

                if (mArgumentList.Contains("/LAUNCHEDBYSETTINGS"))
                {
                    mLaunchedBySettings = true;
                }

                if (mArgumentList.Contains("/LAUNCHEDBYMONITOR"))
                {
                    mLaunchedByMonitor = true;
                }

                if (mArgumentList.Contains("/TASKSCHEDULER"))
                {
                    mLaunchedByScheduler = true;
                }

                // Full Backup Details
                if (mArgumentList.Contains("/FULL"))
                {
                    // opposite here Full otherwise incremental backup
                    mIncrementalDataBackup = false;
                }

                // Full Sys Backup Details
                if (mArgumentList.Contains("/FullSystem"))
                {
                    // opposite here Full otherwise incremental backup
                    mIncrementalSysBackup = false;
                }

                // The switches below are exclusive branches; if none is present, the constructor
                // does nothing more and the window stays as constructed.
                if (mArgumentList.Contains("/GUID"))
                {
                    this.InitializeComponent();

                    /* 
                    -------------------------------
                    Schedule backup via GUID (3.0.0)
                    -------------------------------
                    */
                    LaunchBackupJob newJob = new LaunchBackupJob(new Guid(mArgumentList.Substring(mArgumentList.IndexOf("/GUID") + 6, 36)));
                }
                else if(mArgumentList.Contains("/REMOVESCHEDULES"))
                {
                    /*
                    --------------------
                    Remove Schedule (3.0)
                    --------------------
                    */
                    this.Hide();
                    // Hidden window; the removal request goes to the backup service, and the
                    // launcher stays alive only through whatever that call leaves running.
                    RemoveBackupSchedules removeSchedules = new RemoveBackupSchedules();
                    removeSchedules.ConnectToServiceAndRemoveBackupSchedules();
                }
                else if(mArgumentList.Contains("/UNINSTALLDRIVER"))
                {
                    /*
                    ------------------
                    Uninstall (3.0.5.6)
                    ------------------
                    */
                    this.Hide();
                    // Exits itself, either when the service is unreachable or when the service
                    // replies that the uninstall is done.
                    UninstallDriverFunction driver = new UninstallDriverFunction();
                    driver.ConnectToServiceAndUninstallDriver();
                }
                else if(mArgumentList.Contains("/CONNECTDEVICE"))
                {
                    /* 
                    ------------------------------------------
                    Connect device (3.0 post mortem device GUID)
                    ------------------------------------------
                    */
                    var mGuid = mArgumentList.Substring(mArgumentList.IndexOf("/CONNECTDEVICE") + 15).Trim();
                    InitializeComponent();
                    // Setting Min and Max equal to the size fixes the window at 514 by 296 so the
                    // user cannot resize it.
                    Height = 296;
                    MaxHeight = 296.0;
                    MinHeight = 296.0;
                    Width = 514;
                    MaxWidth = 514.0;
                    MinWidth = 514.0;
                    // don't show when connecting at the store
                    ConnectDevice cndev = new ConnectDevice(mGuid, true, mLog);
                    Grid.SetRow(cndev, 1);
                    MainGrid.Children.Add(cndev);
                }
                else if(mArgumentList.Contains("/CLOSEWINDOWS"))
                {
                    /* 
                    ------------------------------------
                    Close Auto-play windows (3.0 post mortem)
                    ------------------------------------
                    */
                    Hide();
                    // Starts a one-second polling timer that looks for auto-play and similar
                    // pop-ups and closes them on the UI thread.
                    CloseAutoPlay.StartClosePopupThread();
                    // The worker thread sleeps ten seconds, stops the timer and then ends the
                    // process. As a default foreground thread, it keeps the process alive for that
                    // time.
                    Thread mThread = new Thread(() =>
                    {
                        // for 10 secs, close any window popups for any dev inserted
                        Thread.Sleep(10000);
                        CloseAutoPlay.StopClosePopupThread();
                        Environment.Exit(1);
                    });
                    mThread.Start();
                }
            }
            catch (Exception e)
            {
                // Logs the exception message, then ends the process with code 1 so a failed launch
                // does not leave a half-built window open.
                mLog.LogError("MainWindow: Exception error=" + e.Message);
                Environment.Exit(1);
            }
		}

        /// <summary>
        /// Lets the user drag the window by pressing the left button anywhere on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        //----------------------IWIN32Window interface--------
        private IntPtr mHwnd = IntPtr.Zero;

        /// <summary>
        /// Caches the native handle on each activation. Until the window has been activated once,
        /// GetWindowHandle returns IntPtr.Zero.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            mHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        }

        /// <summary>
        /// Stops any running pop-up timer before exiting, so closing the window ends the whole
        /// launcher with code 1.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            CloseAutoPlay.StopClosePopupThread();
            Close();
            Environment.Exit(1);
        }

        public IntPtr GetWindowHandle()
        {
            return mHwnd;
        }
        //-----------------------------------------------------

        public enum UiType
        {
            /// <summary>
            /// None and the caption and header members have no button style here; GetButtonStyle
            /// returns null for them under either skin.
            /// </summary>
            None,
            Next,
            Back,
            Help,
            TrnMain,
            TrnFlyover,
            MainCaption,
            SmallCaption,
            Header,
            HeaderDark,
            Normal,
            NormalSmall,
            NormalVerySmall,
            NormalTiny,
            NormalLarge,
        }

        /// <summary>
        /// Target of BaseBackup's static ShowWindowCallback event, so screens can show or hide this
        /// window without holding a reference to it.
        /// </summary>
        public void ShowWindow(bool show)
        {
            if(show)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Maps a UI role to a Style resource. Every case in the first switch returns, so the
        /// second block runs only when IsAosUi is false. Under that skin, Help and TrnFlyover share
        /// "GlassButton", and the other button roles share "GlassButton2". FindResource throws if a
        /// key is missing from the resources.
        /// </summary>
        public Style GetButtonStyle(UiType type)
        {
            if (SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {
                    case UiType.Next:
                        return FindResource(@"NormalButtonNext") as Style;
                    case UiType.Back:
                        return FindResource(@"NormalButtonBack") as Style;
                    case UiType.Help:
                        return FindResource(@"NormalHelp") as Style;
                    case UiType.TrnMain:
                        return FindResource(@"NormalMainTrn") as Style;
                    case UiType.TrnFlyover:
                        return FindResource(@"NormalMainTrnFlyover") as Style;
                    case UiType.Normal:
                        return FindResource(@"NormalButton") as Style;
                    case UiType.NormalSmall:
                        return FindResource(@"NormalButtonSmall") as Style;
                    case UiType.NormalVerySmall:
                        return FindResource(@"NormalButtonVerySmall") as Style;
                    case UiType.NormalTiny:
                        return FindResource(@"NormalButtonTiny") as Style;
                    case UiType.NormalLarge:
                        return FindResource(@"NormalButtonLarge") as Style;
                    default:
                        return null;
                }
            }
            {
                switch (type)
                {
                    case UiType.Next:
                    case UiType.Back:
                    case UiType.TrnMain:
                    case UiType.Normal:
                    case UiType.NormalSmall:
                    case UiType.NormalVerySmall:
                    case UiType.NormalTiny:
                    case UiType.NormalLarge:
                        return FindResource(@"GlassButton2") as Style;
                    case UiType.Help:
                    case UiType.TrnFlyover:
                        return FindResource(@"GlassButton") as Style;
                    default:
                        return null;
                }
            }
        }
	}

    /// <summary>
    /// Hidden-mode helper that asks the backup service to uninstall its driver and then waits for
    /// the service's completion message.
    /// </summary>
    internal class UninstallDriverFunction
    {
        /// <summary>
        /// Static, so a single pipe client and log are shared by every instance and are created
        /// when the type is first used.
        /// </summary>
        static PipeClient mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.ScheduleLauncher);
        private static Logging mAppLog = new Logging(Logging.LogFile.ScheduleLauncher);

        /// <summary>
        /// Exits at once with code 1 if no process named "BackupServer" is running, because there
        /// would be nothing to connect to.
        /// </summary>
        public void ConnectToServiceAndUninstallDriver()
        {
            // Check status of backup service
            if (!BackupUtil.IsProcessRunning("BackupServer"))
            {
                Environment.Exit(1);
            }

            // connect backup job to server service for event notification
            try
            {
                int mRetries = 20;
                // Each failed attempt is preceded by a 500 ms sleep, so 20 failures take about 10
                // seconds before giving up. On success, the extra 500 ms pause runs and the loop
                // condition then ends the loop.
                while(!mServicePipe.Connected && mRetries > 0)
                {
                    Thread.Sleep(500);
                    mServicePipe.Connect();
                    if(mServicePipe.Connected)
                    {
                        Thread.Sleep(500);
                    }
                    else
                    {
                        mRetries--;
                    }
                }
                // failed overall and couldn't connect
                if(!mServicePipe.Connected)
                {
                    MessageBox.Show(ScheduleLauncher.Resources.LauncherStrings.Errors_ServiceConnect,
                        SkinSettingsAccess.ProductName);
                    Environment.Exit(1);
                }
            }
            catch (Exception e)
            {
                // An exception here is only logged; execution continues to subscribe and send over
                // whatever state the pipe is in.
                mAppLog.LogError("ConnectToServiceAndUninstallDriver: Connection exception error=" + e.Message);
            }
            // Subscribes after connecting but before sending, so the service's reply to this
            // request reaches MessageReceived.
            mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);
            try
            {
                PipeServer.MessageStruct mMsg = new PipeServer.MessageStruct();
                mMsg.id = PipeServer.MessageFlag.UninstallDriver;
                mServicePipe.SendMessage(mMsg);
                mAppLog.LogText("SendMessage=UninstallDriver");
            }
            catch (Exception e)
            {
                mAppLog.LogError("ConnectToServiceAndUninstallDriver: CreateSchedule exception error=" + e.Message);
            }
        }

        #region "Pipe messages from Backup 3.0 Server Service"
        /// <summary>
        /// The first byte of the message is the flag. Only UninstallDriverDone is acted on, ending
        /// the process; other flags are ignored. An empty array throws, and the exception is caught
        /// and logged.
        /// </summary>
        public static void MessageReceived(byte[] message)
        {
            try
            {
                switch ((PipeServer.MessageFlag)message[0])
                {
                    case PipeServer.MessageFlag.UninstallDriverDone:
                        Environment.Exit(1); // it's done
                        break;
                }
            }
            catch (Exception e)
            {
                mAppLog.LogError("MessageReceived: Exception error=" + e.Message);
            }
        }
        #endregion
    }

    /// <summary>
    /// Builds the scheduled-backup screen for the job GUID given on the command line.
    /// </summary>
    internal class LaunchBackupJob
    {
        // static code
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        private static Logging mAppLog = new Logging(Logging.LogFile.ScheduleLauncher);

        public LaunchBackupJob(Guid jobGuid)
        {
            // reload this incase the flashdisk was made post mortum
            BackupConfig.Instance.ReadBackupJobs(false);  // 3.05.2

            // not for this version just yet - also hint to not use parameters
            mMainWin.Width = 550;
            // Setting Min and Max equal to the size fixes the window at 550 by 320. The second
            // ConnectDevice argument is false here, while the /CONNECTDEVICE branch passes true.
            mMainWin.MinWidth = 550.0;
            mMainWin.MaxWidth = 550.0;
            mMainWin.Height = 320;
            mMainWin.MinHeight = 320.0;
            mMainWin.MaxHeight = 320.0;
            ConnectDevice ctrlConnect = new ConnectDevice(jobGuid, false, mAppLog);
            Grid.SetRow(ctrlConnect, 1);
            mMainWin.MainGrid.Children.Add(ctrlConnect);
        }
    }
}
