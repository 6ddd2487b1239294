/*
 * Introduction page: when constructed, it binds the caption to a FlashingCaption object, formats
 * the caption and text as main captions, and creates the system job.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BackupUtilities;
using BackupSettings;
using System.Security.Principal;
using System.Security.AccessControl;
using BackupSettings.DataAccess;
using BackupSettings.Model;
using BackupSettings.Dialogs;
using System.Net.NetworkInformation;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for main-inroduction.xaml
    /// </summary>
    public partial class CtrlIntroduction : UserControl
    {
        /// <summary>
        /// Captured once, when the type is first used, from whichever main window is current at
        /// that time.
        /// </summary>
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        /// <summary>
        /// Data context for IntroCaption, set in the constructor.
        /// </summary>
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();

        public CtrlIntroduction()
        {
            InitializeComponent();
            IntroCaption.DataContext = mFlashingTextBinding;
            mMainWin.FormatText(ref IntroCaption, MainWindow.UiType.MainCaption);
            mMainWin.FormatText(ref IntroText, MainWindow.UiType.MainCaption);
            MainWindow.mJobs.CreateSystemJob();
        }

    }
}
