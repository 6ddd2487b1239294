/*
 * Routes the wizard's Next and Back buttons between tab pages. The route depends on which tab is
 * selected, flags on the current job, product edition flags in mBackupConfig and the site license
 * settings. Both handlers test the tabs one after another, and the first selected tab decides
 * whether another page is shown through DisplayUiPage, a tab is selected directly, or the work is
 * handed to that page's own next or back handler. SchedulerNextHandler and LaunchFormatterScreen
 * are shared exits reached from several Next branches. All of them read and change shared state
 * such as MainWindowBindingSettings.Instance.IsDoneButton, CtrlBackupJobList.mEdit and page fields
 * that stay null until their page has been created.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;

using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupUtilities;
using Shared;

namespace BackupSettings
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Checks the tabs in a fixed order and acts only on the first one found selected. The
        /// install and introduction tabs both lead to the boot target page. Some branches write to
        /// the job or the schedule before moving on, so calling this method twice is not harmless.
        /// </summary>
        public void Next_ClickHandler( object sender, RoutedEventArgs e )
        {
            if( TabItem1Install.IsSelected )
                DisplayUiPage( UiPage.BootTargetPage );
            else if( TabItemIntroduction.IsSelected )
                DisplayUiPage( UiPage.BootTargetPage );
            else if( TabItemInstallBackup.IsSelected )
                mInstallBackupPage.InstallBackupNextHandler();
            else if( TabItem8OnConnect.IsSelected )
            {
                // Launch options are written first, so the job reflects what is on screen before
                // the schedule checkbox and the Done button mode are read.
                mLaunchOptionsPage.FlushLaunchOptions();

                // In ViewScheduleButton mode this whole block is skipped and the job's schedule is
                // left as it is. In any other mode, an unchecked create-schedule box removes the
                // schedule, and a checked box sends the user to the scheduler page instead.
                if( MainWindowBindingSettings.Instance.IsDoneButton != ( int )DoneButtonType.ViewScheduleButton )
                {
                    if( mLaunchOptionsPage.chkCreateSchedule.IsChecked == false )
                    {
                        // user has cleared the create schedule flag, so drop the schedule
                        mJobs.mCurrentJob.RemoveSchedule();
                        // The removal is saved before navigating. A VHD system backup still goes
                        // to the full system scheduler page without a regular schedule, and the
                        // return stops the edit and edition checks below from also running.
                        mJobs.mCurrentJob.FlushJobChanges();
                        if( mJobs.mCurrentJob.IsVhdSystemBackup )
                        {
                            DisplayUiPage( UiPage.FullSystemSchedulerPage );
                            return;
                        }
                    }
                    else
                    {
                        // Returning here leaves the remaining routing to the scheduler tab's own
                        // Next, which continues through SchedulerNextHandler.
                        DisplayUiPage( UiPage.SchedulerPage );
                        return;
                    }
                }

                // When an existing job is being edited, the next page comes from the Done mode,
                // the job type and the edition. A new job goes on to the data drive page, the
                // reduce transfer page or the formatter.
                if( CtrlBackupJobList.mEdit )
                {
                    if( MainWindowBindingSettings.Instance.IsDoneButton == ( int )DoneButtonType.ViewScheduleButton )
                    {
                        // The Done mode is set back to ReturnToProduct, so the next pass through
                        // the options tab runs the normal schedule checks again.
                        MainWindowBindingSettings.Instance.IsDoneButton = ( int )DoneButtonType.ReturnToProduct;
                        DisplayUiPage( UiPage.BackupJobListPage );
                    }
                    else if( mJobs.mCurrentJob.IsVhdSystemBackup )
                        DisplayUiPage( UiPage.VhdManagerPage );
                    else if( OSVersionInfo.IsProVersion && !mBackupConfig.BitLockerNotSupported )
                        DisplayUiPage( UiPage.EncryptionPage );
                    else
                        DisplayUiPage( UiPage.BackupJobListPage );
                }
                else if( mBackupConfig.ConfigExecutiveSoftware && mJobs.mCurrentJob.IsSystemBackup && !mJobs.mCurrentJob.IsVhdSystemBackup )
                    DisplayUiPage( UiPage.SysDataBackupPage );
                else if( mReduceTrnsActive && !mBackupConfig.ConfigProfessionalSoftware && !mBackupConfig.ConfigSecureBootSoftware )
                {
                    // The reduce transfer page is displayed on its first use. Once the page object
                    // exists, Init is called on it instead of displaying it again.
                    if( mReduceTransferPage == null )
                        DisplayUiPage( UiPage.ReduceTransferPage );
                    else
                        mReduceTransferPage.Init();
                }
                else
                    LaunchFormatterScreen();
            }
            else if( TabItem9Scheduler.IsSelected )
            {
                // Leaving the scheduler forward clears the schedule flag on the job list control.
                CtrlBackupJobList.mSchedule = false;
                // For VHD system backups the scheduler is followed by the full system scheduler
                // page, unless the Done mode is DoneButton, in which case the shared scheduler
                // exit runs directly.
                if( mJobs.mCurrentJob.IsVhdSystemBackup )
                {
                    if( MainWindowBindingSettings.Instance.IsDoneButton == ( int )DoneButtonType.DoneButton )
                        SchedulerNextHandler();
                    else
                        DisplayUiPage( UiPage.FullSystemSchedulerPage );
                }
                else
                    SchedulerNextHandler();
            }
            else if( TabItemFullSystem.IsSelected )
            {
                // If UpdateHostCapacity returns false, the user stays on the full system page.
                if( !mFullSystemSchedulerPage.UpdateHostCapacity() )
                    return;
                else if( mJobs.mCurrentJob.IsVhdSystemBackup )
                {
                    // The null-conditional with ?? false treats a formatter page that was never
                    // created as not too small. Only a page that flags the target as too small
                    // clears mCurrentDevice.
                    if( mFormatterPage?.mIsTargetDevTooSmall ?? false )
                        mCurrentDevice = string.Empty;
                }

                // VHD and non-VHD jobs both leave this tab through the shared scheduler exit.
                SchedulerNextHandler();
            }

            else if( TabItem2ReduceTransfer.IsSelected )
                mReduceTransferPage.ReduceTransferNextHandler();

            else if( TabItem5Formatter.IsSelected )
            {
                // A last partition column wider than zero means space is left after the backup
                // partitions, which the popup refuses when an extra data drive is requested. If
                // either page is null, the width comparison is against null and evaluates false,
                // so no popup appears.
                if( mSysDataBackupPage?.toggleCreateDataDrive.IsChecked == true && mFormatterPage?.grdTab5TrgParts.ColumnDefinitions[ mFormatterPage.grdTab5TrgParts.ColumnDefinitions.Count - 1 ].ActualWidth > 0 )
                {
                    // The popup is modal, and the return keeps the user on the formatter tab.
                    new PopupDialog( SkinSettingsAccess.ProductName, "When creating an extra drive, you can not leave\r\nfree space at the end of your backup drive.", false ).ShowDialog();
                    return;
                }

                // The encryption page is offered only when the edition is neither Professional nor
                // Survival, BitLocker is supported, no VHD is active, the OS is a Pro version, and
                // the site license is off or allows BitLocker during install. If the outer test
                // passes but the inner one fails, control falls through to the confirm page.
                if( ( mBackupConfig.ConfigProfessionalSoftware == false && mBackupConfig.ConfigSurvivalSoftware == false ) && mBackupConfig.BitLockerSupported && !mVhdActive )
                {
                    if( OSVersionInfo.IsProVersion && ( !SiteLicenseConfig.Instance.SiteLicenseEnabled ||
                        SiteLicenseConfig.Instance.AllowBitLockerDuringInstall ) )
                    {
                        DisplayUiPage( UiPage.EncryptionPage );
                        return;
                    }
                }
                else if( mBackupConfig.ConfigProfessionalSoftware && !ArgsIsRestoreProcess )
                {
                    // Professional editions outside a restore show cloud results before the
                    // confirm page.
                    DisplayCloudResultsPage();
                    return;
                }

                // This is the default route from the formatter when no earlier branch returned.
                DisplayUiPage( UiPage.ConfirmPage );
            }

            else if( TabItemCloudResults.IsSelected )
                DisplayUiPage( UiPage.ConfirmPage );

            else if( TabItemEncryption.IsSelected )
                mEncryptionPage.NextHandler();

            else if( TabItem4Confirm.IsSelected )
                mConfirmPage.TargetDeviceAccepted_Click( null, null );

            else if( TabItem3Destination.IsSelected )
            {
                // In edit mode the new target is applied at once and the user returns to launch
                // options, instead of going through the boot target page's normal Next handling.
                if( CtrlBackupJobList.mEdit )
                {
                    mBootTargetPage.ChangeBackupTarget();
                    DisplayUiPage( UiPage.LaunchOptionsPage );
                }
                else
                    mBootTargetPage.BootTargetNextHandler();
            }

            else if( TabItemVhdManager.IsSelected )
            {
                // In DoneButton mode, Next on the VHD manager finishes editing: it clears the edit
                // and VHD-manager flags before returning to the job list.
                if( MainWindowBindingSettings.Instance.IsDoneButton == ( int )DoneButtonType.DoneButton )
                {
                    CtrlBackupJobList.mEdit = false;
                    ArgsIsLoadVhdManager = false;
                    DisplayUiPage( UiPage.BackupJobListPage );
                }
                else
                    mVhdManagerPage.VhdManagerNextHandler();
            }

            else if( TabItemVhdRestore.IsSelected )
                mVhdRestorePage.VhdRestoreNextHandler();

            else if( TabItemSystemOrVhd.IsSelected )
                mSystemOrVhdPage.SystemOrVhdNextHandler();

            else if( TabItem6Backup.IsSelected )
                mBackupInProgressPage.InProgressNextHandler();

            else if( TabItem7Results.IsSelected )
                mBackupResultsPage.ResultsNextHandler();

            else if( TabSysDataBackup.IsSelected )
            {
                // These log lines record the three values that decide the branch below.
                mAppLog.LogText( $"{nameof( Next_ClickHandler )}: mFormatterPage == null -> {mFormatterPage == null}" );
                mAppLog.LogText( $"{nameof( Next_ClickHandler )}: mDataVaultExists={mSysDataBackupPage.mDataVaultExists}" );
                mAppLog.LogText( $"{nameof( Next_ClickHandler )}: mDataVaultStatusChanged={mSysDataBackupPage.mDataVaultStatusChanged}" );

                // The formatter is launched again when it was never created, when the data vault
                // status changed, or when the user chose to edit the drive configuration.
                // Otherwise the existing layout is kept and the user moves straight on.
                if( ( mFormatterPage == null || mSysDataBackupPage.mDataVaultStatusChanged == true || mSysDataBackupPage.toggleEditDriveConfig.IsChecked == true ) )
                    LaunchFormatterScreen();
                else
                {
                    // Only BitLocker support and a Pro OS are checked on this route. The site
                    // license BitLocker option used on the formatter tab is not read here.
                    if( mBackupConfig.BitLockerSupported && OSVersionInfo.IsProVersion )
                        DisplayUiPage( UiPage.EncryptionPage );
                    else
                        DisplayUiPage( UiPage.ConfirmPage );
                }
            }
        }

        /// <summary>
        /// The scheduler and full system tabs both end here. IsFullSystemSchedule is true only when
        /// the scheduler page exists and its mBackupMask is nonzero, so a scheduler page that was
        /// never opened gives false.
        /// </summary>
        public void SchedulerNextHandler()
        {
            if( mSchedulerPage != null )
                mSchedulerPage.FlushAndRebuildSchedule();
            mJobs.mCurrentJob.IsFullSystemSchedule = ( mSchedulerPage != null && mSchedulerPage.mBackupMask != 0 );

            //for use when returning from Edit, will skip rest of install screens
            if( MainWindowBindingSettings.Instance.IsDoneButton != ( int )DoneButtonType.ReturnToProduct )
            {
                // Any Done mode other than ReturnToProduct is reset and sends the user back to the
                // job list. The next call with ReturnToProduct then reaches the routing branches
                // below.
                MainWindowBindingSettings.Instance.IsDoneButton = ( int )DoneButtonType.ReturnToProduct;
                DisplayUiPage( UiPage.BackupJobListPage );
            }
            else if( CtrlBackupJobList.mEdit && !mBackupConfig.ConfigProfessionalSoftware && !mBackupConfig.BitLockerNotSupported && OSVersionInfo.IsProVersion )
                DisplayUiPage( UiPage.EncryptionPage );
            else if( mReduceTrnsActive && !mBackupConfig.ConfigProfessionalSoftware )
            {
                // This uses the same first-use rule for the reduce transfer page as the launch
                // options route.
                if( mReduceTransferPage == null )
                    DisplayUiPage( UiPage.ReduceTransferPage );
                else
                    mReduceTransferPage.Init();
            }
            else if( mBackupConfig.ConfigExecutiveSoftware && !mJobs.mCurrentJob.IsVhdSystemBackup )
            {
                DisplayUiPage( UiPage.SysDataBackupPage );
            }
            else
            {
                // This is the fallback when no encryption, reduce transfer or data drive page
                // applies.
                LaunchFormatterScreen();
            }
        }

        /// <summary>
        /// mBackDuringInstall is set before any tab check, on every Back press, whichever tab is
        /// selected.
        /// </summary>
        private void Back_ClickHandler( object sender, RoutedEventArgs e )
        {
            mBackDuringInstall = true;

            if( TabItem8OnConnect.IsSelected )
            {
                // For VHD backups outside edit mode, the VHD manager tab is selected directly
                // instead of through DisplayUiPage, and its prompt text is reset. The return skips
                // the restore-process check below.
                if( mJobs.mCurrentJob.IsVhdSystemBackup )
                {
                    if( CtrlBackupJobList.mEdit )
                        DisplayUiPage( UiPage.BackupJobListPage );
                    else
                    {
                        // When started for a specific job, Back is disabled on the VHD manager
                        // page.
                        if( ArgsIsJobGuid )
                            btnBack.IsEnabled = false;
                        TabItemVhdManager.IsSelected = true;
                        mVhdManagerPage.mFlashingTextBinding.FlashingText = AppStrings.Vhd_BrowseDesc;
                    }
                    return;
                }
                else if( CtrlBackupJobList.mEdit )
                    DisplayUiPage( UiPage.BackupJobListPage );
                else if( SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowTargetDuringInstall )
                    DisplayUiPage( UiPage.SystemOrVhdPage );
                else
                    DisplayUiPage( UiPage.BootTargetPage );
                // During a restore, Back is disabled once the user has gone back from launch
                // options.
                if( ArgsIsRestoreProcess )
                    btnBack.IsEnabled = false;
            }
            else if( TabItem9Scheduler.IsSelected )
            {
                // Going back from the scheduler resets the Done mode. Under a site license the
                // first allowed earlier page is chosen, in the order options, target, VHDs. If
                // none is allowed, no page change is made.
                MainWindowBindingSettings.Instance.IsDoneButton = ( int )DoneButtonType.ReturnToProduct;
                if( SiteLicenseConfig.Instance.SiteLicenseEnabled )
                {
                    if( SiteLicenseConfig.Instance.AllowOptionsDuringInstall )
                        DisplayUiPage( UiPage.LaunchOptionsPage );
                    else if( SiteLicenseConfig.Instance.AllowTargetDuringInstall )
                        DisplayUiPage( UiPage.BootTargetPage );
                    else if( SiteLicenseConfig.Instance.AllowVhdsDuringInstall )
                        DisplayUiPage( UiPage.SystemOrVhdPage );
                }
                else
                    DisplayUiPage( UiPage.LaunchOptionsPage );
            }
            else if( TabItemFullSystem.IsSelected )
            {
                // The return skips the remaining tab checks once the full system page has chosen
                // between the scheduler and launch options.
                if( mLaunchOptionsPage.chkCreateSchedule.IsChecked == true )
                    DisplayUiPage( UiPage.SchedulerPage );
                else
                    DisplayUiPage( UiPage.LaunchOptionsPage );
                return;
            }
            else if( TabItemEncryption.IsSelected )
            {
                // In edit mode, encryption goes back to the scheduler when a schedule is
                // requested, and to launch options otherwise.
                if( CtrlBackupJobList.mEdit )
                {
                    if( mLaunchOptionsPage.chkCreateSchedule.IsChecked == true )
                        DisplayUiPage( UiPage.SchedulerPage );
                    else
                        DisplayUiPage( UiPage.LaunchOptionsPage );
                    return;
                }
                else if( !ArgsIsRestoreProcess && mSysDataBackupPage != null && ( mSysDataBackupPage.mDataVaultExists == true && mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true || mSysDataBackupPage.toggleEditDriveConfig.IsChecked == false ) )
                {
                    // In the condition above, && binds tighter than ||. The data drive page is
                    // chosen when the vault exists and create-data-drive is checked, or when
                    // edit-drive-config is unchecked, provided this is not a restore and the page
                    // exists.
                    DisplayUiPage( UiPage.SysDataBackupPage );
                    return;
                }

                // Otherwise the formatter tab is selected directly. Back stays enabled unless the
                // site license is on and forbids options, target and VHDs during install.
                GetHelpMessage( HelpStatePages.FormatConfigPage );
                btnBack.IsEnabled = !( SiteLicenseConfig.Instance.SiteLicenseEnabled &&
                    !SiteLicenseConfig.Instance.AllowOptionsDuringInstall &&
                    !SiteLicenseConfig.Instance.AllowTargetDuringInstall &&
                    !SiteLicenseConfig.Instance.AllowVhdsDuringInstall );
                btnNext.IsEnabled = true;
                TabItem5Formatter.IsSelected = true;
            }

            else if( TabItem4Confirm.IsSelected )
            {
                // The confirmation box is cleared so the user has to tick it again when returning
                // to the confirm page. Next is also made visible again.
                mConfirmPage.chkTab4Confirm.IsChecked = false;
                btnNext.Visibility = Visibility.Visible;
                mFormatterPage.mFlashingTextBinding.FlashingText = AppStrings.Page4_tbTitle;
                // These are the same encryption conditions as Next uses on the formatter. If the
                // edition and OS tests pass but the site license forbids BitLocker, the user lands
                // on the formatter.
                if( mBackupConfig.ConfigProfessionalSoftware == false && mBackupConfig.ConfigSurvivalSoftware == false && mBackupConfig.BitLockerSupported && OSVersionInfo.IsProVersion && !mVhdActive )
                {
                    if( !SiteLicenseConfig.Instance.SiteLicenseEnabled || SiteLicenseConfig.Instance.AllowBitLockerDuringInstall )
                    {
                        DisplayUiPage( UiPage.EncryptionPage );
                        return;
                    }
                }
                else
                {
                    // adjust navigation to screen with higher priority
                    if( mBackupConfig.ConfigExecutiveSoftware && mSysDataBackupPage != null && ( mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true && mSysDataBackupPage.mDataVaultExists == true ) )
                    {
                        DisplayUiPage( UiPage.SysDataBackupPage );
                        return;
                    }
                    else if( mBackupConfig.ConfigProfessionalSoftware && !ArgsIsRestoreProcess )
                    {
                        DisplayUiPage( UiPage.CloudResultsPage );
                        return;
                    }
                }

                // Back is disabled here only when the site license blocks every earlier page and
                // scheduling as well.
                GetHelpMessage( HelpStatePages.FormatConfigPage );
                btnNext.IsEnabled = true;
                TabItem5Formatter.IsSelected = true;
                if( SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowOptionsDuringInstall && !SiteLicenseConfig.Instance.AllowTargetDuringInstall && !SiteLicenseConfig.Instance.AllowVhdsDuringInstall && !SiteLicenseConfig.Instance.OptionSchedule )
                    btnBack.IsEnabled = false;
            }
            else if( TabItemCloudResults.IsSelected )
            {
                // Cloud results step back to the formatter tab, selected directly.
                GetHelpMessage( HelpStatePages.FormatConfigPage );
                TabItem5Formatter.IsSelected = true;
            }
            else if( TabItem5Formatter.IsSelected || TabItem2ReduceTransfer.IsSelected )
            {
                // Because this if has no braces, reduce transfer is shown only when leaving the
                // formatter with reduce transfer active, and only for editions that are neither
                // Professional nor SecureBoot, or during a restore. Leaving the reduce transfer
                // tab itself never returns to it.
                if( ( mBackupConfig.ConfigProfessionalSoftware == false && mBackupConfig.ConfigSecureBootSoftware == false ) || ArgsIsRestoreProcess )
                    if( !TabItem2ReduceTransfer.IsSelected && mReduceTrnsActive )
                    {
                        DisplayUiPage( UiPage.ReduceTransferPage );
                        return;
                    }
                // For system backups outside a restore, Executive editions go back to the data
                // drive page and Professional editions go back to launch options.
                if( !ArgsIsRestoreProcess && ( mBackupConfig.ConfigExecutiveSoftware || mBackupConfig.ConfigProfessionalSoftware ) && mJobs.mCurrentJob.IsSystemBackup && !mJobs.mCurrentJob.IsVhdSystemBackup )
                {
                    if( mBackupConfig.ConfigExecutiveSoftware )
                        DisplayUiPage( UiPage.SysDataBackupPage );
                    else
                        DisplayUiPage( UiPage.LaunchOptionsPage );
                }
                else
                {
                    // Hides the partition grid and enables Next. The chain below then picks the
                    // earlier page, and the first condition that matches wins.
                    ChangeAOSTabConfiguration( 3, 2, false );
                    mFormatterPage.grdTab5TrgParts.Visibility = Visibility.Hidden;
                    btnNext.IsEnabled = true;
                    // For cloning software, the destination tab is selected directly, and the
                    // previous device is highlighted again later at SystemIdle priority, so the
                    // pending UI work runs first. The discarded result means nothing waits for it.
                    if( mBackupConfig.ConfigCloningSoftware )
                    {
                        GetHelpMessage( HelpStatePages.TargetDevicePage );
                        TabItem3Destination.IsSelected = true;
                        // highlight previously selected device
                        _ = Application.Current.Dispatcher.BeginInvoke( DispatcherPriority.SystemIdle, new ThreadStart( delegate
                        {
                            // Each device's selection flag is set true only when its signature
                            // matches mDevice, which clears every other device.
                            foreach( Model.Devices dev in devices._devices )
                                dev.IsDeviceSelected = ( dev.DeviceSignature == mDevice.DeviceSignature );
                        } ) );
                        // Only the CBS interface changes the boot target prompt text here.
                        if( mBackupConfig.IsCbsUi )
                            mBootTargetPage.mFlashingTextBinding.FlashingText = AppStrings.Page2_tbTitle;
                    }
                    else if( mDevice.IsVhdDevice && !ArgsIsRestoreProcess )
                        DisplayUiPage( UiPage.FullSystemSchedulerPage );
                    else if( mDevice.IsVhdDevice && ArgsIsRestoreProcess )
                    {
                        // During a VHD restore, Back is disabled on the restore page so the user
                        // cannot step further back.
                        btnBack.IsEnabled = false;
                        DisplayUiPage( UiPage.VhdRestorePage );
                    }
                    else if( mBackupJobListPage != null && mBackupJobListPage.mLaunchBackup && mJobs.mCurrentJob.IsVhdSystemBackup )
                        DisplayUiPage( UiPage.VhdManagerPage );
                    else if( mBackupJobListPage != null && mBackupJobListPage.mLaunchBackup )
                        DisplayUiPage( UiPage.BackupJobListPage );
                    else if( ArgsIsRestoreProcess )
                        DisplayUiPage( UiPage.BootTargetPage );
                    else if( !mBackupConfig.ConfigSurvivalSoftware && mLaunchOptionsPage != null && mLaunchOptionsPage.chkCreateSchedule.IsChecked == true )
                        DisplayUiPage( UiPage.SchedulerPage );
                    else if( SiteLicenseConfig.Instance.SiteLicenseEnabled == false )
                        DisplayUiPage( UiPage.LaunchOptionsPage );
                    else if( SiteLicenseConfig.Instance.AllowOptionsDuringInstall )
                        DisplayUiPage( UiPage.LaunchOptionsPage );
                    else if( SiteLicenseConfig.Instance.AllowTargetDuringInstall )
                        DisplayUiPage( UiPage.BootTargetPage );
                    else
                        DisplayUiPage( UiPage.SystemOrVhdPage );
                }
            }
            else if( TabItem3Destination.IsSelected )

            {
                // Calls StopClosePopupThread before any navigation away from the destination tab.
                CloseAutoPlay.StopClosePopupThread();

                // The order matters: edit mode wins, then a flash-drive-only launch closes the
                // app, then a missing source device switches the list back to source selection.
                if( CtrlBackupJobList.mEdit )
                    DisplayUiPage( UiPage.LaunchOptionsPage );
                else if( ArgsIsCreateFlashDriveNow )
                    CloseApp();
                else if( !mBootTargetPage.mIsCurrentDriveSource && devices.mSourceNotFound )
                    mBootTargetPage.ConfigureDeviceScreen( DeviceListDisplay.ShowSourceDevice );
                else if( ArgsIsLoadJobEditor )
                {
                    // When the job editor is open for a backup launch with a chosen device, unused
                    // jobs are removed before returning to the list. Without a backup launch, the
                    // nested chain picks the SystemOrVhd page, the list or the install page.
                    if( mBackupJobListPage.mLaunchBackup )
                    {
                        if( mDevice != null )
                            BackupJobRepository.Inst.RemoveUnusedJobs();
                        DisplayUiPage( UiPage.BackupJobListPage );
                    }
                    else
                        if( mBackupConfig.ConfigExecutiveSoftware && mBackupConfig.ConfigVhdAccess )
                        DisplayUiPage( UiPage.SystemOrVhdPage );
                    else if( CtrlBackupJobList.mEdit || mBackupConfig.ConfigSurvivalSoftware )
                        DisplayUiPage( UiPage.BackupJobListPage );
                    else
                        DisplayUiPage( UiPage.InstallPage );
                }
                else if( mBackupConfig.ConfigExecutiveSoftware && mBackupConfig.ConfigVhdAccess )
                    DisplayUiPage( UiPage.SystemOrVhdPage );
                else
                    DisplayUiPage( UiPage.InstallPage );
                // Runs after every branch of the destination tab, including the one that calls
                // CloseApp.
                ChangeAOSTabConfiguration( 2, 1, false );
            }
            else if(TabItemVhdManager.IsSelected)
            {
                // Edit mode returns to options, a pending backup launch returns to the job list,
                // and anything else goes to the system-or-VHD choice.
                if( CtrlBackupJobList.mEdit )
                    DisplayUiPage( UiPage.LaunchOptionsPage );
                else if( mBackupJobListPage != null && mBackupJobListPage.mLaunchBackup )
                    DisplayUiPage( UiPage.BackupJobListPage );
                else
                    DisplayUiPage( UiPage.SystemOrVhdPage );
            }
            else if( TabItemSystemOrVhd.IsSelected )
                DisplayUiPage( UiPage.InstallPage );
            else if( TabItemInstallBackup.IsSelected )
                mInstallBackupPage.InstallBackupBackHandler();
            else if( TabSysDataBackup.IsSelected )
                if( SiteLicenseConfig.Instance.SiteLicenseEnabled )
                {
                    // Under a site license the data drive page goes back to options or else the
                    // target page. If neither is allowed, nothing changes.
                    if( SiteLicenseConfig.Instance.AllowOptionsDuringInstall )
                        DisplayUiPage( UiPage.LaunchOptionsPage );
                    else
                    if( SiteLicenseConfig.Instance.AllowTargetDuringInstall )
                        DisplayUiPage( UiPage.BootTargetPage );
                }
                else
                    DisplayUiPage( UiPage.LaunchOptionsPage );
        }

        /// <summary>
        /// Works in two phases. While the boot target page is selecting the source, the selected
        /// item becomes the source by signature, the list switches to target devices, and
        /// mPreviousIndex is set to -1. Only a later call, once the source is no longer current,
        /// shows the formatter. Any exception is logged and not rethrown, so the current page
        /// stays; for example, a selection that is not a Model.Devices gives null from as, and the
        /// next line throws.
        /// </summary>
        public void LaunchFormatterScreen()
        {
            try
            {
                if( mBootTargetPage.mIsCurrentDriveSource )
                {
                    devices.mSourceDevicePtr = mBootTargetPage.listView1.SelectedItem as Model.Devices;
                    devices.mSourceDeviceSig = devices.mSourceDevicePtr.DeviceSignature;
                    devices.FlushSelectionDevice( devices.mSourceDevicePtr.DeviceSignature, string.Empty, default, default );
                    mBootTargetPage.ConfigureDeviceScreen( DeviceListDisplay.ShowTargetDevice );
                    mBootTargetPage.mPreviousIndex = -1;
                }
                else
                    DisplayUiPage( UiPage.FormatterPage );
            }
            catch( Exception e )
            {
                mAppLog.LogError( $"{nameof( LaunchFormatterScreen )}: Exception error=" + e.Message );
            }
        }
    }
}
