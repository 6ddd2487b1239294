/*
 * Secure-drive page: building it creates the system job, the create button moves to the boot
 * target page with its flash drive format choice hidden, and the exit button defers to the main
 * window's exit handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BackupUtilities;
using BackupSettings;

using System.Security.Principal;
using System.Security.AccessControl;
using BackupSettings.Model;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for main-installsecure.xaml
    /// </summary>
    public partial class CtrlSecure : UserControl
    {

        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public CtrlSecure()
        {
            InitializeComponent();
            MainWindow.mJobs.CreateSystemJob();
        }

        private void CreateSecureDrive_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.DisplayUiPage(UiPage.BootTargetPage);
            mMainWin.mBootTargetPage.stackFlashDriveFormatType.Visibility = Visibility.Hidden;
        }

        private void WipeSecureDrive_Click(object sender, RoutedEventArgs e)
        {
        }
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the main window's exit button handler, passing null for both the sender and
            // the event arguments.
            mMainWin.btnTabItem1Exit_Click(null, null);
        }
    }
}
