using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using BackupUtilities;

using Shared;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlInstall.xaml
    ///
    /// Handles Setting up of a Clone or Backup Drive displayed when no
    /// other drives are detected or the when the user press [Create
    /// Drive] button on the Job Setup Page.
    /// </summary>
    public partial class CtrlInstall : UserControl
    {
        #region Public Fields

        /// <summary>
        /// Resolved once when the type is first used, so Application.Current.MainWindow must
        /// already be a MainWindow by then; otherwise this stays null.
        /// </summary>
        public static MainWindow mMainWin =
            Application.Current.MainWindow as MainWindow;

        public FlashingCaption mFlashingTextBinding = new FlashingCaption();

        #endregion Public Fields

        #region Public Constructors

        /// <summary>
        /// Tab One - Home page
        /// </summary>
        public CtrlInstall()
        {
            InitializeComponent();

            // The alternate button style is applied only for cloning setups under that skin; other
            // setups keep the XAML styles.
            if (BackupConfig.Instance.ConfigCloningSoftware == true)
            {
                if (SkinSettingsAccess.IsAosUi)
                {
                    btnTabItem1Windows.Style = FindResource("PELBEDORButtonStyle") as Style;
                    btnTabItem1Usb.Style = FindResource("PELBEDORButtonStyle") as Style;
                    btnTabItem1Exit.Style = FindResource("PELBEDORButtonStyle") as Style;
                }
            }

            // the data context to force availability before visible
            InstallCaption.DataContext = mFlashingTextBinding;
            // Passed by ref so FormatText can act on the caption field itself.
            mMainWin.FormatText(ref InstallCaption, MainWindow.UiType.MainCaption);

            // A system job is created each time this control is constructed, before any run mode
            // is chosen.
            MainWindow.mJobs.CreateSystemJob();
        }

        #endregion Public Constructors

        #region Private Methods

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The URI is handed to the shell, which opens it with the default handler; Handled
            // stops the hyperlink from navigating inside the WPF frame.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void RunFromWindows_Click(object sender, RoutedEventArgs e)
        {
            // Skip CD or Flash drive as the running mode and just setup to
            // run from a Windows configuration

            // so display the pick drive to install screen.
            mMainWin.DisplayUiPage(UiPage.BootTargetPage);

            // do not show the option to adjust the flash drive format
            mMainWin.mBootTargetPage.stackFlashDriveFormatType.Visibility = Visibility.Collapsed;
        }

        private void RunFromCreateFlash_Click(object sender, RoutedEventArgs e)
        {
            // This page is also used when user clicks on create flash drive
            mMainWin.btnTabItem1Usb_Click(null, null);
        }

        private void RunFromProtected_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.btnTabItem1CD_Click(null, null);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.btnTabItem1Exit_Click(null, null);
        }

        #endregion Private Methods
    }
}
