/*
 * Runs the results page shown after a run. The constructor chooses captions and button layout for
 * transfer, restore or backup mode, and shows the BitLocker key button only when encryption is on
 * and the recovery key file exists. The exit and Next handlers close the app or return to the job
 * list. ResultsShutdownCountdown closes the app after a countdown that clearing mShutdownStatus
 * aborts.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupUtilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WPFSpark;

namespace BackupSettings
{
public partial class CtrlBackupResults { 
public CtrlBackupResults()
        {
            InitializeComponent();

            // Display BitLocker key button if the recovery key file exists
            string recoveryFile = mMainWin.mEncryptionPage == null ? "" : mMainWin.mEncryptionPage.editBrowsePath.Text + "\\BitLocker Recovery Key.txt";
            ResultsCaption.DataContext = mFlashingTextBinding;
            // The button's DataContext is a bool. It is true only when BitLocker is toggled on,
            // the path has at least three characters and the key file exists.
            bdrBitLockerButton.DataContext = mMainWin.mEncryptionPage != null && mMainWin.mEncryptionPage.toggleBitLocker.IsChecked == true &&
                                             mMainWin.mEncryptionPage.editBrowsePath.Text.Length >= 3 && File.Exists(recoveryFile);

            // Adjust button sizes and feedback readmes
            if ((mBackupConfig.ConfigCloningSoftware || mBackupConfig.ConfigSecureBootSoftware ||
                 mBackupConfig.IsBackupDriveBooted))
            {
                if (global::Shared.SkinSettingsAccess.IsAosUi)
                {
                    btnTab7Complete.FontSize = 24;
                    tbBitLocker.Style      = FindResource("AOSButtonStyle") as Style;
                    btnTab7Complete.Style  = FindResource("AOSButtonStyle") as Style;
                }

                // In transfer, secure boot or restore mode the shutdown panel moves to grid row 7.
                // In backup mode the Complete button is collapsed to zero width.
                Grid.SetRow(stackShutdown, 7);
            }
            else
            {
                btnTab7Complete.Width = 0;
            }

            // BitLocker button is unaffected by UI style
            tbBitLocker.FontSize = global::Shared.SkinSettingsAccess.IsAosUi ? 24 : 16;

            // The transfer wording is used for the same three modes. Plain backups get the backup
            // wording.
            if ((mBackupConfig.ConfigCloningSoftware || mBackupConfig.ConfigSecureBootSoftware ||
                 mBackupConfig.IsBackupDriveBooted))
            {
                tbTab7TransferCap.Text       = BackupSettings.Resources.AppStrings.Page6_tbCapTransferTotal;
                tbTab7StatisticsCap.Text     = BackupSettings.Resources.AppStrings.Page6_tbCapTransferStats;
                tbTab7TransferSpeedCap.Text  = BackupSettings.Resources.AppStrings.Page6_tbCapTransferRate + ":";
            } else
            {
                tbTab7TransferCap.Text       = BackupSettings.Resources.AppStrings.Page6_tbCapBackupTotal;
                tbTab7StatisticsCap.Text     = BackupSettings.Resources.AppStrings.Page6_tbCapBackupStats;
                tbTab7TransferSpeedCap.Text = BackupSettings.Resources.AppStrings.Page6_tbCapBackupRate + ":";
            }
        }

        /// <summary>
        /// A value of 0 is what ResultsPageExit_Click treats as a successful restore before it
        /// shows the restart advice.
        /// </summary>
        public int  mBackupStatus;

        public FlashingCaption mFlashingTextBinding = new FlashingCaption();

        /// <summary>
        /// When the site license check passes, the main window closes. Otherwise the shutdown flag,
        /// taskbar progress and current device are reset, and the job list is shown so the user can
        /// run another job.
        /// </summary>
        public void ResultsNextHandler()
        {
            if (SiteLicenseConfig.Instance.IsLicensedToZentevik)
            {
                // Cloning or Backup or Restored UI
                mMainWin.Close();
            }
            else
            {
                mMainWin.mShutdownStatus = false;
                mMainWin.TaskbarItemInfo.ProgressValue = 0;
                mMainWin.mCurrentDevice    = string.Empty;
                mMainWin.DisplayUiPage(UiPage.BackupJobListPage); // Allow user to select the next job
            }
        }

        /// <summary>
        /// Opens the recovery key file in Notepad. A missing file or a missing encryption page is
        /// only logged.
        /// </summary>
        private void ViewBitLockerKey_Click(object sender, RoutedEventArgs e)
        {
            if (mMainWin.mEncryptionPage != null)
            {
                string recoveryFilename = mMainWin.mEncryptionPage.editBrowsePath.Text + "\\BitLocker Recovery Key.txt";
                if (File.Exists(recoveryFilename))
                {
                    Process.Start("notepad.exe", recoveryFilename);
                }
                else
                {
                    MainWindow.mAppLog.LogText("ViewBitLockerKey_Click: BitLocker recovery key not found: " + recoveryFilename);
                }
            }
            else
            {
                MainWindow.mAppLog.LogText("ViewBitLockerKey_Click: Encryption page=null");
            }
        }

        private void ResultsPageExit_Click(object sender, RoutedEventArgs e)
        {
            // CloseApp is reached with the flag true under WinPE and false in every other case.
            mMainWin.mShutdownStatus = false;

            // Earlier restore code shuts down
            if (mBackupConfig.ConfigWinPE)
            {
                mMainWin.mShutdownStatus = true;
            }
            // Advise user to restart when a restored drive becomes boot drive
            else if (mBackupConfig.IsBackupDriveBooted && mBackupStatus == 0)
            {
                PopupDialog msgBox = new PopupDialog(global::Shared.SkinSettingsAccess.ProductName,
                                                BackupSettings.Resources.AppStrings.Page6_msgRestoreDone, false);
                msgBox.ShowDialog();
            }

            mMainWin.CloseApp();
        }

        /// <summary>
        /// Blocks with Thread.Sleep and updates controls through Dispatcher.Invoke, so it has to
        /// run off the UI thread. It shows 15 down to 0, sleeping one second after each number,
        /// about 16 seconds in total.
        /// </summary>
        public void ResultsShutdownCountdown()
        {
            // Make control visible
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(delegate
            {
                stackShutdown.Visibility = Visibility.Visible;
            }));

            // Allow countdown to be aborted
            for (int count = 15; count >= 0; count--)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(delegate
                {
                    tbTab7ShutdownCount.Text = count.ToString();
                }));

                // Unchecking the shutdown box or cancelling from the progress page clears the
                // flag, which ends the countdown at the next check.
                if (mMainWin.mShutdownStatus == false)
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            // The app closes only if the flag survived the whole countdown.
            if (mMainWin.mShutdownStatus)
            {
                mMainWin.CloseApp();
            }
        }

        private static MainWindow   mMainWin      = Application.Current.MainWindow as MainWindow;
        private static BackupConfig mBackupConfig = BackupConfig.Instance;
}
}
