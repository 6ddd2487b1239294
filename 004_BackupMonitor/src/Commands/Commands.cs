/*
 * Defines the WPF commands behind the monitor's menu, each built on CommandBase with CanExecute
 * always returning true. Most of them simply start a separate executable and return without
 * waiting for it. Two commands work directly with the main window and the shared
 * BackupInProgressMonitor. ToggleSafeModeCommand disables the menu items, stops the status timer
 * and sends a safe-mode request over the service pipe. LaunchScanCommand disables the menu, runs
 * the system scanner and polls with a timer until the scanner's windows close, then restores the
 * saved status and re-enables the menu. ExitCommand ends the process outright.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Security.Principal;
using BackupUtilities;
using System.Timers;
using BackupMonitor;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using BackupMonitor.Resources;
using Shared;
using RestoreData.TreeBrowser.Commands;
namespace Commands
{
    /// <summary>
    /// Opens one of four help targets chosen by the public type field, which must be set before
    /// Execute runs.
    /// </summary>
    public class HelpCommand : CommandBase<HelpCommand>
    {
        public static class HELP_ITEM
        {
            /// <summary>
            /// These values match the literals that Execute compares type against: 1 opens the help
            /// resource, 2 and 3 start helper programs, and 4 falls through to the support
            /// resource.
            /// </summary>
            public const int BACKUP_HELP = 1, ANTIVIRUS_HELP = 2, ABOUT_HELP = 3, CONTACT_HELP = 4;
        }
        /// <summary>
        /// -1 is not one of the HELP_ITEM values, so an unset type reaches the final else and opens
        /// the support resource. Any other unmatched number does the same.
        /// </summary>
        public int type = -1;
        public override void Execute(object parameter)
        {
            // Every exception from these launches, such as a missing program or a missing resource
            // entry, is swallowed by the empty catch. A failed help action therefore shows nothing
            // and logs nothing.
            try
            {
                if (1 == type)
                {
                    // The help target is a string from the skin resource map, passed straight to
                    // Process.Start, which opens it through the shell.
                    Process.Start(Shared.SkinSettingsAccess.resourceMap["StringAppHelp"]);
                }
                else if (2 == type)
                {
                    // This has to executed separately because of elevation concerns.
                    Process process = new Process
                    {
                        StartInfo =
                        {
                            FileName = "MessageWindow.exe",
                            Arguments = "/AntiVirus",
                            WorkingDirectory = Environment.CurrentDirectory
                        }
                    };
                    process.Start();
                }

                else if (3 == type)
                {
                    // This has to executed separately because of elevation concerns.
                    Process process = new Process
                    {
                        StartInfo =
                        {
                            FileName = "AboutBox.exe",
                            WorkingDirectory = Environment.CurrentDirectory
                        }
                    };
                    process.Start();
                }
                else
                {
                    Process.Start(Shared.SkinSettingsAccess.resourceMap["StringAppSupport"]);
                }
            }
            catch (Exception) { }
        }
        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }

    class ToggleSafeModeCommand : CommandBase<ToggleSafeModeCommand>
    {
        private static System.Timers.Timer mStatusTimer;
        private static BackupUtilities.DeviceList mDevList;

        /// <summary>
        /// Sets the wait cursor, then queues the real work on the dispatcher at Send priority, so
        /// it runs ahead of other pending dispatcher work.
        /// </summary>
        public override void Execute(object parameter)
        {
            BackupMonitor.MainWindow mMainWin = Application.Current.MainWindow as BackupMonitor.MainWindow;
            mMainWin.Cursor = Cursors.Wait;

            mDevList = new BackupUtilities.DeviceList(false, false, MainWindow.Inst.mMonitorLog);

            // Launch scan by sending message to windows service.

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(() =>
            {
                mMainWin.menuLaunchScan.IsEnabled = false;
                mMainWin.menuToggleSafeMode.IsEnabled = false;
                mMainWin.menuStartBackup.IsEnabled = false;
                mMainWin.menuStartBackup.Opacity = 0.6;
                mMainWin.menuLaunchScan.Opacity = 0.6;
                mMainWin.menuToggleSafeMode.Opacity = 0.6;
                // Disables the monitor's own status timer so its Elapsed handler stops firing
                // while the request is prepared and sent.
                mMainWin.mBackupMonitor.mStatusTimer.Enabled = false;
                // Setup bios menu selection destination.
                string SrcSig = BackupUtilities.BackupConfig.Instance.OriginalBootSignature;
                // When booting from the Windows menu, the target signature comes from a freshly
                // built device list. From the BIOS menu, the configured original boot signature is
                // used instead.
                if (mMainWin.mBackupMonitor.mBootingBiosMenu == false)
                {
                    var mDevList = new BackupUtilities.DeviceList(false, false, MainWindow.Inst.mMonitorLog);
                    SrcSig = mDevList.mSrcSignature;
                    MainWindow.Inst.mMonitorLog.LogText("ToggleSafeModeCommand: Booting from WinMenu -> Source sig=" + SrcSig);
                }
                else
                    MainWindow.Inst.mMonitorLog.LogText("ToggleSafeModeCommand: Booting from BIOS -> OriginalBootSignature sig=" + SrcSig);

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.ToggleSafeMode;
                // The request is a flag string built in a fixed order, with /Y when SafeModeSet is
                // false and /N when it is true. For example, the Windows menu with safe mode off
                // gives "/W /R /Y /MENU <product> /TARGET <sig>", and the BIOS menu with safe mode
                // on gives "/R /N /MENU <product> /TARGET <sig>".
                message.message = (mMainWin.mBackupMonitor.mBootingBiosMenu == false) ? "/W " : "";
                message.message += "/R ";
                message.message += (mMainWin.mBackupMonitor.SafeModeSet == true) ? "/N " : "/Y ";
                message.message += "/MENU " + Shared.SkinSettingsAccess.ProductName;
                message.message += " /TARGET " + SrcSig;
                BackupMonitor.BackupInProgressMonitor.mServicePipe.SendMessage(message);
            }
            ));
        }

        /// <summary>
        /// Drains the main window's message queue by calling PeekMessage with PM_REMOVE for message
        /// ids 0x200 through 0x20d until none remain. The messages are discarded without being
        /// dispatched.
        /// </summary>
        public static void ClearMouseClickQueue()
        {
            // The cast requires the main window to already have an HWND source; before that,
            // PresentationSource.FromVisual returns null and the Handle access throws.
            HwndSource source = (HwndSource)PresentationSource.FromVisual(Application.Current.MainWindow as MainWindow);
            IntPtr hWnd = source.Handle;
            NativeMethods.Message msg;

            do { } while
            (NativeMethods.PeekMessage(out msg,
                                new HandleRef(source, hWnd), 0x200,
                                0x20d,
                                (uint)NativeMethods.PeekMessageFlags.PM_REMOVE));
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }


    /// <summary>
    /// Runs the system scanner while the menu is locked, then restores the monitor once the
    /// scanner's windows are gone. The static fields carry state from Execute to the timer
    /// callback, so a second Execute before the first scan finishes replaces both fields.
    /// </summary>
    class LaunchScanCommand : CommandBase<LaunchScanCommand>
    {
        private static System.Timers.Timer mStatusTimer;
        private static BackupUtilities.BackupStatus mBackupStatus;

        public override void Execute(object parameter)
        {
            BackupMonitor.MainWindow mMainWin = Application.Current.MainWindow as BackupMonitor.MainWindow;
            // The current status is saved before it is overwritten with RunningScan, so
            // CheckScannerStatus can put it back.
            mBackupStatus = mMainWin.mBackupMonitor.BackupStatus;
            mMainWin.Cursor = Cursors.Wait;

            // The menu lock is queued at Send priority and the scanner launch at Background
            // priority. This means the menu is disabled and the status set before MRT.exe starts.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(() =>
            {
                mMainWin.menuLaunchScan.IsEnabled = false;
                mMainWin.menuToggleSafeMode.IsEnabled = false;
                mMainWin.menuStartBackup.IsEnabled = false;
                mMainWin.menuStartBackup.Opacity = 0.6;
                mMainWin.menuLaunchScan.Opacity = 0.6;
                mMainWin.menuToggleSafeMode.Opacity = 0.6;

                mMainWin.mBackupMonitor.mStatusTimer.Enabled = false;
                mMainWin.mBackupMonitor.BackupStatus = BackupStatus.RunningScan;
            }
            ));

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(() =>
            {
                // MRT.exe is started from the folder returned by GetSystemFolder rather than from
                // the current directory.
                Process process = new Process
                {
                    StartInfo =
                        {
                            FileName = "MRT.exe",
                            WorkingDirectory = BackupUtilities.Shared.GetSpecialFolderPath.GetSystemFolder()
                        }
                };
                process.Start();
                // The first check comes 10 seconds after launch; CheckScannerStatus then shortens
                // the interval to 3 seconds for every later check.
                mStatusTimer = new System.Timers.Timer(10000);
                mStatusTimer.Elapsed += new ElapsedEventHandler(CheckScannerStatus);
                mStatusTimer.Elapsed += new ElapsedEventHandler(CheckScannerStatus);
                mStatusTimer.Enabled = true;
            }
            ));
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread rather than the UI thread, so
        /// every window change here is marshalled through the dispatcher.
        /// </summary>
        private static void CheckScannerStatus(object source, ElapsedEventArgs e)
        {
            mStatusTimer.Interval = 3000;

            // The scan counts as finished only when MRT.exe shows neither its main window title
            // nor a Select Folder dialog. While either window is present, the check simply repeats
            // on the next tick.
            if (BackupUtilities.BackupUtil.IsProcessTitleRunning("MRT.exe", "Microsoft Windows Malicious Software Removal Tool") == false &&
                BackupUtilities.BackupUtil.IsProcessTitleRunning("MRT.exe", "Select Folder") == false)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(() =>
                {
                    // Stopping and closing the timer ends polling; the next scan creates a new
                    // timer.
                    mStatusTimer.Stop();
                    mStatusTimer.Close();

                    MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
                    ClearMouseClickQueue();
                    mMainWin.menuLaunchScan.IsEnabled = true;
                    mMainWin.menuToggleSafeMode.IsEnabled = true;
                    mMainWin.menuStartBackup.IsEnabled = true;
                    mMainWin.menuStartBackup.Opacity = 1;
                    mMainWin.menuLaunchScan.Opacity = 1;
                    mMainWin.menuToggleSafeMode.Opacity = 1;
                    // Restores the status saved in Execute and re-enables the monitor's status
                    // timer, undoing the changes made when the scan began.
                    mMainWin.mBackupMonitor.BackupStatus = mBackupStatus;
                    mMainWin.mBackupMonitor.mStatusTimer.Enabled = true;
                    mMainWin.Cursor = null;
                }
                ));
            }
        }

        /// <summary>
        /// Called just before the menu is re-enabled, so messages with ids 0x200 through 0x20d that
        /// queued up while the scanner ran are removed and never dispatched to the window.
        /// </summary>
        public static void ClearMouseClickQueue()
        {
            HwndSource source = (HwndSource)PresentationSource.FromVisual(Application.Current.MainWindow as MainWindow);
            IntPtr hWnd = source.Handle;
            NativeMethods.Message msg;

            do { } while
            (NativeMethods.PeekMessage(out msg,
                                new HandleRef(source, hWnd), 0x200,
                                0x20d,
                                (uint)NativeMethods.PeekMessageFlags.PM_REMOVE));
        }
        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }

    public class RestoreCommand : CommandBase<RestoreCommand>
    {
        public override void Execute(object parameter)
        {
            try
            {
                // A failed delete is logged, then retried once after 100 ms. A second failure is
                // logged and ignored, so the restore launch goes ahead either way.
                System.IO.File.Delete(Logging.GetDeviceListPath());
            }
            catch (Exception e)
            {
                MainWindow.Inst.mMonitorLog.LogText("RestoreCommand::Execute: Exception error deleting device list xml=" + e.Message);
                System.Threading.Thread.Sleep(100);
                try
                {
                    System.IO.File.Delete(Logging.GetDeviceListPath());
                }
                catch (Exception ex) { MainWindow.Inst.mMonitorLog.LogText("RestoreCommand::Execute: Second chance exception error deleting device list xml=" + ex.Message); }
            }

            // The DeviceList is constructed only for the work its constructor does; the instance
            // itself is discarded.
            new DeviceList(true, false, MainWindow.Inst.mMonitorLog);

            // This has to executed separately because of elevation concerns.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = "BackupSettings.exe",
                    Arguments = "/LicenseOK /Restore",
                    WorkingDirectory = Environment.CurrentDirectory
                }
            };
            process.Start();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }

    public class ViewVhdManagerCommand : CommandBase<ViewVhdManagerCommand>
    {
        public override void Execute(object parameter)
        {
            // Display VHD/file manager window.
            // This has to executed separately because of elevation concerns.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = "RestoreData.exe",
                    WorkingDirectory = Environment.CurrentDirectory
                }
            };
            process.Start();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }

    public class BackupOptionsCommand : CommandBase<BackupOptionsCommand>
    {
        public override void Execute(object parameter)
        {
            // Display Settings window.
            // This has to be executed separately because of elevation concerns.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = "BackupOptions.exe",
                    WorkingDirectory = Environment.CurrentDirectory
                }
            };
            process.Start();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }

    public class BackupResultsCommand : CommandBase<BackupResultsCommand>
    {
        public override void Execute(object parameter)
        {
            // Display Backup Results VHD New Window
            // This has to be executed separately because of elevation concerns.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = "BackupStatistics.exe",
                    WorkingDirectory = Environment.CurrentDirectory
                }
            };
            process.Start();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }

    public class ViewJobsCommand : CommandBase<ViewJobsCommand>
    {
        /// <summary>
        /// If either edition flag is set, the arguments become "/LicenseOK /LoadJobEditor".
        /// Otherwise they are just "/LicenseOK " with a trailing space.
        /// </summary>
        public override void Execute(object parameter)
        {
            // Display settings jobs list window.
            // This has to be executed separately because of elevation concerns.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = "BackupSettings.exe",
                    Arguments = "/LicenseOK " + 
                        ((BackupUtilities.BackupConfig.Instance.ConfigExecutiveSoftware | BackupUtilities.BackupConfig.Instance.ConfigProfessionalSoftware) ? "/LoadJobEditor" : ""),
                    WorkingDirectory = Environment.CurrentDirectory
                }
            };
            process.Start();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }

    // This causes a elevated process to be launched.
    public class LaunchBackupCommand : CommandBase<LaunchBackupCommand>
    {
        static BackupConfig mBackupConfig = BackupConfig.Instance;
        public override void Execute(object parameter)
        {
            // The parameter must be a boxed Guid, or the cast throws. The job is looked up by that
            // id before the empty check.
            Guid id = (Guid)parameter;
            bool isVhdSystemBackup = BackupConfig.Instance[id].Schedule.IsVhdSystemBackup;
            // An empty id or a VHD system backup opens BackupSettings with the GUID, adding
            // /FullSystem when the job is a VHD system backup or the professional flag is set. For
            // example, Guid.Empty without the professional flag gives "/GUID
            // 00000000-0000-0000-0000-000000000000". Every other job goes to ScheduleLauncher.exe.
            if (id == Guid.Empty | isVhdSystemBackup)
            {
                Process process = new Process
                {
                    StartInfo =
                        {
                            FileName = "BackupSettings",
                            Arguments =
                                "/GUID " + id + ((isVhdSystemBackup || BackupConfig.Instance.ConfigProfessionalSoftware) ? " /FullSystem" : "")
                        }
                };
                process.Start();
                return;
            }
            // Launch !fullsystem job with elevation.
            Process launcherProcess = new Process
            {
                StartInfo =
                {
                    FileName = "ScheduleLauncher.exe",
                    Arguments = "/LAUNCHEDBYMONITOR /GUID " + id,
                    WorkingDirectory = Environment.CurrentDirectory
                }
            };
            launcherProcess.Start();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }

    public class ExitCommand : CommandBase<ExitCommand>
    {
        public override void Execute(object parameter)
        {
            // The taskbar element is hidden first because Kill ends the process at once, without
            // the application's normal shutdown.
            MainWindow.GetTaskBarAccess().Visibility = Visibility.Hidden;
            Process.GetCurrentProcess().Kill();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
