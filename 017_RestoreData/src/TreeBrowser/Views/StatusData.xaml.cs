/*
 * Shows a backup job's name, last backup, target drive and that drive's ransomware protection,
 * with a button to switch the protection. The drive is found by the job's target signature and may
 * be missing. A click sends a TargetStatus request over the service pipe and locks the panel under
 * a wait cursor until OfflineCompleted is called with the reply. mOfflineDrive carries the
 * requested direction from the click to that reply.
 */
namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    #endregion

    /// <summary>
    /// Interaction logic for StatusData.xaml: a data backup job and the ransomware protection of
    /// its backup drive. StatusSystem shows the same panel with its boot menu button.
    /// </summary>
    public partial class StatusData : UserControl
    {
        private Devices mDevice;
        private bool mOfflineDrive;

        public StatusData(BackupJobs job)
        {
            InitializeComponent();

            tbJobName.Text = job.JobName;
            tbLastBackup.Text = job.IsInitialBackupComplete ? "Last backup: " + job.LastBackupDate : "Not backed up yet";
            // TryGetValue leaves mDevice null when no device has this signature, which shows
            // "Unknown" here and is checked again in ShowProtection.
            MainWindow.Instance.devices.mDeviceSigLookup.TryGetValue(job.TargetSignature, out mDevice);
            tbDevice.Text = mDevice != null ? mDevice.DeviceModel + (mDevice.IsDeviceConnected ? " (Connected)" : " (Disconnected)") : "Unknown";
            ShowProtection();
        }

        private void ShowProtection()
        {
            bool isProtected = mDevice != null && mDevice.IsDeviceProtected;
            btnOffline.Content = isProtected ? "Disable" : "Protect";
            tbOfflineStatus.Text = isProtected ? "Protected" : "Disabled";
            // The button works only for a known, connected drive, so a protected but disconnected
            // drive shows "Disable" greyed out.
            btnOffline.IsEnabled = mDevice != null && mDevice.IsDeviceConnected;
        }

        /// <summary>
        /// Turns the ransomware protection of the backup drive on ("/L 1") or off ("/L 0").
        /// </summary>
        public void OfflineClick(object sender, RoutedEventArgs e)
        {
            // The direction is read from the button's label: "Protect" asks to turn protection on,
            // and any other label asks to turn it off.
            mOfflineDrive = btnOffline.Content.ToString() == "Protect";
            Mouse.OverrideCursor = Cursors.Wait;
            IsEnabled = false;

            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.TargetStatus;
            // Example: protecting a drive whose AlternateId is X sends "/L 1 /T X".
            message.message = "/L " + (mOfflineDrive ? "1" : "0") + " /T " + mDevice.AlternateId;
            MainWindow.Instance.mServicePipe.SendMessage(message);
            MainWindow.Instance.mAppLog.LogText("OfflineClick: SendMessage=TargetStatus -> " + mDevice.AlternateId);
        }

        public void OfflineCompleted(bool error)
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
            tbStatus.Foreground = error ? new SolidColorBrush(Colors.Maroon) : new SolidColorBrush(Colors.Green);
            if (mOfflineDrive)
                tbStatus.Text = error ? "Protect drive failed!" : "Protect drive succeeded!";
            else
                tbStatus.Text = error ? "Remove ransomware protection failed!" : "Remove ransomware protection succeeded!";

            // On failure the button and status text keep their old labels, so the panel still
            // shows the drive's earlier state.
            if (!error)
            {
                btnOffline.Content = mOfflineDrive ? "Disable" : "Protect";
                tbOfflineStatus.Text = mOfflineDrive ? "Protected" : "Disabled";
            }
        }
    }
}
