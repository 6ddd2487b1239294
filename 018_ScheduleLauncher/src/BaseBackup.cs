/*
 * Base WPF user control for launcher screens. It shares one log and the backup configuration, and
 * lets any screen show or hide the main window by raising a static event. CheckActivation is the
 * start-up gate: on the first run after installation it starts LicenseAgreement.exe and exits, and
 * otherwise it exits unless it can take the named "ScheduleLauncher" mutex.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;

using BackupUtilities;
using Microsoft.Win32;

namespace ScheduleLauncher
{
	public class BaseBackup : UserControl
	{
        // Delgates
        public delegate void ShowHideDelegate(bool show);

        // Events
		public static event ShowHideDelegate ShowWindowCallback;
        /// <summary>
        /// Raises the event without a null check, so at least one instance must have been
        /// constructed first. With no subscriber, this call throws NullReferenceException.
        /// </summary>
        public static void ShowWindow(bool show)
        {
            ShowWindowCallback(show);
        }

        // Static code - singleton
        protected static Logging mAppLog = new Logging(Logging.LogFile.ScheduleLauncher);
        protected static BackupConfig mBackupConfig = BackupConfig.Instance;

        // Make it a singleton so not multiple instances can be run
        private Mutex mAppMutex = new Mutex(false, "ScheduleLauncher");
        protected Guid mJobGuid = Guid.Empty;

        public BaseBackup()
		{
            // Requires Application.Current.MainWindow to be a MainWindow. Each new instance adds
            // one more subscription to the static event.
            ShowWindowCallback += new ShowHideDelegate((Application.Current.MainWindow as MainWindow).ShowWindow);
		}

        public void CheckActivation()
        {
            try
            {
                // check for the first run
                if (mBackupConfig.IsInstallationJustStarted)
                {
                    using (Process pInstRecDlg = new Process())
                    {
                        pInstRecDlg.StartInfo.WorkingDirectory = Logging.GetAppPath(false);
                        pInstRecDlg.StartInfo.FileName = Logging.GetAppPath(false) + @"\LicenseAgreement.exe";
                        pInstRecDlg.Start();
                    }
                    Environment.Exit(0);
                }

                // Make it a singleton so not multiple instances can be run
                if (!mAppMutex.WaitOne(0, false))
                {
                    // WaitOne with a zero timeout returns at once, so a second launcher exits with
                    // code 0 instead of waiting for the first to finish.
                    Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                mAppLog.LogError("LaunchBackup: Guid=" + mJobGuid + " -> Exception Error=" + e.Message);
                MessageBox.Show(ScheduleLauncher.Resources.LauncherStrings.Errors_ScheduledBackupFailed, Shared.SkinSettingsAccess.ProductName);
                Environment.Exit(1);
            }
        }
	}
}
