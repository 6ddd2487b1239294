/*
 * Shows a prompt asking whether to start a backup for one job and sizes the main window for either
 * an incremental or a full run. The constructor reads the job's pending file totals from the
 * schedule database: zero files selects the full layout, any other count selects the incremental
 * one. OK hands the choice on. If a BackupSettings process is already running, the choice goes out
 * through a flag-valued exit code. Otherwise BackupSettings is started with command-line
 * arguments. Cancel may first report target status over the service pipe, then closes the pipe and
 * exits with 0 at idle priority.
 */
using ScheduleLauncher.Resources;
using Shared;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using BackupUtilities;
using SqlItemQueue;

namespace ScheduleLauncher
{
    public partial class LaunchDataBackup : BaseBackup
    {
        /// <summary>
        /// Window heights for the full layout and the shorter incremental layout; setting
        /// MinHeight, MaxHeight and Height to one value fixes the window at that height.
        /// </summary>
        private uint MainHeightFull = 455;
        private uint MainHeightInc = 410;
        private SqlItemQueue.SQLiteFiles mDbSchedule;
        /// <summary>
        /// Resolved once, when the type is first used, so it refers to whichever window is the
        /// application's main window at that moment.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        public LaunchDataBackup(Guid jobGuid, string jobName)
        {
            try
            {
                mJobGuid = jobGuid;
                CheckActivation();
                InitializeComponent();

                // The main window stays hidden while totals are read and is shown again once the
                // read finishes, including when it throws.
                mMainWin.Hide();
                // Launches from settings or the monitor get a neutral title; any other launch is
                // treated as a device connection.
                if (MainWindow.mLaunchedBySettings || MainWindow.mLaunchedByMonitor)
                {
                    tbTitle.Text = "Options for Launching a Backup";
                    tbTitle.FontSize = 24;
                    tbTitle.TextAlignment = System.Windows.TextAlignment.Left;
                }
                else
                {
                    tbTitle.Text = "You just connected your backup device.\r\nWould you like to launch a backup?";
                    tbTitle.TextAlignment = System.Windows.TextAlignment.Left;
                }

                // A failure while reading totals is only logged and leaves the dialog usable. A
                // failure anywhere else in the constructor reaches the outer catch and ends the
                // process with code 1.
                try
                {
                    uint fileCount = 0;
                    ulong fileSize = 0;
                    uint fileStart = 0;
             
                    mDbSchedule = new SqlItemQueue.SQLiteFiles(SqlItemQueue.SqlDatabaseType.SqlSchedule, BaseBackup.mAppLog);
                    // The three counters start at zero and are filled through ref parameters.
                    mDbSchedule.GetFileTotalsForJob(mJobGuid, ref fileCount, ref fileSize, ref fileStart);
                    
                    // The "#,#" format turns 0 into an empty string, hence the explicit "0"; 12345
                    // becomes "12,345" with a comma group separator.
                    tbIncFileCount.Text = (fileCount > 0) ? fileCount.ToString("#,#") : "0";
                    tbIncFileTotal.Text = fileSize.ToFileSize();
                    // The click handlers ignore their arguments, so they are called directly with
                    // nulls just to apply the matching window height.
                    if (fileCount == 0)
                    {
                        DataContext = 1;
                        radioFullSys_Click(null, null);
                        mAppLog.LogError("LaunchSystemBackup: incremental backup totals=0");
                    }
                    else
                    {
                        radioIncremental_Click(null, null);
                    }
                    mMainWin.Show();
                }
                catch (Exception ex)
                {
                    mAppLog.LogError("LaunchSystemBackup: Exception error retrieving incremental backup totals=" + ex.Message);
                    mMainWin.Show();
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("LaunchDataBackup: Guid=" + mJobGuid + " -> Exception Error=" + ex.Message);
                MessageBox.Show(LauncherStrings.Errors_ScheduledBackupFailed, SkinSettingsAccess.ProductName);
                Environment.Exit(1);
            }
        }

        private void radioIncremental_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.MaxHeight = MainHeightInc;
            Application.Current.MainWindow.MinHeight = MainHeightInc;
            Application.Current.MainWindow.Height = MainHeightInc;
        }

        private void radioFullSys_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.MaxHeight = MainHeightFull;
            Application.Current.MainWindow.MinHeight = MainHeightFull;
            Application.Current.MainWindow.Height = MainHeightFull;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(false);
            LauncherExitCodeOptions exitCode;
            // When BackupSettings is already running, no second instance is started; the choice is
            // returned as this process's exit code, e.g. full with purge gives FullBackup |
            // PurgeVersions.
            if (BackupUtilities.BackupUtil.IsProcessRunning("BackupSettings"))
            {
                exitCode = (radioFullData.IsChecked == true)
                    ? LauncherExitCodeOptions.FullBackup
                    : LauncherExitCodeOptions.Normal;
                if (tsVersions.IsChecked == true)
                {
                    exitCode |= LauncherExitCodeOptions.PurgeVersions;
                }
                Environment.Exit((int)exitCode);
                return;
            }

            Process process = new Process();
            process.StartInfo.FileName = "BackupSettings";
            // Example arguments: full with purge gives "/GUID <guid> /FULL /PurgeVersions";
            // incremental without purge gives just "/GUID <guid>".
            process.StartInfo.Arguments =  (radioFullData.IsChecked == true)
                ? "/GUID " + mJobGuid.ToString() + " /FULL"
                : "/GUID " + mJobGuid.ToString();
            process.StartInfo.Arguments += (tsVersions.IsChecked == true)
                ? " /PurgeVersions"
                : "";
            process.Start();
            mAppLog.LogText("LaunchDataBackup::btnOK_Click: Backup launched successfully");
            Environment.Exit(1);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // A null configuration entry for the job counts as no ransomware protection, so no
            // status message is sent.
            bool isRansomwareProtection = mBackupConfig[mJobGuid]?.Schedule.IsRansomwareProtection ?? false;
            if (isRansomwareProtection)
            {
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.TargetStatus;
                message.message = "/L 1 /T " + ConnectDevice.mTargetDevice.alternateString;
                ConnectDevice.mServicePipe.SendMessage(message);
                mAppLog.LogText("btnCancel_Click: SendMessage=TargetStatus");
            }

            mAppLog.LogText("LaunchDataBackup::btnCancel_Click: Scheduled backup cancelled by user");
            try
            {
                ShowWindow(false);
                // Work queued at ApplicationIdle runs after pending input and rendering, so the
                // window hide is processed before the pipe closes; the 1.5 second pause then
                // precedes the exit with code 0.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    new ThreadStart(() =>
                    {
                        ConnectDevice.mServicePipe.ClosePipe();
                        Thread.Sleep(1500);
                        ConnectDevice.mReturnCode = 0;
                        Environment.Exit(ConnectDevice.mReturnCode);
                    }));
            }
            catch (Exception ex)
            {
                mAppLog.LogError("LaunchDataBackup: Exception error=" + ex.Message);
            }
        }
    }
}
