/*
 * Dialog that shows a backup device's model, capacity and drive letters, copied from the device
 * passed in. OK sets DialogResult to true and Cancel sets it to false; either closes a window
 * opened with ShowDialog and gives the caller the choice. Holding the left button anywhere on the
 * window drags it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using BackupUtilities;

namespace ScheduleLauncher
{
    /// <summary>
    /// Interaction logic for FullSysWarning.xaml
    /// </summary>
    public partial class FullSysWarning : Window
    {
        public FullSysWarning(DeviceList.BackupDevice dev)
        {
            InitializeComponent();
            DataContext = dev; // just in case

            // ok mask the bindings some more!
            tbModel.Text = dev.deviceModel;
            tbCapacity.Text = dev.capacity;
            tbDriveLetters.Text = dev.driveLetters;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
