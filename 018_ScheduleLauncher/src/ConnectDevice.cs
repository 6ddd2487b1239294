/*
 * Decides, for one backup job, whether its target device is ready, and then launches the backup
 * page, waits for the device or ends the process. The job constructor connects the shared service
 * pipe, looks up the target device in the job's config and branches on whether it is connected,
 * disabled or BitLocker-locked. Replies from the service arrive in MessageReceived, which carries
 * the same flow on. When the device is absent, Initialize starts a five-second timer; its
 * ConnectSourceDrive callback raises HideCallerWindow once the device appears, and that leads to
 * HideControl. Static fields (pipe, timer, target device, return code) are shared with
 * LaunchSystemBackup and ConnectSourceDrive.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using BackupUtilities;

namespace ScheduleLauncher
{
    /// <summary>
    /// Interaction logic for the connect device window.
    /// </summary>
    public partial class ConnectDevice : UserControl
    {
        // member variables
        private Logging mLog;
        /// <summary>
        /// Signature used to look up the target device: the VHD host for a VHD system backup,
        /// otherwise the job's target signature. When it is empty, ConnectSourceDrive waits for any
        /// change in the connected device count instead.
        /// </summary>
        private string mTargetSig = string.Empty;
        private Guid mJobGuid = Guid.Empty;
        /// <summary>
        /// Resolved once, when the type is first used, so the application's main window must
        /// already exist and be a MainWindow by then; otherwise this stays null.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// One pipe to the service for the whole process; LaunchSystemBackup sends its requests
        /// through this same static instance.
        /// </summary>
        public static BackupUtilities.PipeClient mServicePipe = new BackupUtilities.PipeClient(BackupUtilities.PipeAccess.Service, Logging.LogFile.ScheduleLauncher);
        private LaunchSystemBackup mSystemBackupPage;
        private LaunchDataBackup mDataPage;
        /// <summary>
        /// Created by Initialize and disposed by ConnectSourceDrive as soon as the awaited device
        /// is seen.
        /// </summary>
        public static System.Threading.Timer mConnectTimer = null;
        /// <summary>
        /// -1 means no count has been taken yet; the first poll stores the connected count here as
        /// the baseline.
        /// </summary>
        public static int mInitialDevCount = -1;
        public static bool mExitOnConnection = false;
        /// <summary>
        /// Process exit code: cancel paths set 0, and LaunchSystemBackup's OK button sets 1 or 2
        /// before exiting with it.
        /// </summary>
        public static int mReturnCode = 1;
        public bool mPromptForPassword = false;
        /// <summary>
        /// Set after the service was asked to enable a disabled drive (/L 0), so that cancelling
        /// the password prompt can send /L 1 through ProtectDrive.
        /// </summary>
        public static bool mDriveWasDisabled = false;
        /// <summary>
        /// Filled by the job constructor; ProtectDrive and LaunchSystemBackup's cancel read its
        /// alternateString, so they need this lookup to have found a device.
        /// </summary>
        public static BackupUtilities.DeviceList.BackupDevice mTargetDevice = null;

        public delegate void ShowHideDelegate(bool show);
        /// <summary>
        /// Static, so every handler added here stays attached for the life of the process;
        /// btnCancel_Click raises it with false to hide the main window.
        /// </summary>
        public static event ShowHideDelegate ShowWindowCallback;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectDevice(Guid jobGuid, bool exitOnConnect, Logging log)
        {
            mJobGuid = jobGuid;
            mExitOnConnection = exitOnConnect;
            mLog = log;

            ShowWindowCallback += new ShowHideDelegate((Application.Current.MainWindow as MainWindow).ShowWindow);

            // Up to 20 failed attempts with a 500 ms pause before each, about ten seconds in all.
            // A successful connect adds one more 500 ms pause and then ends the loop.
            int attempts = 20;
            while (!mServicePipe.Connected && attempts > 0)
            {
                System.Threading.Thread.Sleep(500);
                mServicePipe.Connect();
                if (mServicePipe.Connected)
                {
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    attempts--;
                }
            }

            // Without a connection the constructor just returns: no message handler is attached
            // and no device check runs.
            if (!mServicePipe.Connected)
            {
                mLog.LogError("ConnectDevice: Service connection failed");
                return;
            }

            // Subscribed before any request is sent, so the TargetStatusDone and
            // EncryptUnlockVolumesDone replies triggered below are not missed.
            mServicePipe.MessageFromServer += new BackupUtilities.PipeClient.MessageReceivedFromServer(MessageReceived);

            BackupUtilities.DeviceList dev = new BackupUtilities.DeviceList(false, log);
            bool vhdBackup = false;
            bool vhdTargetNotConnected = false;
            try
            {
                vhdBackup = BackupUtilities.BackupConfig.Instance[mJobGuid].Schedule.IsVhdSystemBackup;
                mTargetSig = vhdBackup ? BackupUtilities.BackupConfig.Instance[mJobGuid].VhdHost : BackupUtilities.BackupConfig.Instance[mJobGuid].targetSigniture;
                mTargetDevice = dev[mTargetSig];
            }
            catch (Exception ex)
            {
                mLog.LogError("ConnectDevice: Exception error=" + ex.Message);
                // Any exception while reading the job config or looking up the device ends the
                // process with exit code 1.
                Environment.Exit(1);
            }
            // Counts as a VHD target that is not connected when no device matched and the job's
            // target signature equals this fixed value; this skips the not-connected handling
            // below and moves on to the lock or launch checks.
            vhdTargetNotConnected = (mTargetDevice == null && BackupUtilities.BackupConfig.Instance[mJobGuid].targetSigniture == "0x87654321");

            System.Threading.Thread.Sleep(500);
            mLog.LogText("LaunchSystemBackup: BitLocker status=" + BackupUtilities.BackupConfig.Instance.ConfigBitLockerStatus);

            if ((mTargetDevice == null) || ((mTargetDevice.IsDeviceConnected == false)))
            {
                if (vhdTargetNotConnected == false)
                {
                    // launched by task scheduler
                    if ((MainWindow.mLaunchedByScheduler == true))
                    {
                        // Scheduled runs do not wait for the device. An error report is written,
                        // flagged incremental when either incremental option is set, and the
                        // process exits with 0.
                        BackupUtilities.BackupUtil.CreateErrorReport(BackupUtilities.ErrorCodes.ERROR_DEVICE_NOT_CONNECTED, mJobGuid, MainWindow.mIncrementalDataBackup || MainWindow.mIncrementalSysBackup, true, mLog);
                        Environment.Exit(0);
                        return;
                    }
                    else if (mTargetDevice == null)
                    {
                        // Interactive launch with no matching device at all: the user is told and
                        // the process exits.
                        MessageBox.Show("Unknown backup device.\r\n\r\nPlease check the status of this backup job.", Shared.SkinSettingsAccess.ProductName);
                        Environment.Exit(0);
                        return;
                    }

                    mLog.LogText("LaunchSystemBackup: Device not connected");

                    // The device is known but disconnected, so the waiting control is shown and
                    // the poll timer started in Initialize carries the flow on.
                    Initialize();
                    this.Visibility = Visibility.Visible;
                    mMainWin.Visibility = Visibility.Visible;
                    mMainWin.Show();
                    return;
                }
            }

            // A disabled device is enabled by sending TargetStatus with /L 0; the service's
            // TargetStatusDone reply, handled in MessageReceived, then goes on to unlock or
            // launch.
            if ((vhdTargetNotConnected == false) && (mTargetDevice.disableDevice == 1))
            {
                mLog.LogText("LaunchSystemBackup: Device disabled");

                mDriveWasDisabled = true;
                PipeServer.MessageStruct stateMsg = new PipeServer.MessageStruct();
                stateMsg.id = PipeServer.MessageFlag.TargetStatus;
                stateMsg.message = "/L 0 /T " + mTargetDevice.alternateString;
                mServicePipe.SendMessage(stateMsg);
                mLog.LogText("LaunchSystemBackup: SendMessage=TargetStatus");
            }
            else if ((MainWindow.mLaunchedByScheduler == true) && (BackupUtilities.BackupConfig.Instance.BitLockerLocked == true))
            {
                // Scheduled run with a locked volume: UnlockDrive sends the password, and the
                // EncryptUnlockVolumesDone reply continues the run.
                mLog.LogText("LaunchSystemBackup: Device locked");
                UnlockDrive();
            }
            else
            {
                // Queued at Background priority, so the page is built only after this constructor
                // has returned and the dispatcher is free.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (ThreadStart)delegate
                {
                    mLog.LogText("LaunchSystemBackup: Device ok");
                    LaunchBackupWindow(false);
                    return;
                });
            }
        }

        /// <summary>
        /// Allow a call from the settings UI
        /// </summary>
        /// <param name="targetSig"></param>
        /// <param name="exitOnConnect"></param>
        /// <param name="log"></param>
        public ConnectDevice(string targetSig, bool exitOnConnect, Logging log)
        {
            // Settings-UI entry: no pipe connection or device lookup, mJobGuid stays empty, and
            // polling starts straight away.
            mTargetSig = targetSig;
            mExitOnConnection = exitOnConnect;
            mLog = log;

            Initialize();
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public void Initialize()
        {
            // start a thread for the close autoplay window process
            CloseAutoPlay.StartClosePopupThread();

            InitializeComponent();

            ConnectSourceDrive connectDrive = new ConnectSourceDrive(mTargetSig, mLog);
            // Static event: HideControl of this instance is called when the poll sees the device.
            ConnectSourceDrive.HideCallerWindow += new ConnectSourceDrive.HideCallerDelegate(HideControl);
            // Due time 0 runs the first poll at once, then every 5000 ms on a thread-pool thread
            // rather than the UI thread.
            mConnectTimer = new System.Threading.Timer(new TimerCallback(connectDrive.PollForDeviceConnection), null, 0, 5000);
        }

        /// <summary>
        /// Launch the backup window
        /// </summary>
        public void LaunchBackupWindow(bool adjustWindowPosition)
        {
            // With BitLocker enabled, PasswordPrompt runs synchronously. Exit code 0 is taken as a
            // cancel: it re-protects a drive enabled earlier by this process and then exits.
            if (BackupUtilities.BackupConfig.Instance.BitLockerEnabled == true)
            {
                mLog.LogText("LaunchSystemBackup: Launch PasswordPrompt");
                Process pp = new Process();
                pp.StartInfo.FileName = "PasswordPrompt.exe";
                pp.StartInfo.Arguments = "/LockStatus";
                pp.StartInfo.WorkingDirectory = System.Environment.CurrentDirectory;
                pp.Start();
                pp.WaitForExit();

                // user cancelled password prompt
                if (pp.ExitCode == 0)
                {
                    if (mDriveWasDisabled == true)
                    {
                        ProtectDrive();
                    }
                    Environment.Exit(0);
                }
            }

            // Scheduled runs hand the job to BackupSettings and exit. The flag is " /FULL"
            // whenever data backup is not incremental, whatever the system setting; " /FullSystem"
            // when data is incremental but system is not; and nothing when both are incremental.
            if (MainWindow.mLaunchedByScheduler == true)
            {
                string incrementalDataFlag = "";
                if (MainWindow.mIncrementalDataBackup == false)
                {
                    incrementalDataFlag = " /FULL";
                }
                else if (MainWindow.mIncrementalSysBackup == false)
                {
                    incrementalDataFlag = " /FullSystem";
                }

                mLog.LogText("LaunchSystemBackup: Launch BackupSettings");
                Process backupSet = new Process();
                backupSet.StartInfo.FileName = "BackupSettings.exe";
                backupSet.StartInfo.Arguments = "/GUID " + mJobGuid + " /TASKSCHEDULER" + incrementalDataFlag;
                backupSet.StartInfo.WorkingDirectory = System.Environment.CurrentDirectory;
                backupSet.Start();
                Environment.Exit(0);
            }
            else
            {
                // need to restart the close autoplay deselect window thread if this is for On Connect type backup
                CloseAutoPlay.StartClosePopupThread(10000);

                if (adjustWindowPosition == true)
                {
                    // Keeps the window centred while it widens to 680: a current width of 500
                    // moves Left by (680-500)/2 = 90 to the left. Top is shifted the same way
                    // against a height of 450.
                    mMainWin.Left -= (680 - mMainWin.Width) / 2;
                    mMainWin.Top -= (450 - mMainWin.Height) / 2;
                }

                mMainWin.Width = 680;
                mMainWin.MinWidth = 680;
                mMainWin.MaxWidth = 680;
                mMainWin.Topmost = true;

                // Data jobs get LaunchDataBackup and all others LaunchSystemBackup; either page
                // goes into row 1 of the main grid.
                if (BackupUtilities.BackupConfig.Instance[mJobGuid].Schedule.IsDataBackup == true)
                {
                    mDataPage = new LaunchDataBackup(mJobGuid, BackupUtilities.BackupConfig.Instance[mJobGuid].JobName);
                    Grid.SetRow(mDataPage, 1);
                    mMainWin.MainGrid.Children.Add(mDataPage);
                }
                else
                {
                    mSystemBackupPage = new LaunchSystemBackup(mJobGuid);
                    Grid.SetRow(mSystemBackupPage, 1);
                    mMainWin.MainGrid.Children.Add(mSystemBackupPage);
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window is hidden first. Then, once the dispatcher is idle, the pipe is
                // closed, there is a 1.5 s wait, and the process exits with 0.
                if (ShowWindowCallback != null) ShowWindowCallback.Invoke(false);
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (ThreadStart)delegate
                {
                    mServicePipe.ClosePipe();
                    System.Threading.Thread.Sleep(1500);
                    mReturnCode = 0;
                    Environment.Exit(mReturnCode);
                    return;
                });
            }
            catch (Exception ex)
            {
                mLog.LogError("btnCancel_Click: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Hide the UC and exit
        /// </summary>
        private void HideControl()
        {
            // need to hide the connect window or the unc will not be called
            if (mExitOnConnection == true)
            {
                // Called from the poll timer thread, so UI work is marshalled. With
                // exit-on-connection the window is hidden, and a 5000 ms one-off timer calls
                // ExitWindow, which exits with 1.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, (ThreadStart)delegate
                {
                    mMainWin.Visibility = Visibility.Hidden;
                    return;
                });

                System.Timers.Timer t = new System.Timers.Timer();
                t.Interval = 5000f;
                t.Elapsed += new System.Timers.ElapsedEventHandler(ExitWindow);
                t.Enabled = true;
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, (ThreadStart)delegate
                {
                    // Otherwise the backup page is launched, with the position adjustment, since
                    // the window may have been shown at its smaller size.
                    LaunchBackupWindow(true);
                    return;
                });
            }
        }

        /// <summary>
        /// Call to exit the window and the app. Waits for the window to close then calls Application shutdown
        /// </summary>
        public static void ExitWindow(System.Object myObject, EventArgs myEventArgs)
        {
            // Raised from a System.Timers thread, so the exit is queued onto the UI dispatcher at
            // Send priority.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, (ThreadStart)delegate
            {
                Environment.Exit(1);
                return;
            });
        }

        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            // Copies exactly SizeOf bytes from the start of the raw message into unmanaged memory
            // and marshals them into the struct. Marshal.Copy throws if the message is shorter
            // than that size.
            int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(message, 0, ptr, size);
            PipeServer.MessageStruct sm = (PipeServer.MessageStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.MessageStruct));
            Marshal.FreeHGlobal(ptr);
            return sm;
        }

        public void UnlockDrive()
        {
            // Decrypts the stored BitLocker string, with the assembly's company attribute as the
            // password, and sends it quoted after /ENCPASS with inner quotes doubled: a"b is sent
            // as "a""b".
            if (BackupUtilities.BackupConfig.Instance.BitLockerString != string.Empty)
            {
                int offset = 0;
                string companyName = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;
                string decKey = BackupUtilities.AESThenHMAC.SimpleDecryptWithPassword(BackupUtilities.BackupConfig.Instance.BitLockerString, companyName, offset);
                PipeServer.MessageStruct stateMsg = new PipeServer.MessageStruct();
                stateMsg.id = PipeServer.MessageFlag.EncryptUnlockVolumes;
                stateMsg.message = "/ENCPASS " + "\"" + decKey.Replace("\"", "\"\"") + "\"";
                mServicePipe.SendMessage(stateMsg);

                mLog.LogText("MessageReceived=EncryptUnlockVolumes");
            }
            else
            {
                // With no stored string there is nothing to unlock with: the target is
                // re-protected, an invalid-password report is written, and the process exits with
                // 0 once the dispatcher is idle.
                ProtectDrive();

                BackupUtilities.BackupUtil.CreateErrorReport(BackupUtilities.ErrorCodes.ERROR_INVALID_PASSWORD, mJobGuid, true, true, mLog);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (ThreadStart)delegate
                {
                    mReturnCode = 0;
                    Environment.Exit(mReturnCode);
                    return;
                });
            }
        }

        public void ProtectDrive()
        {
            PipeServer.MessageStruct stateMsg = new PipeServer.MessageStruct();
            stateMsg.id = PipeServer.MessageFlag.TargetStatus;
            // /L 1 is the counterpart of the /L 0 sent when a disabled drive was found. It needs
            // mTargetDevice to have been set by the job constructor.
            stateMsg.message = "/L 1 /T " + mTargetDevice.alternateString;
            mServicePipe.SendMessage(stateMsg);
            mLog.LogText("ProtectDrive: SendMessage=TargetStatus");
        }

        /// <summary>
        /// Dispatches on the first byte of the raw message, which holds the message flag.
        /// Exceptions from any branch are only logged.
        /// </summary>
        public void MessageReceived(byte[] message)
        {
            try
            {
                // incremental backup size totals done
                if (message[0] == (byte)PipeServer.MessageFlag.IncrementalSystemTotalDone)
                {
                    mLog.LogText("MessageReceived=IncrementalSystemTotalDone");
                    PipeServer.MessageStruct sm = GetServerMessage(message);
                    System.Threading.Thread.Sleep(300);
                    // The totals string goes to the system backup page, which must already have
                    // been created by LaunchBackupWindow.
                    mSystemBackupPage.GetIncrementalSystemTotals(sm.message);
                }
                // TargetStatusDone
                else if (message[0] == (byte)PipeServer.MessageFlag.TargetStatusDone)
                {
                    // Runs on the dispatcher once it is idle, and repeats the constructor's
                    // choice: unlock a locked volume on a scheduled run, or else launch the backup
                    // page.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (ThreadStart)delegate
                    {
                        mLog.LogText("MessageReceived=TargetStatusDone");
                        mLog.LogText("MessageReceived: BitLocker status=" + BackupUtilities.BackupConfig.Instance.ConfigBitLockerStatus);

                        if ((MainWindow.mLaunchedByScheduler == true) && (BackupUtilities.BackupConfig.Instance.BitLockerLocked == true))
                        {
                            UnlockDrive();
                        }
                        else
                        {
                            LaunchBackupWindow(false);
                        }
                        return;
                    });
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptUnlockVolumesDone)
                {
                    mLog.LogText("MessageReceived=EncryptUnlockVolumesDone");
                    PipeServer.MessageStruct sm = GetServerMessage(message);

                    // flag is returned as a byte
                    uint lock_state = Convert.ToUInt32(sm.message.Substring(0, 1));
                    // Only the first character of the reply is parsed. Any value other than 1
                    // writes an invalid-password report, yet the scheduled launch below still
                    // runs.
                    if (lock_state != 1)
                    {
                        BackupUtilities.BackupUtil.CreateErrorReport(BackupUtilities.ErrorCodes.ERROR_INVALID_PASSWORD, mJobGuid, true, true, mLog);
                    }

                    // launch the settings window as hidden so the scheduled job will run
                    if ((MainWindow.mLaunchedByScheduler == true) && (BackupUtilities.BackupConfig.Instance.BitLockerString != string.Empty))
                    {
                        // Same flag selection as in LaunchBackupWindow: " /FULL" if data backup is
                        // not incremental, else " /FullSystem" if system backup is not.
                        string incrementalDataFlag = "";
                        if (MainWindow.mIncrementalDataBackup == false)
                        {
                            incrementalDataFlag = " /FULL";
                        }
                        else if (MainWindow.mIncrementalSysBackup == false)
                        {
                            incrementalDataFlag = " /FullSystem";
                        }

                        mLog.LogText("LaunchSystemBackup: Launch BackupSettings");
                        Process backupSet = new Process();
                        backupSet.StartInfo.FileName = "BackupSettings.exe";
                        backupSet.StartInfo.Arguments = "/GUID " + mJobGuid + " /TASKSCHEDULER" + incrementalDataFlag;
                        backupSet.StartInfo.WorkingDirectory = System.Environment.CurrentDirectory;
                        backupSet.Start();
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("MessageReceived: Exception error=" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Polling callback for ConnectDevice's timer; it tells the waiting control when the awaited
    /// device has appeared.
    /// </summary>
    internal class ConnectSourceDrive
    {
        private Logging mLog;
        private string mTargetSig = string.Empty;
        public static event HideCallerDelegate HideCallerWindow;
        public delegate void HideCallerDelegate();

        public ConnectSourceDrive(string targetSig, Logging log)
        {
            mTargetSig = targetSig;
            mLog = log;
        }

        /// <summary>
        /// Checks to see if the device was connected or not
        /// </summary>
        public void PollForDeviceConnection(Object stateInfo)
        {
            try
            {
                // A fresh device list is built on every tick, so the connection state is current
                // each time.
                BackupUtilities.DeviceList deviceList = new BackupUtilities.DeviceList(true, false, mLog);

                if (ConnectDevice.mInitialDevCount == -1)
                {
                    ConnectDevice.mInitialDevCount = (int)deviceList.ConnectedCount;
                }

                // With no signature, any change from the baseline count counts as a connection,
                // whether a device was added or removed: a baseline of 3 and a count of 4 triggers
                // it. With a signature, only that device being connected triggers it.
                if (((mTargetSig == string.Empty) && (ConnectDevice.mInitialDevCount != deviceList.ConnectedCount)) ||
                    ((mTargetSig != string.Empty) && (deviceList[mTargetSig].IsDeviceConnected == true)))
                {
                    // The timer is disposed before the event is raised so that no further ticks
                    // start the handling again.
                    ConnectDevice.mConnectTimer.Dispose();
                    HideCallerWindow();
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("PollForDeviceConnection: mConnectOnly section exception error=" + ex.Message);
            }
        }
    }
}
