/*
 * Collects the BitLocker choices for a backup drive that is being set up, or manages the encrypted
 * drive of an edited job. Initialize resets the page and then takes one of two paths: when
 * editing, it asks the service for the device status; on a scheduled backup with BitLocker on, it
 * refills the stored password and moves on by itself. Each request goes out through SendMessage,
 * and the service's replies arrive on another thread. UpdateDeviceSettings and Reply pass that
 * work to the dispatcher, and Reply also undoes the wait state SendMessage set. Each change of
 * mStatus is followed by ShowState, which works out every visibility and enabled flag from
 * mStatus, the BitLocker toggle and the edit flag.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupUtilities;
using Shared;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlEncryption.xaml. While a backup drive is set up, the BitLocker
    /// choices are read by MainWindow.LaunchServerPartitionProcess (/ENCPASS, /ENCPATH, /ENCAUTO,
    /// /ENCLEVL). On an encrypted drive of an edited job the page locks, unlocks, changes the
    /// password and toggles auto-unlock through the Encrypt* messages; the replies come on the
    /// pipe thread.
    /// </summary>
    public partial class CtrlEncryption : UserControl
    {
        /// <summary>
        /// Set when the class is first used, so the application's main window must already exist by
        /// then.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        private static BackupConfig mBackupConfig = BackupConfig.Instance;

        /// <summary>
        /// BitLocker's minimum password length.
        /// </summary>
        private const int mPasswordMinimum = 8;

        /// <summary>
        /// The drive's status as last reported by the service; it stays NOT_ENCRYPTED, which keeps
        /// the setup view, until a reply says otherwise.
        /// </summary>
        private BackupConfig.BitLockerStatus mStatus = BackupConfig.BitLockerStatus.NOT_ENCRYPTED;

        public CtrlEncryption()
        {
            InitializeComponent();
            Initialize();
        }

        public void Initialize()
        {
            try
            {
                tbTrialOptions.Visibility = SoftwareTrial.IsTrial ? Visibility.Visible : Visibility.Collapsed;
                // A trial build can't turn encryption on, so the toggle is disabled and forced off
                // below.
                toggleBitLocker.IsEnabled = !SoftwareTrial.IsTrial;
                if (SoftwareTrial.IsTrial)
                {
                    toggleBitLocker.IsChecked = false;
                }
                toggleAutoUnlock.IsChecked = mBackupConfig.BitLockerAutoUnlock;
                // Reset before ShowState so a page that is reused does not keep the status of a
                // previous drive.
                mStatus = BackupConfig.BitLockerStatus.NOT_ENCRYPTED;
                ShowState();

                if (CtrlBackupJobList.mEdit)
                {
                    // This request sets no wait state (see SendMessage); UpdateDeviceSettings
                    // takes its reply.
                    SendMessage(PipeServer.MessageFlag.EncryptGetDeviceStatus, null);
                }
                else if (MainWindow.ArgsIsScheduledBackup && mBackupConfig.IsBitLockerOnSchedule)
                {
                    // A scheduled full backup encrypts the new drive again with the stored password.
                    string company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;
                    // The stored string is decrypted with the assembly's company name as the
                    // password; copying it into the verify box lets NextHandler's match check
                    // pass.
                    pbPassword.Password = AESThenHMAC.SimpleDecryptWithPassword(mBackupConfig.BitLockerString, company, 0);
                    pbVerify.Password = pbPassword.Password;
                    toggleBitLocker.IsChecked = true;
                    ShowState();
                    // Queued at ApplicationIdle, so it runs only after the dispatcher's
                    // higher-priority work (layout and input), and then advances the page without
                    // the user.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(NextHandler));
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("CtrlEncryption.Initialize: Exception=" + ex.Message);
            }
        }

        public void NextHandler()
        {
            if (CtrlBackupJobList.mEdit)
            {
                mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
                return;
            }

            // Example: with the toggle on, "abc12345" in both boxes (length 8) passes; "abc1234"
            // shows the rule popup, with its "@" replaced by 8.
            if (toggleBitLocker.IsChecked == true && (pbPassword.Password.Length < mPasswordMinimum || pbPassword.Password != pbVerify.Password))
            {
                new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Encrypt_Msg_PasswordRule.Replace("@", mPasswordMinimum.ToString()), false).ShowDialog();
                return;
            }
            mMainWin.DisplayUiPage(UiPage.ConfirmPage);
        }

        #region Server replies

        /// <summary>
        /// Called from the pipe thread with the status reply. The work is marshalled to the
        /// dispatcher because it touches controls: the drive counts as enabled unless
        /// NOT_ENCRYPTED, and as locked only for Locked.
        /// </summary>
        public void UpdateDeviceSettings(BackupConfig.BitLockerStatus status, bool autoUnlock)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                mStatus = status;
                mBackupConfig.BitLockerEnabled = status != BackupConfig.BitLockerStatus.NOT_ENCRYPTED;
                mBackupConfig.BitLockerLocked = status == BackupConfig.BitLockerStatus.Locked;
                mBackupConfig.BitLockerAutoUnlock = autoUnlock;
                toggleAutoUnlock.IsChecked = autoUnlock;
                ShowState();
            }));
        }

        /// <summary>
        /// status 1: the drive was locked.
        /// </summary>
        public void LockVolumes(uint status)
        {
            LockReply(status, true);
        }

        /// <summary>
        /// status 1: the password unlocked the drive.
        /// </summary>
        public void UnlockVolumes(uint status)
        {
            LockReply(status, false);
        }

        public void ChangePassword(uint status)
        {
            Reply(() => new PopupDialog(SkinSettingsAccess.ProductName, status == 1 ? AppStrings.Encrypt_Msg_PasswordChanged : AppStrings.Encrypt_Msg_PasswordError, false).ShowDialog());
        }

        public void AutoUnlockStatus(uint status)
        {
            Reply(() =>
            {
                // The config takes the toggle's current value whatever status came back; the
                // status is only logged.
                mBackupConfig.BitLockerAutoUnlock = toggleAutoUnlock.IsChecked == true;
                MainWindow.mAppLog.LogText("AutoUnlockStatus: status=" + status + " autoUnlock=" + mBackupConfig.BitLockerAutoUnlock);
            });
        }

        private void LockReply(uint status, bool locking)
        {
            Reply(() =>
            {
                // Only status 1 changes the state; any other value leaves mStatus as it was and
                // shows an error that fits the attempted action.
                if (status == 1)
                {
                    mStatus = locking ? BackupConfig.BitLockerStatus.Locked : BackupConfig.BitLockerStatus.Unlocked;
                    mBackupConfig.BitLockerLocked = locking;
                    ShowState();
                }
                else
                {
                    new PopupDialog(SkinSettingsAccess.ProductName, locking ? AppStrings.Encrypt_Msg_LockError : AppStrings.Encrypt_Msg_WrongPassword, false).ShowDialog();
                }
            });
        }

        /// <summary>
        /// Ends the wait of a request on the UI thread, then runs the reply.
        /// </summary>
        private void Reply(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                // Undoes what SendMessage set before the action runs, so a popup raised by the
                // action opens over an enabled page.
                Mouse.OverrideCursor = null;
                IsEnabled = true;
                action();
            }));
        }

        #endregion

        #region Event handlers

        private void toggleBitLocker_Click(object sender, RoutedEventArgs e)
        {
            ShowState();
        }

        private void toggleAutoUnlock_Click(object sender, RoutedEventArgs e)
        {
            // On a drive that is not encrypted nothing is sent, and the toggle stays a setup
            // choice only.
            if (mStatus != BackupConfig.BitLockerStatus.NOT_ENCRYPTED)
            {
                SendMessage(PipeServer.MessageFlag.EncryptToggleAutoUnlock, "/ENCAUTO " + (toggleAutoUnlock.IsChecked == true ? "1" : "0"));
            }
        }

        private void btnLock_Click(object sender, RoutedEventArgs e)
        {
            if (mStatus == BackupConfig.BitLockerStatus.Locked)
            {
                // Quotes are doubled so the server's quoted-argument parsing reads the password
                // back whole, e.g. pa"ss is sent as "pa""ss". /RESTORE is prefixed when the backup
                // drive is the one booted.
                SendMessage(PipeServer.MessageFlag.EncryptUnlockVolumes, (mBackupConfig.IsBackupDriveBooted ? "/RESTORE " : string.Empty) + "/ENCPASS \"" + pbPassword.Password.Replace("\"", "\"\"") + "\"");
                // The password box is cleared once the unlock request is sent.
                pbPassword.Password = string.Empty;
            }
            else
            {
                SendMessage(PipeServer.MessageFlag.EncryptLockVolumes, null);
            }
        }

        private void btnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            ChangePasswordDialog dialog = new ChangePasswordDialog();
            if (dialog.ShowDialog() == true)
            {
                // The new password is quoted and escaped in the same way as for an unlock.
                SendMessage(PipeServer.MessageFlag.EncryptChangePassword, "/ENCPASS \"" + dialog.pbPassword.Password.Replace("\"", "\"\"") + "\"");
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowser.FolderBrowserDialog browser = new FolderBrowser.FolderBrowserDialog(false) { Owner = mMainWin };
            if (browser.ShowDialog() == true)
            {
                editBrowsePath.Text = browser.DisplayFolder;
            }
        }

        #endregion

        /// <summary>
        /// Setup choices for a drive to be encrypted, or the state and actions of an encrypted one.
        /// A new encryption is only set up while a drive is prepared (not when editing a job).
        /// </summary>
        private void ShowState()
        {
            // Example: editing an Unlocked drive hides the setup panel and shows the manage panel
            // with Change Password enabled; a new drive with the toggle on enables the level panel
            // and the password grid.
            bool encrypted = mStatus != BackupConfig.BitLockerStatus.NOT_ENCRYPTED;
            bool setup = !encrypted && toggleBitLocker.IsChecked == true;
            Visibility setupOnly = encrypted ? Visibility.Collapsed : Visibility.Visible;

            stackSetup.Visibility = setupOnly;
            // While a job is edited, the setup choices stay visible but can't be changed.
            stackSetup.IsEnabled = !CtrlBackupJobList.mEdit;
            stackManage.Visibility = encrypted ? Visibility.Visible : Visibility.Collapsed;
            tbVerify.Visibility = pbVerify.Visibility = tbRecovery.Visibility = editBrowsePath.Visibility = btnBrowse.Visibility = setupOnly;
            stackLevel.IsEnabled = setup;
            gridPassword.IsEnabled = toggleAutoUnlock.IsEnabled = encrypted || setup;

            bool locked = mStatus == BackupConfig.BitLockerStatus.Locked;
            tbStatus.Text = mStatus == BackupConfig.BitLockerStatus.ENCRYPTING_DECRYPTING ? AppStrings.Encrypt_InProgress
                : (locked ? AppStrings.Encrypt_StatusLocked : AppStrings.Encrypt_StatusUnlocked);
            btnLock.Content = locked ? AppStrings.Encrypt_Unlock : AppStrings.Encrypt_Lock;
            // Locking and unlocking are blocked while the drive is being encrypted or decrypted.
            btnLock.IsEnabled = mStatus != BackupConfig.BitLockerStatus.ENCRYPTING_DECRYPTING;
            btnChangePassword.IsEnabled = mStatus == BackupConfig.BitLockerStatus.Unlocked;
        }

        /// <summary>
        /// The page waits for the reply of a request (see Reply).
        /// </summary>
        private void SendMessage(PipeServer.MessageFlag id, string text)
        {
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = id;
            if (text != null)
            {
                message.message = text;
            }
            // The status query is sent from Initialize, and its reply goes to
            // UpdateDeviceSettings, which does not re-enable the page; a wait state set here would
            // therefore never be cleared.
            if (id != PipeServer.MessageFlag.EncryptGetDeviceStatus)
            {
                // Cleared by Reply when the service answers; until then the page takes no input.
                Mouse.OverrideCursor = Cursors.Wait;
                IsEnabled = false;
            }
            MainWindow.mServicePipe.SendMessage(message);
            MainWindow.mAppLog.LogText("CtrlEncryption: SendMessage=" + id);
        }
    }
}
