/*
 * Shows the system VHD job panel: VHD count and capacity come from VhdRepository, and the host
 * device of the system VHD job is found by its signature in the device table. The protection
 * toggle sends a TargetStatus message to the service and locks the control under a wait cursor.
 * OfflineCompleted is called with the outcome, shows a result line and starts a five-second timer.
 * Its tick sets the toggle to the resulting state and releases the cursor. mOfflineDrive carries
 * the requested direction from the click to the result, and status carries the error flag to the
 * tick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BackupSettings.Model;
using BackupSettings.DataAccess;
using BackupUtilities;
using RestoreData.Dialogs;
using Shared;
using System.Windows.Threading;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusVhdJob.xaml
    /// </summary>
    public partial class StatusVhdJob : UserControl
    {
        /// <summary>
        /// Created again on each OfflineCompleted and stopped after its first tick.
        /// </summary>
        DispatcherTimer mStatusTimer;
        /// <summary>
        /// Stays null if the host lookup in the constructor fails.
        /// </summary>
        Devices mHostDevice;
        /// <summary>
        /// True when the last click asked to protect the drive.
        /// </summary>
        bool mOfflineDrive = true;
        /// <summary>
        /// Error flag from the last OfflineCompleted; true means the change failed.
        /// </summary>
        bool status;

        public StatusVhdJob(string jobName)
        {
            InitializeComponent();

            // Set Job name
            tbJobName.Text = jobName;

            tbVhdCount.Text = VhdRepository.Instance.VhdCount.ToString();
            tbVhdCapacity.Text = VhdRepository.Instance.AllVhdCapacity.ToFileSize(1);

            try
            {
                // If the lookup or the job index fails, the catch shows an unknown, disconnected
                // host and disables the toggle.
                mHostDevice = MainWindow.Instance.devices.mDeviceSigLookup[BackupJobRepository.Instance.mJobs[BackupJobRepository.Instance.mSystemVhdJobIndex].VhdHost];
                tbVhdHost.Text = mHostDevice.DeviceModel;
                tbHostCap.Text = mHostDevice.DeviceCapacityStr;

                tbConnected.Text = mHostDevice.IsDeviceConnected ? " (Connected)" : " (Disconnected)";
                tbConnected.Foreground = mHostDevice.IsDeviceConnected ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Maroon);
                // The toggle can only be used while the host is connected.
                gridRansom.IsEnabled = mHostDevice.IsDeviceConnected;

                // The button names the action and tbOfflineStatus the current state, so a
                // protected drive shows "Disable" next to "Protected".
                btnOffline.Content = mHostDevice.IsDeviceProtected ? "Disable" : "Protect";
                tbOfflineStatus.Text = mHostDevice.IsDeviceProtected ? "Protected" : "Disabled";
                imgRansom.Source = new BitmapImage(new Uri(mHostDevice.IsDeviceProtected ? "pack://application:,,,/AppImages;component/Images/Enable.png" : "pack://application:,,,/AppImages;component/Images/Disable.png", UriKind.Absolute));
            }
            catch (Exception e)
            {
                btnOffline.Content = "Disable";
                tbOfflineStatus.Text = "Protected";
                tbVhdHost.Text = "Unknown";
                gridRansom.IsEnabled = false;
                tbConnected.Text = "Disconnected";
                tbConnected.Foreground = new SolidColorBrush(Colors.Maroon);
                MainWindow.Instance.mAppLog.LogError("RestoreData.TreeBrowser.Views.StatusVhdJob: Exception error=" + e.Message);
            }

            BackupJobs job = BackupJobRepository.Instance.mJobs[BackupJobRepository.Instance.mSystemVhdJobIndex];
        }

        public void OfflineClick(object sender, RoutedEventArgs e)
        {
            // The button text decides the direction: "Protect" means this click protects the
            // drive, and any other text removes protection.
            mOfflineDrive = btnOffline.Content.ToString() == "Protect";

            if (mOfflineDrive)
            {
                // Check if there are any mounted VHDS
                foreach (Object item in VhdRepository.Instance.GetVhdBackups())
                {
                    Vhds vhd = (Vhds)item;
                    if (vhd.IsVhdAttached)
                    {
                        PopupDialog dlg = new PopupDialog(SkinSettingsAccess.ProductName, "Please make sure there are no VHDs attached.", false);
                        dlg.ShowDialog();
                        return;
                    }
                }
            }

            // Disable the button and change the cursor to an egg-timer
            Mouse.OverrideCursor = Cursors.Wait;
            gridRansom.IsEnabled = false;

            // Send a message to the backup service to change the drive's protection
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.TargetStatus;
            // E.g. protecting a host whose AlternateId is X sends "/L 1 /T X", and removing
            // protection sends "/L 0 /T X".
            message.message = "/L " + (mOfflineDrive ? "1" : "0") + " /T " + mHostDevice.AlternateId;
            MainWindow.Instance.mServicePipe.SendMessage(message);
            MainWindow.Instance.mAppLog.LogText("OfflineClick: SendMessage=TargetStatus -> " + mHostDevice.AlternateId);
        }

        public void OfflineCompleted(bool error)
        {
            status = error;

            // Hide the grid that allows the user to click on the icon and start a timer to return the status to normal
            gridRansom.Visibility = Visibility.Hidden;
            // Maroon marks a failure and green a success.
            tbStatus.Foreground = error ? new SolidColorBrush(Colors.Maroon) : new SolidColorBrush(Colors.Green);

            if (mOfflineDrive)
            {
                tbStatus.Text = error ? "Protect drive failed!" : "Protect drive succeeded!";
            }
            else
            {
                tbStatus.Text = error ? "Remove ransomware protection failed!" : "Remove ransomware protection succeeded!";
            }

            tbStatus.Visibility = Visibility.Visible;

            // The five-second timer keeps the result visible before the tick puts the toggle back.
            mStatusTimer = new DispatcherTimer();
            mStatusTimer.Interval = TimeSpan.FromSeconds(5);
            mStatusTimer.Tick += OfflineTimer_Tick;
            mStatusTimer.Start();
        }

        private void OfflineTimer_Tick(object sender, EventArgs e)
        {
            // Shows the requested state, or the state before it when the change failed.
            bool isProtected = mOfflineDrive != status;
            tbOfflineStatus.Text = isProtected ? "Protected" : "Disabled";
            btnOffline.Content = isProtected ? "Disable" : "Protect";

            gridRansom.Visibility = Visibility.Visible;
            tbStatus.Visibility = Visibility.Hidden;

            // Stop the timer
            mStatusTimer.Stop();

            // Update the protection image
            imgRansom.Source = new BitmapImage(new Uri(isProtected ? "pack://application:,,,/AppImages;component/Images/Enable.png" : "pack://application:,,,/AppImages;component/Images/Disable.png", UriKind.Absolute));

            // Restore cursor and button
            Mouse.OverrideCursor = null;
            // The toggle is enabled again here whatever the connection state read in the
            // constructor.
            gridRansom.IsEnabled = true;
        }
    }
}
