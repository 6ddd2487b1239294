/*
 * Holds the main window's shared state as static fields, so every user of MainWindow sees one
 * configuration, job repository, log, pair of pipe clients and set of argument and mode flags. The
 * two enums name the help pages and the kinds of UI element. The pipe clients and singletons are
 * set up when the type is initialized.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupUtilities;

namespace BackupSettings
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //-----------------------------------------------------------------------------
        #region Variables

        public enum HelpStatePages
        {
            /// <summary>
            /// No explicit values are given, so IntroductionPage is 0 and each later page is one
            /// more; for example, SchedulerPage is 9.
            /// </summary>
            IntroductionPage,
            StartPageClone,
            StartPageBackup,
            SystemOrVhdPage,
            TargetDevicePage,
            FlashDrivePage,
            VhdManagerPage,
            LaunchOptionsPage,
            ExtraDataDrivePage,
            SchedulerPage,
            ReduceTransferPage,
            FormatConfigPage,
            CloudResultsPage,
            ConfirmationPage,
            FormatInProcessPage,
            TransferInProgress,
            TransferComplete,
            BackupJobManager,
            EncryptionPage,
            FullSystemVhdPage
        }

        public enum UiType
        {
            /// <summary>
            /// None is 0, so a default UiType value means no element kind; Next is 1 and the rest
            /// follow in order.
            /// </summary>
            None = 0,

            Next,
            Back,
            Help,
            GridHelp,
            GridDevCap,

            TrnMain,
            TrnFlyover,
            MainCaption,
            SmallCaption,

            Header,
            HeaderDark,
            Normal,
            NormalSmall,
            NormalVerySmall,
            NormalTiny,
            NormalLarge
        }

        public static BackupConfig     mBackupConfig  = BackupConfig.Instance;
        public static int              mFullBackup    = 0;
        public static AppArgumentType  mAppArguments  = AppArgumentType.None;
        public static string           mArgumentList  = string.Empty;
        public static string           ArgsVhdPath    = string.Empty;
        public static bool             ArgsIsInstallation = false;

        /// <summary>
        /// Nullable, so it starts as null, a state distinct from false.
        /// </summary>
        private static bool?           _argsIsLoadVhdManager;

        public static Logging           mAppLog      = new Logging(Logging.LogFile.MainApp);
        public static BackupJobRepository mJobs   = BackupJobRepository.Instance;
        public static TextBlock         mHelpMessage       = null;
        public static TextBlock         mHelpMessageHeader = null;

        /// <summary>
        /// Both pipe clients are created once for the type and log to the main app log file. Only
        /// the service pipe is public.
        /// </summary>
        private static PipeClient mProgressPipe = new PipeClient(PipeAccess.Progress, Logging.LogFile.MainApp);
        public static PipeClient mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.MainApp);

        private static MainWindowBindingSettings mMwbs = MainWindowBindingSettings.Instance;

        /// <summary>
        /// Both mode flags start false and are shared by all code that reads them through
        /// MainWindow.
        /// </summary>
        public static bool mReduceTrnsActive = false;
        public static bool mVhdActive = false;
        #endregion Variables
    }
}
