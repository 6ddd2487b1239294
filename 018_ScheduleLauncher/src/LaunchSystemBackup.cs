/*
 * Offers a choice between an incremental and a full system backup for one job, then hands the
 * chosen run to BackupSettings. The constructor sets the title from how the program was launched
 * and fast-tracks VHD jobs to full-system only. It also disables the incremental option when no
 * backup device or partition list file is found, and asks the service for incremental totals over
 * ConnectDevice's pipe. ConnectDevice.MessageReceived passes the reply to
 * GetIncrementalSystemTotals, which fills in the counts, page state and window height. OK and
 * Cancel end the process with ConnectDevice.mReturnCode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using BackupUtilities;

namespace ScheduleLauncher
{
    /// <summary>
    /// Interaction logic for LaunchSystemBackup.xaml
    /// </summary>
    public partial class LaunchSystemBackup : BaseBackup
    {
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// Window height when both options are offered or only full system is available; set in the
        /// constructor.
        /// </summary>
        uint MainHeightFull;
        /// <summary>
        /// Fixed height used for the incremental view and for the no-changes state.
        /// </summary>
        uint MainHeightInc;

        private bool FullSystemOnly { get; set; } 
        private string mVhdPathFromVhdList = string.Empty;
        private string mvhdPath = string.Empty;
        private string mTargetSignature = string.Empty;
        public System.Collections.IDictionary mVhdExclusions = new Dictionary<char, UInt64>();

        public LaunchSystemBackup(Guid jobGuid)
        {
            try
            {
                mJobGuid = jobGuid;

                CheckActivation();

                InitializeComponent();

                // The main window stays hidden until the totals reply arrives, or until the VHD
                // fast track shows it.
                mMainWin.Hide();

                if ((MainWindow.mLaunchedBySettings == true) || (MainWindow.mLaunchedByMonitor == true))
                {
                    tbTitle.Text = ScheduleLauncher.Resources.LauncherStrings.Title_LaunchBackup;
                    tbTitle.FontSize = 24;
                    tbTitle.TextAlignment = TextAlignment.Left;
                }
                else
                {
                    tbTitle.Text = ScheduleLauncher.Resources.LauncherStrings.Title_OnConnect;
                    tbTitle.TextAlignment = TextAlignment.Left;
                }

                // normal backup if mBackupConfig is null
                bool VhdBackup = mBackupConfig[mJobGuid] == null ? false : mBackupConfig[mJobGuid].Schedule.IsVhdSystemBackup;
                FullSystemOnly = VhdBackup;
                // 385 when only the full-system option is shown, 492 when both options are shown.
                MainHeightFull = (uint)(FullSystemOnly ? 385 : 492);
                MainHeightInc = 430;
                DataContext = FullSystemOnly ? PageState.FullSystem : PageState.BothOptions;

                // VHD Backup fast track
                if (FullSystemOnly)
                {
                    radioFullSys_Click(null, null);
                    // VHD jobs show the window now and never request incremental totals.
                    mMainWin.Show();
                    return;
                }

                BackupUtilities.DeviceList dev = new BackupUtilities.DeviceList(false, mAppLog);

                // With no backup device, or no partition list file for its signature, an
                // incremental backup is not possible, so only full system stays selectable.
                if ((dev.mBackupDevice == null) || (System.IO.File.Exists(Logging.GetPartitionListPath(dev?.mBackupDevice.deviceSignature)) == false))
                {
                    stackIncremental.IsEnabled = false;
                    stackChanges.IsEnabled = false;
                    radioFullSys.IsChecked = true;
                }

                // The reply arrives as IncrementalSystemTotalDone and reaches
                // GetIncrementalSystemTotals through ConnectDevice.MessageReceived.
                PipeServer.MessageStruct stateMsg = new PipeServer.MessageStruct();
                stateMsg.id = PipeServer.MessageFlag.GetIncrementalSystemTotal;
                stateMsg.message = "/GUID " + jobGuid + "";
                ConnectDevice.mServicePipe.SendMessage(stateMsg);
                mAppLog.LogText("LaunchSystemBackup: SendMessage=GetIncrementalSystemTotal");
            }
            catch (Exception ex)
            {
                mAppLog.LogError("LaunchSystemBackup: Guid=" + mJobGuid + " -> Exception Error=" + ex.Message);
                MessageBox.Show(ScheduleLauncher.Resources.LauncherStrings.Errors_ScheduledBackupFailed, Shared.SkinSettingsAccess.ProductName);
                // Any failure during setup shows an error and exits with 0.
                Environment.Exit(0);
            }
        }

        public void GetIncrementalSystemTotals(string msg)
        {
            UInt64 fileTotal = 0;
            UInt64 byteTotal = 0;
            UInt64 totalFolders = 0;

            try
            {
                // remove the first 3 characters of the string
                msg = msg.Remove(0, 3);

                // After the first three characters are dropped, the text must be file count,
                // folder count and byte count separated by single spaces. For example, the
                // remainder "120 8 5242880" gives 120 files, 8 folders and 5242880 bytes. A
                // missing space leaves the page unchanged; a non-number throws and is only logged.
                int i = msg.IndexOf(' ');
                if (i != -1)
                {

                    // get the file count total
                    fileTotal = Convert.ToUInt64(msg.Substring(0, i));
                    mAppLog.LogText("SetBackupDisplayFileAndByteTotals: File total=  " + fileTotal.ToString("n0"));

                    // get rid of the attached string and get the byte count total
                    msg = msg.Remove(0, i + 1);
                    i = msg.IndexOf(' ');
                    if (i != -1)
                    {
                        totalFolders = Convert.ToUInt64(msg.Substring(0, i));
                        mAppLog.LogText("SetBackupDisplayFileAndByteTotals: Folder total=" + totalFolders.ToString("n0"));

                        msg = msg.Remove(0, i + 1);
                        byteTotal = Convert.ToUInt64(msg);
                        mAppLog.LogText("SetBackupDisplayFileAndByteTotals: Byte total=  " + byteTotal.ToString("n0"));

                        // The reply may come from the pipe's thread, so the UI update is queued on
                        // the dispatcher at Send priority.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, (ThreadStart)delegate
                        {
                            // The "#,#" format gives an empty string for zero, so zero is written
                            // as "0" explicitly.
                            tbIncFileCount.Text = fileTotal == 0ul ? "0" : fileTotal.ToString("#,#");
                            tbIncFileTotal.Text = BackupUtilities.ExtensionMethods.ToFileSize(byteTotal);
                            mMainWin.Show();

                            // hide the buttons and checkboxes that are associated with the
                            // incremental backup if there are no files for an incremental backup
                            if (fileTotal == 0)
                            {
                                // Zero changed files means an incremental backup would be empty:
                                // the page switches to NoChanges and the window is locked to the
                                // incremental height.
                                DataContext = PageState.NoChanges;
                                radioFullSys_Click(null, null);
                                mAppLog.LogError("GetIncrementalSystemTotals: incremental backup totals=0");
                                Application.Current.MainWindow.MaxHeight = MainHeightInc;
                                Application.Current.MainWindow.MinHeight = MainHeightInc;
                                Application.Current.MainWindow.Height = MainHeightInc;
                            }
                            else
                            {
                                radioIncremental_Click(null, null);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("GetIncrementalSystemTotals: Guid=" + mJobGuid + " -> Exception Error=" + ex.Message);
            }
        }

        private void controlIncremental_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the surrounding control checks the radio button and then applies the same
            // layout as clicking the button directly.
            radioIncremental.IsChecked = true;
            radioIncremental_Click(null, null);
        }

        private void controlFullSys_Click(object sender, RoutedEventArgs e)
        {
            radioFullSys.IsChecked = true;
            radioFullSys_Click(null, null);
        }

        private void radioIncremental_Click(object sender, RoutedEventArgs e)
        {
            // Min, Max and Height are all set, so the window is fixed at 430 and cannot be
            // resized.
            Application.Current.MainWindow.MaxHeight = MainHeightInc;
            Application.Current.MainWindow.MinHeight = MainHeightInc;
            Application.Current.MainWindow.Height = MainHeightInc;
        }

        private void radioFullSys_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (radioFullSys.IsChecked == true && mBackupConfig[mJobGuid] != null)
            {
                BackupUtilities.DeviceList.BackupDevice dev = new BackupUtilities.DeviceList(false, mAppLog)[mBackupConfig[mJobGuid].targetSigniture];
            }

            // The window is hidden before the process exits below.
            BaseBackup.ShowWindow(false);

            // A Settings UI instance is running, so we need just run Backup with optional FullSystem flag
            if (BackupUtilities.BackupUtil.IsProcessRunning("BackupSettings"))
            {
                // When BackupSettings is already running, no new process is started; the choice is
                // passed back only as the exit code, 2 for full system and 1 for incremental.
                ConnectDevice.mReturnCode = radioFullSys.IsChecked == true ? 2 : 1;
            }

            // A Settings UI instance is NOT running
            else
            {
                // Otherwise BackupSettings is started with the job GUID, plus /FullSystem when
                // full system is chosen, and the exit code is 1.
                Process backupSettings = new Process
                {
                    StartInfo =
                    {
                        FileName = "BackupSettings",
                        Arguments = radioFullSys.IsChecked == true ? "/GUID " + mJobGuid + " /FullSystem" : "/GUID " + mJobGuid
                    }
                };

                backupSettings.Start();

                mAppLog.LogText("btnOK_Click: Backup launched successfully");

                ConnectDevice.mReturnCode = 1;
            }

            Environment.Exit(ConnectDevice.mReturnCode);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Jobs with ransomware protection re-protect the target (/L 1) before cancelling; this
            // uses the device stored by ConnectDevice.
            if (mBackupConfig[mJobGuid]?.Schedule.IsRansomwareProtection ?? false)
            {
                PipeServer.MessageStruct stateMsg = new PipeServer.MessageStruct();
                stateMsg.id = PipeServer.MessageFlag.TargetStatus;
                stateMsg.message = "/L 1 /T " + ConnectDevice.mTargetDevice.alternateString;
                ConnectDevice.mServicePipe.SendMessage(stateMsg);
                mAppLog.LogText("btnCancel_Click: SendMessage=TargetStatus");
            }

            mAppLog.LogText("LaunchSystemBackup::btnCancel_Click: Scheduled backup cancelled by user");

            try
            {
                BaseBackup.ShowWindow(false);
                // Same shutdown sequence as ConnectDevice's cancel: once the dispatcher is idle,
                // close the pipe, wait 1.5 s, and exit with 0.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (ThreadStart)delegate
                {
                    // kill the server pipe thread
                    ConnectDevice.mServicePipe.ClosePipe();
                    System.Threading.Thread.Sleep(1500);
                    ConnectDevice.mReturnCode = 0;
                    Environment.Exit(ConnectDevice.mReturnCode);
                });
            }
            catch (Exception ex)
            {
                mAppLog.LogError("LaunchSystemBackup::btnCancel_Click: Exception error=" + ex.Message);
            }
        }
    }
}
