/*
 * Data-vault option page. On construction it asks the background service over the pipe whether a
 * data vault already exists on the target drive, and keeps Next disabled and a wait cursor shown
 * until SetDefaultOption runs. SetDefaultOption sets the toggle from the site licence or from that
 * answer and then wires the change handler. The handler records the choice on the current job,
 * swaps the pictures and warns once before an existing vault is turned off. Public flags let
 * callers see whether a vault exists and whether its status changed.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security;
using BackupUtilities;
using BackupSettings;
using BackupSettings.Model;
using Alphaleonis.Win32.Filesystem;
using System.Windows.Media.Effects;
using Shared;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for main-sysdatabackupoption.xaml
    /// </summary>
    public partial class CtrlSysDataBackupOption : UserControl
    {
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Limits the turn-off warning to at most one showing per instance of the page.
        /// </summary>
        private bool hasMessageDisplayed = false;
        /// <summary>
        /// Set by the change handler only once mAccessCount is above 1.
        /// </summary>
        public bool mDataVaultStatusChanged = false;
        public bool mDataVaultExists = false;
        public bool mNewStatusNeeded = false;
        public int mAccessCount = 0;

        /// <summary>
        /// True only when the toggle is checked, not when it is unchecked or indeterminate.
        /// </summary>
        public bool IsDataVaultSelected => toggleCreateDataDrive.IsChecked == true;
        public CtrlSysDataBackupOption()
        {
            this.InitializeComponent();
            GetExtraDriveStatus();
        }

        public void GetExtraDriveStatus()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            mMainWin.btnNext.IsEnabled = false;

            // A null device, or one with no letters, skips the query and shows the no-vault
            // default.
            if (mMainWin.mDevice?.DeviceLetters.Length > 0)
            {
                MainWindow.mAppLog.LogText("BootTargetNextHandler: SendMessage=IsDataVaultCreated");
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.IsDataVaultCreated;
                // The query names the source and target device IDs and the target's last drive
                // letter.
                message.message = "/SRC " + mMainWin.devices.mSourceDevicePtr.DeviceId + " /TRG " + mMainWin.mDevice.DeviceId + " /LTR " + mMainWin.mDevice.DeviceLetters[mMainWin.mDevice.DeviceLetters.Length - 1];
                MainWindow.mServicePipe.SendMessage(message);
            }
            else
            {
                SetDefaultOption(false);
            }
        }

        public void SetDefaultOption(bool dataVaultExists)
        {
            // Runs on the UI dispatcher so it can be called from any thread; Invoke waits until
            // this UI work is done.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
            {
                MainWindow.mAppLog.LogText("SetDefaultOption: Status of extra data drive=" + dataVaultExists);
                // With a site licence during installation, the licence's option wins; otherwise
                // the toggle shows whether a vault exists.
                toggleCreateDataDrive.IsChecked = (BackupUtilities.SiteLicenseConfig.Instance.SiteLicenseEnabled && MainWindow.ArgsIsInstallation) ? BackupUtilities.SiteLicenseConfig.Instance.OptionExtraDrive : dataVaultExists;
                mDataVaultExists = dataVaultExists;
                gridMainExtraDrive.IsEnabled = true;
                SetImageVisibility(toggleCreateDataDrive.IsChecked == true);
                // The handlers are attached after the initial value is set, so loading the state
                // does not count as a user change; one handler serves both events and reads the
                // current state.
                toggleCreateDataDrive.Checked += chkCreateDataDrive_Checked;
                toggleCreateDataDrive.Unchecked += chkCreateDataDrive_Checked;
                Mouse.OverrideCursor = null;
                mMainWin.btnNext.IsEnabled = true;

                // Scheduled full-system backups, and licensed installs that forbid the extra
                // drive, go straight on to the formatter screen.
                if (MainWindow.ArgsIsScheduledBackup && MainWindow.ArgsIsFullSysBackup ||
                   BackupUtilities.SiteLicenseConfig.Instance.SiteLicenseEnabled && MainWindow.ArgsIsInstallation &&
                    BackupUtilities.SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall == false)
                {
                    mMainWin.LaunchFormatterScreen();
                }

                // Editing the drive configuration is blocked while an existing vault is kept.
                gridEditConfig.IsEnabled = mDataVaultExists && toggleCreateDataDrive.IsChecked == true ? false : true;
            }));

        }

        private void SetImageVisibility(bool set)
        {
            imgData.Visibility = set ? Visibility.Visible : Visibility.Collapsed;
            imgSys.Visibility = (set ? Visibility.Visible : Visibility.Collapsed);
            imgSolo.Visibility = (set ? Visibility.Collapsed : Visibility.Visible);
            tbExtraDrive.Text = set ? "Create a Data Vault." : "Do not create a Data Vault.";
        }

        private void chkCreateDataDrive_Checked(object sender, RoutedEventArgs e)
        {
            var isChecked = toggleCreateDataDrive.IsChecked == true;
            MainWindow.mJobs.mCurrentJob.IsExtraDataDrive = isChecked;
            SetImageVisibility(isChecked);

            // Turning off an existing vault asks for confirmation; declining checks the toggle
            // again, which re-enters this handler with the vault kept. The flag is set whatever
            // the answer.
            if (mDataVaultExists && toggleCreateDataDrive.IsChecked == false && !hasMessageDisplayed)
            {
                var dvMsg = new BackupSettings.Dialogs.PopupDialog(SkinSettingsAccess.ProductName, "Turning this option off will result in wiping the backup drive\r\nduring the next full-system backup. This will permanantly\r\nerase any data stored in the extra drive.\r\n\r\nAre you sure you want to continue?", true);

                if (dvMsg.ShowDialog() == false)
                {
                    toggleCreateDataDrive.IsChecked = true;
                }
                hasMessageDisplayed = true;
            }

            gridEditConfig.IsEnabled = mDataVaultExists && toggleCreateDataDrive.IsChecked == true ? false : true;
            // When the edit section is disabled, its toggle is also cleared.
            if (gridEditConfig.IsEnabled == false)
            {
                toggleEditDriveConfig.IsChecked = false;
            }
            // if a job and backup have already been run at least once then turn on the flag for a status change
            if (mAccessCount > 1)
            {
                mDataVaultStatusChanged = true;
            }

        }
    }
}
