/*
 * Asks the backup service to remove backup schedules and ends the process when the service replies
 * or after a fixed wait. If no BackupServer process is running, BackupServer.exe is started hidden
 * with /uninstaller. The service pipe is then polled until it connects, and the process exits with
 * 1 if it never does. Once connected, MessageReceived is subscribed, an Uninstall message is sent,
 * and a 10-second timer is started. Whichever comes first, an UninstallDone reply or the timer
 * tick, exits the process with code 1.
 */
using System;
using Shared;
using ScheduleLauncher.Resources;
using System.Diagnostics;
using BackupUtilities;
using System.Windows.Threading;

namespace ScheduleLauncher
{
    internal class RemoveBackupSchedules
    {
        private static Logging mAppLog = new Logging(Logging.LogFile.Setup);
        /// <summary>
        /// Seconds the timer waits before exiting when no UninstallDone reply has arrived.
        /// </summary>
        private const int mUninstallWait = 10;
        /// <summary>
        /// Static, so the instance method that connects and sends and the static reply handler
        /// share one pipe.
        /// </summary>
        private static BackupUtilities.PipeClient mServicePipe = new BackupUtilities.PipeClient(BackupUtilities.PipeAccess.Service, Logging.LogFile.Setup);

        /// <summary>
        /// Connects to the backup service and asks it to remove the backup schedules
        /// </summary>
        public void ConnectToServiceAndRemoveBackupSchedules()
        {
            try
            {
                if (!BackupUtil.IsProcessRunning("BackupServer"))
                {
                    Process uninstaller = new Process();
                    // Both the executable path and the working directory come from the application
                    // folder returned by GetAppPath(false).
                    uninstaller.StartInfo.FileName = Logging.GetAppPath(false) + @"\BackupServer.exe";
                    uninstaller.StartInfo.Arguments = "/uninstaller";
                    uninstaller.StartInfo.WorkingDirectory = Logging.GetAppPath(false);
                    uninstaller.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    uninstaller.Start();
                    mAppLog.LogText("ConnectToServiceAndRemoveBackupSchedules: Server launch required");
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("ConnectToServiceAndRemoveBackupSchedules: Server launch exception error=" + ex.Message);
            }

            try
            {
                // Each failed attempt costs 500 ms and one retry, so up to 20 failed attempts
                // (about 10 seconds of sleeps) are made. A successful connect adds a further 500
                // ms pause, after which the loop ends because Connected is true.
                int retry = 20;
                while (!mServicePipe.Connected && retry > 0)
                {
                    System.Threading.Thread.Sleep(500);
                    mServicePipe.Connect();
                    if (mServicePipe.Connected)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    else
                    {
                        retry--;
                    }
                }

                if (!mServicePipe.Connected)
                {
                    mAppLog.LogText("ConnectToServiceAndRemoveBackupSchedules: Server failed to connect");
                    Environment.Exit(1);
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("ConnectToServiceAndRemoveBackupSchedules: Connection exception error=" + ex.Message);
            }

            // The handler is attached before the Uninstall message is sent, so a reply to it is
            // handled.
            mServicePipe.MessageFromServer += MessageReceived;

            try
            {
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.Uninstall;
                // Every "@" in the localized display name is replaced with the product name before
                // it is sent as the message text.
                message.message = LauncherStrings.Option_BootMenu_DisplayName.Replace("@", SkinSettingsAccess.ProductName);
                mServicePipe.SendMessage(message);
                mAppLog.LogText("ConnectToServiceAndRemoveBackupSchedules: SendMessage=Uninstall");

                // A DispatcherTimer ticks on the dispatcher of the thread that created it, so the
                // exit on timeout depends on that dispatcher running.
                DispatcherTimer dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                dispatcherTimer.Interval = new TimeSpan(0, 0, mUninstallWait);
                dispatcherTimer.Start();
            }
            catch (Exception ex)
            {
                mAppLog.LogError("ConnectToServiceAndRemoveBackupSchedules: CreateSchedule exception error=" + ex.Message);
            }

            return;
        }

        /// <summary>
        /// Handles the message from the server telling us it's done uninstalling
        /// </summary>
        /// <param name="message">message received</param>
        public static void MessageReceived(byte[] message)
        {
            try
            {
                // The first byte carries the message flag; any other flag is ignored, and an empty
                // array throws and is only logged.
                if ((PipeServer.MessageFlag)message[0] == PipeServer.MessageFlag.UninstallDone)
                {
                    Environment.Exit(1);
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("MessageReceived: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Handles the timer tick to exit the application
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Ends the process on the first tick, so the timer fires at most once.
            Environment.Exit(1);
        }
    }
}
