/*
 * Implements the wizard page where the user picks a system backup or a data backup, then routes
 * the Next and Back buttons to the matching pages. The constructor sets static flags on
 * DirectorySelectorController, binds the flashing caption, and during a site-licensed installation
 * runs the Next handler at once. For a system backup, Next reuses the current job or creates a
 * system job, then picks the VHD choice page or the boot target page. For a data backup, it shows
 * the job browser dialog modally, saves the chosen job, starts the service's file watcher and
 * picks the next page from the dialog's result. All shared state lives in static members of
 * MainWindow and the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BackupUtilities;
using SqlItemQueue;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for main-installbackup.xaml
    /// </summary>
    public partial class CtrlInstallBackup : UserControl
    {
        /// <summary>
        /// Bound as the DataContext of InstallCaption, so changes to this object show up in the
        /// caption.
        /// </summary>
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();
       
        public CtrlInstallBackup()
        {
            try
            {
                // These static flags are set before InitializeComponent, so they are already set
                // when the XAML controls are created.
                BackupSettings.TreeBrowser.Controllers.DirectorySelectorController.mPublicJobBrowser = true;
                BackupSettings.TreeBrowser.Controllers.DirectorySelectorController.mFullTree = true;
                BackupSettings.TreeBrowser.Controllers.DirectorySelectorController.mIsTabs = true;
                InitializeComponent();
                this.InstallCaption.DataContext = mFlashingTextBinding;

                // During a site-licensed installation the page advances on its own as soon as it
                // is built, using whichever option the XAML checks by default.
                if (SiteLicenseConfig.Instance.SiteLicenseEnabled == true && MainWindow.ArgsIsInstallation == true)
                {
                    this.InstallBackupNextHandler();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the auto-advance, is only logged. The control is
                // still created.
                MainWindow.mAppLog.LogError("CtrlInstallBackup: Exception=" + ex.Message);
            }
        }

        public void InstallBackupNextHandler()
        {
            // Clears the static cached root item so the next tree browser starts without it.
            TreeBrowser.Controllers.DirectorySelectorController.mRootItemStatic = null;

            if (radSystemBackup.IsChecked == true)
            {
                // An existing job is kept. A system job is only created when none is current.
                if (MainWindow.mJobs.mCurrentJob == null)
                {
                    MainWindow.mJobs.CreateSystemJob();
                }

                // In a site-licensed installation, AllowVhdsDuringInstall decides the page in
                // place of ConfigVhdAccess, and the return skips the config check below.
                if (SiteLicenseConfig.Instance.SiteLicenseEnabled == true && MainWindow.ArgsIsInstallation == true)
                {
                    if (SiteLicenseConfig.Instance.AllowVhdsDuringInstall == true)
                    {
                        mMainWin.DisplayUiPage(UiPage.SystemOrVhdPage);
                    }
                    else
                    {
                        mMainWin.DisplayUiPage(UiPage.BootTargetPage);
                    }
                    return;
                }

                if (mBackupConfig.ConfigVhdAccess == true)
                {
                    mMainWin.DisplayUiPage(UiPage.SystemOrVhdPage);
                }
                else
                {
                    mMainWin.DisplayUiPage(UiPage.BootTargetPage);
                }
            }
            else
            {
                // The wait cursor covers the dialog's load and is cleared once ShowDialog returns.
                Mouse.OverrideCursor = Cursors.Wait;

                // The current job is cleared, and the dialog flags are set in create mode with a
                // reset, before the dialog is shown.
                MainWindow.mJobs.mCurrentJob = null;
                BackupSettings.Dialogs.BackupJobBrowser.mIsEdit = false;
                BackupSettings.Dialogs.BackupJobBrowser.mReset = true;
                bool? dlgResult = BackupSettings.Dialogs.BackupJobBrowser.Inst.ShowDialog();

                Mouse.OverrideCursor = null;

                if (dlgResult == true)
                {
                    // On acceptance, the job that the dialog left in mCurrentJob is used. Its id
                    // names the SQLite version map opened before the job changes are flushed.
                    ShortGuid jobId = MainWindow.mJobs.mCurrentJob.JobId;
                    SQLiteFileVersions SQLiteFileMap = new SQLiteFileVersions(jobId.ToString(), true, MainWindow.mAppLog);
                    MainWindow.mJobs.mCurrentJob.FlushJobChanges();

                    // The StartFileWatcher message is sent only after the job is flushed.
                    PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                    msg.id = PipeServer.MessageFlag.StartFileWatcher;
                    MainWindow.mServicePipe.SendMessage(msg);

                    MainWindow.mAppLog.LogText("InstallBackupNextHandler: SendMessage=StartFileWatcher");

                    // A result of 2 launches an incremental backup. In job editor mode the job
                    // list page is shown first, whatever the result.
                    if (MainWindow.ArgsIsLoadJobEditor)
                    {
                        mMainWin.DisplayUiPage(UiPage.BackupJobListPage);

                        if (BackupSettings.Dialogs.BackupJobBrowser.Inst.Result == 2)
                        {
                            mMainWin.LaunchIncrementalBackup(true);
                        }
                    }
                    else if (BackupSettings.Dialogs.BackupJobBrowser.Inst.Result == 2)
                    {
                        mMainWin.LaunchIncrementalBackup(true);
                    }
                    else if (BackupSettings.Dialogs.BackupJobBrowser.Inst.tsSchedule.IsChecked == true)
                    {
                        mMainWin.DisplayUiPage(UiPage.SchedulerPage);
                    }
                    else
                    {
                        mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
                    }
                }

                // The shared dialog instance is closed on every path, whether it was accepted or
                // cancelled.
                BackupSettings.Dialogs.BackupJobBrowser.Inst.Close();
            }
        }

        /// <summary>
        /// Going back discards any current job before returning to the job list.
        /// </summary>
        public void InstallBackupBackHandler()
        {
            if (MainWindow.mJobs.mCurrentJob != null)
            {
                MainWindow.mJobs.mCurrentJob.RemoveJob();
            }

            mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
        }

        private void tsSystemBackup_Checked(object sender, RoutedEventArgs e)
        {
            CheckNextButton();
        }

        private void tsDataBackup_Checked(object sender, RoutedEventArgs e)
        {
            CheckNextButton();
        }

        private void tsSystemBackup_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckNextButton();
        }

        private void tsDataBackup_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckNextButton();
        }

        /// <summary>
        /// Next is enabled when at least one of the two backup types is checked.
        /// </summary>
        private void CheckNextButton()
        {
            if (radSystemBackup.IsChecked == false && radDataBackup.IsChecked == false)
            {
                mMainWin.btnNext.IsEnabled = false;
            }
            else
            {
                mMainWin.btnNext.IsEnabled = true;
            }
        }

        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        /// <summary>
        /// Set once, when the type is first used. It is null if the application's main window is
        /// not a MainWindow.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
    }
}
