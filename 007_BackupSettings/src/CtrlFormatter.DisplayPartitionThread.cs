/*
 * Chooses the wizard page that follows the partition setup step, running as a callback that
 * receives an unused state object and pushes all of its UI work onto the control's dispatcher. The
 * first dispatched block resets the partition defaults and then sends the user back to the boot
 * target page, into the exclusion warning, or on toward a later page. Page choice for the normal
 * path is queued again at idle priority. State is shared through static members such as mInstance,
 * mMainWin and mBackupConfig.
 */
using System;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Alphaleonis.Win32.Filesystem;

using static BackupSettings.Shared.ScanningForDataExclusion;

using BackupUtilities;

using Microsoft.Win32;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlFormatter.xaml
    /// </summary>
    public partial class CtrlFormatter : UserControl
    {
        private class DisplayPartitionThread
        {
            #region Private Fields

            private readonly MainWindow mMw = CtrlBootTarget.mMainWin;
            /// <summary>
            /// The value is read once when the object is constructed, so mInstance must already be
            /// set before this thread object is created.
            /// </summary>
            private readonly CtrlFormatter mCf = mInstance;

            #endregion Private Fields

            #region Public Methods

            /// <summary>
            /// Displays the partition configuration page and moves on to the next page once the target is known to fit.
            /// </summary>
            public void DisplayTargetPartitions(object stateInfo)
            {
                try
                {
                    // Invoke blocks the calling thread until the delegate finishes and passes its
                    // exceptions back to the caller, so the Exit log below is written only
                    // afterward.
                    mCf.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback((c) =>
                    {
                        // Reruns the default-partitions check box handler directly, with null
                        // sender and arguments.
                        mCf.chkTab5DefaultParts_Checked(null, null);
                        mCf.FormatterSubCaption.Visibility = Visibility.Visible;
                        Mouse.OverrideCursor = null;

                        // The target must be too small and the bail count must be 2 or more to
                        // return to the boot target page.
                        if (mCf.mIsTargetDevTooSmall && mInstance.mBailRequired > 1)
                        {
                            mMainWin.DisplayUiPage(UiPage.BootTargetPage);
                            return;
                        }

                        #region Warning Skip to main screen Reduce Transfer

                        // For example, a professional configuration in a restore run whose target
                        // fits skips this block entirely.
                        if (((mBackupConfig.ConfigProfessionalSoftware || mBackupConfig.ConfigSecureBootSoftware)
                            && !MainWindow.ArgsIsRestoreProcess) || mCf.mIsTargetDevTooSmall)
                        {
                            // Once the reduce-transfer page exists, coming back here does not
                            // launch the warning again.
                            if (Inst.mSelectedTotal == 0 && mMainWin.mReduceTransferPage == null)
                            {
                                MainWindow.mAppLog.LogText("DisplayTargetPartitions: Target device is too small " +
                                    "-> launching DisplayExclusionWarningAndAdorner");

                                // On the professional or secure-boot non-restore path this
                                // argument is false; it is true only when the block was entered
                                // because the target is too small.
                                mInstance.DisplayExclusionWarningAndAdorner(
                                    !mBackupConfig.ConfigProfessionalSoftware && !mBackupConfig.ConfigSecureBootSoftware
                                    || MainWindow.ArgsIsRestoreProcess);
                                MainWindow.mReduceTrnsActive = true;

                                return;
                            }
                        }

                        #endregion

                        MainWindow.mAppLog.LogText("DisplayTargetPartitions: Target device fits");
                        // Failing to delete the file is only logged and does not stop navigation.
                        try
                        {
                            //remove exclusions list in case of back button from confirm page
                            if (Inst.mSelectedTotal == 0 && File.Exists(Logging.GetExcludedDataListPath()))
                                File.Delete(Logging.GetExcludedDataListPath());
                        }
                        catch (Exception ex)
                        {
                            MainWindow.mAppLog.LogText("DisplayTargetPartitions: Exception error removing excluded data list=" + ex.Message);
                        }

                        mMainWin.btnBack.IsEnabled = true;
                        mMainWin.btnNext.IsEnabled = true;

                        // With cloning software nothing is queued, so the user stays on this page
                        // with both buttons enabled.
                        if (!mBackupConfig.ConfigCloningSoftware)
                        {
                            // SystemIdle runs this later, once the dispatcher has no
                            // higher-priority work, and any exception it throws is not caught by
                            // this method.
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new ThreadStart(delegate
                            {
                                // A scheduled run that is not a full system backup falls through
                                // to the checks below.
                                if (MainWindow.ArgsIsScheduledBackup)
                                {
                                    if (MainWindow.ArgsIsFullSysBackup)
                                    {
                                        if (OSVersionInfo.IsProVersion && mBackupConfig.IsBitLockerOnSchedule && !MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
                                            mMainWin.DisplayUiPage(UiPage.EncryptionPage);
                                        else
                                            mMainWin.DisplayUiPage(UiPage.ConfirmPage);
                                        return;
                                    }
                                }

                                // When the drive-configuration edit toggle is on, the user stays
                                // on the current page.
                                if (mMainWin.mSysDataBackupPage != null && mMainWin.mSysDataBackupPage.toggleEditDriveConfig.IsChecked == true)
                                {
                                    MainWindow.mAppLog.LogText("DisplayTargetPartitions: User chose to edit the drive configuration");
                                    return;
                                }

                                // The encryption page needs all six conditions; otherwise a
                                // professional non-restore run goes to cloud results and every
                                // other case goes to confirm.
                                if (OSVersionInfo.IsProVersion
                                    && !mBackupConfig.BitLockerNotSupported
                                    && !MainWindow.mVhdActive
                                    && !mBackupConfig.ConfigProfessionalSoftware
                                    && !mBackupConfig.ConfigSurvivalSoftware
                                    && !mIsSiteInfoEncryptionSet)
                                {
                                    mMainWin.DisplayUiPage(UiPage.EncryptionPage);
                                }
                                else if (mBackupConfig.ConfigProfessionalSoftware && !MainWindow.ArgsIsRestoreProcess)
                                {
                                    mMainWin.DisplayUiPage(UiPage.CloudResultsPage);
                                }
                                else
                                    mMainWin.DisplayUiPage(UiPage.ConfirmPage);
                            }));
                        }
                    }), null);

                    MainWindow.mAppLog.LogText("DisplayTargetPartitions: Exit");
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitions - Exception Error=" + ex.Message);
                }
            }

            #endregion Public Methods
        }
    }
}
