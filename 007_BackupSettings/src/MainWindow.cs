/*
 * Drives the later pages of the backup wizard in the main window (the in-progress page, the
 * results page and the job list) and turns the command line into a set of flags.
 * LaunchIncrementalBackup shows the in-progress page, then on a worker thread sends the service
 * pipe a LaunchBackup message holding the job GUID and option switches, and records the requested
 * mode in mFullBackup. DisplayBackupResultsPage later decodes the service's reply from
 * mPageManagerMessage, fills the results page, and either counts down to shutdown or closes a
 * scheduled run. UI changes go through the dispatcher. LoadAppArguments must run before any static
 * Args property is read, since those properties test bits of mAppArguments.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using BackupSettings.DataAccess;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;
using System.Xml.Linq;
using Shared;

#endregion

namespace BackupSettings
{
    public partial class MainWindow
    {
    /// <summary>
    /// Switches the window to the in-progress tab and resets its page for a new transfer, filling
    /// in the target description from a VHD file, a known device or a generic product label. All UI
    /// work runs inside one synchronous dispatcher call at ApplicationIdle priority.
    /// </summary>
    private void DisplayBackupInProgressPage()
            {
            try
            {                              
                // Clears the mode left over from a previous run; LaunchIncrementalBackup sets
                // mFullBackup to the full or differential value, and DisplayBackupResultsPage
                // reads it to pick its caption and the AutoPlay close.
                mFullBackup = 0;
                Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (ThreadStart)delegate
                {
                    btnBack.Visibility = Visibility.Hidden;
                    btnNext.IsEnabled = true;
    
                    // Only non-cloning runs keep a visible Next button and set the binding's
                    // IsDoneButton value; cloning hides Next for the whole transfer.
                    if (mBackupConfig.ConfigCloningSoftware == false)
                    {
                        btnNext.Visibility = Visibility.Visible;
                        MainWindowBindingSettings.Instance.IsDoneButton = 2;
                    }
                    else
                    {
                        btnNext.Visibility = Visibility.Hidden;
                    }
                    
                    TabItem6Backup.IsSelected = true;

                // The control is created and added to Tab6Grid only once and reused on later
                // backups, so every field shown below is reset on each call.
                if (mBackupInProgressPage == null)
                {
                        mBackupInProgressPage = new CtrlBackupInProgress();
                        Grid.SetRow(mBackupInProgressPage, 1);
                        Tab6Grid.Children.Add(mBackupInProgressPage);
                        mAppLog.LogText("DisplayBackupInProgressPage: mBackupInProgressPage initialized");
                    }
                    else
                    {
                        // A reused page gets its file total set to ulong.MaxValue rather than zero
                        // before the new run's totals arrive.
                        mBackupInProgressPage.mFileTotal = ulong.MaxValue;
                    }
                
                    // The three device fields are made visible first because the no-device branch
                    // below may have hidden them on an earlier run.
                    mBackupInProgressPage.tbTab6DeviceCapacity.Visibility = Visibility.Visible;
                    mBackupInProgressPage.tbTab6DeviceCapacityCap.Visibility = Visibility.Visible;
                    mBackupInProgressPage.tbTab6DeviceInterface.Visibility = Visibility.Visible;

                    // mDevice is looked up by the current job's TargetSignature only when it is
                    // still null, so a device chosen earlier in the wizard is kept.
                    if ((mDevice == null) && (devices.mAllDeviceSigLookup.ContainsKey(mJobs.mCurrentJob.TargetSignature)))
                    {
                        mDevice = (Devices)devices.mAllDeviceSigLookup[mJobs.mCurrentJob.TargetSignature];
                    }

                    // A VHD path from the /VHD command-line switch takes priority: the model shows
                    // the file name, the capacity is the file length, and the interface is left
                    // blank.
                    if (ArgsVhdPath != String.Empty)
                    {
                        mBackupInProgressPage.tbTab6DeviceInterface.Text = string.Empty;
                        mBackupInProgressPage.tbTab6DeviceModel.Text = Path.GetFileName(ArgsVhdPath);
                        mBackupInProgressPage.tbTab6DeviceCapacity.Text = ((ulong)new FileInfo(ArgsVhdPath).Length).ToFileSize();
                    }
                    else if (mDevice != null)
                    {
                        // With a device known, an active VHD from the VHD manager replaces the
                        // device model with the VHD file name, and an interface of "VHD" is shown
                        // as blank.
                        mBackupInProgressPage.tbTab6DeviceModel.Text = mVhdActive == true ? Path.GetFileName(CtrlVhdManager.mVhdPath) : mDevice.DeviceModel;
                        mBackupInProgressPage.tbTab6DeviceCapacity.Text = mDevice.DeviceCapacityStr;
                        mBackupInProgressPage.tbTab6DeviceInterface.Text = mDevice.DeviceInterface == "VHD" ? string.Empty : mDevice.DeviceInterface;
                    }
                    else
                    {
                        // With neither a VHD nor a device, a product label is shown and the
                        // capacity and interface fields are hidden; DisplayBackupResultsPage hides
                        // its matching fields when mDevice is null.
                        mBackupInProgressPage.tbTab6DeviceModel.Text = Logging.GetProductString + " " + BackupSettings.Resources.AppStrings.App_BackupDevice;
                        mBackupInProgressPage.tbTab6DeviceCapacity.Visibility = Visibility.Hidden;
                        mBackupInProgressPage.tbTab6DeviceCapacityCap.Visibility = Visibility.Hidden;
                        mBackupInProgressPage.tbTab6DeviceInterface.Visibility = Visibility.Hidden;
                    }

                    // Bind the device image to the target
                    mBackupInProgressPage.imgProgressTarget.DataContext = mDevice;

                    // Add text as per the type of transfer
                    if (mBackupConfig.IsBackupDriveBooted)
                    {
                        // The title follows a fixed precedence: booted from the backup drive means
                        // restore, otherwise the cloning configuration means transfer, otherwise
                        // it is a backup. The results page uses the same order for its window
                        // title.
                        mBackupInProgressPage.mFlashingTextBinding.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbTitleRestore;
                    }
                    else if (mBackupConfig.ConfigCloningSoftware)
                    {
                        mBackupInProgressPage.mFlashingTextBinding.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbTitleTransfer;
                    }
                    else
                    {
                        mBackupInProgressPage.mFlashingTextBinding.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbTitleBackup;
                    }
                    mBackupInProgressPage.mFlashingTextProgress.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbTransferData;

                    // Reset progress bar
                    mBackupInProgressPage.tbTab6FileNames.Text = "";
                    // The page's progress bar and the taskbar progress both go back to zero; the
                    // taskbar's ProgressValue uses the 0 to 1 range, which is why the results page
                    // sets it to 1 when done.
                    mBackupInProgressPage.pbTab6TransferProgress.Value = 0;
                    TaskbarItemInfo.ProgressValue = 0;
                    mBackupInProgressPage.tbTab6TotalPercent.Text = "0%";
                    mBackupInProgressPage.tbTab6FileCurrent.Text = "0";
                    mBackupInProgressPage.tbTab6ByteCurrent.Text = "0";
                    // File and byte totals show a "calculating" text until progress messages from
                    // the pipe replace them.
                    mBackupInProgressPage.tbTab6FileTotal.Text = BackupSettings.Resources.AppStrings.Page5_tbCalculating;  
                    mBackupInProgressPage.tbTab6ByteTotal.Text = BackupSettings.Resources.AppStrings.Page5_tbCalculating;  
                    
                    // The recycle bin is emptied at the start of the transfer only for the
                    // executive configuration, when the reduce-transfer page exists and its
                    // checkbox is checked.
                    if (mBackupConfig.ConfigExecutiveSoftware && mReduceTransferPage != null && mReduceTransferPage.chkEmptyRecycleBin.IsChecked == true)
                    {
                        try
                        {
                            // The page's recycle-bin timer is stopped before emptying; a failure
                            // to stop it is logged and the bin is still emptied.
                            mReduceTransferPage.mTrashCanTimer.Stop();
                        }
                        catch (Exception ex)
                        {
                            mAppLog.LogError("DisplayBackupInProgressPage: Stop recycle bin exception error=" + ex.Message);
                        }
                        mReduceTransferPage.EmptyTrashCan();
                    }

                    ChangeAOSTabConfiguration((int)UiPage.DriveSelectPage, (int)UiPage.BackupInProgressPage, false);
                    ChangeAOSTabConfiguration((int)UiPage.ReduceTransferPage, (int)UiPage.BackupInProgressPage, false);
                    GetHelpMessage(HelpStatePages.TransferInProgress);
                    // Collapsing the earlier wizard tabs keeps the user from going back to
                    // install, destination, confirm or formatter pages while the transfer runs.
                    TabItem1Install.Visibility = Visibility.Collapsed;
                    TabItem3Destination.Visibility = Visibility.Collapsed;
                    TabItem4Confirm.Visibility = Visibility.Collapsed;
                    TabItem5Formatter.Visibility = Visibility.Collapsed;

                    // reenter gates the subscription so ProgressMessageReceived is attached to the
                    // pipe's MessageFromServer event once per time the flag is set, not once per
                    // page display; clearing it first stops later calls from adding a duplicate
                    // handler.
                    if (reenter)
                    {
                        reenter = false;   
                        mProgressPipe.MessageFromServer += mBackupInProgressPage.ProgressMessageReceived;
                    }

                    // SetFullBackupCapacityInfo runs on its own thread, started from inside the
                    // dispatcher delegate, so the dispatcher call returns without waiting for it.
                    new Thread((ThreadStart)delegate { mBackupInProgressPage.SetFullBackupCapacityInfo(); }).Start();
                });
            }
            catch (Exception ex)
            {
                // Exceptions thrown anywhere in the dispatcher delegate come back through Invoke
                // and are logged here, so the method never throws to its caller.
                mAppLog.LogError("DisplayBackupInProgressPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the results tab after the service reports completion, in three dispatcher steps:
        /// prepare the page, fill the progress bar to 100%, then after two seconds parse the result
        /// message and show the outcome. The service reply is read from mPageManagerMessage, which
        /// must already hold the raw bytes of a PipeServer.MessageStruct.
        /// </summary>
        private void DisplayBackupResultsPage()
        {
            try
            {
                // Send priority runs this setup ahead of other pending dispatcher work, so the
                // title and results control exist before the later steps use them.
                this.Dispatcher.Invoke(DispatcherPriority.Send, (SendOrPostCallback)delegate
                {
                    // Set the title
                    if (mBackupConfig.ConfigCloningSoftware)
                    {
                        Title = AppStrings.App_Transfer + @": " + AppStrings.App_Complete;
                    }
                    else if (mBackupConfig.IsBackupDriveBooted)
                    {
                        Title = AppStrings.App_Restore + @": " + AppStrings.App_Complete;
                    }
                    else
                    {
                        Title = AppStrings.App_Backup + @": " + AppStrings.App_Complete;
                    }
                        
                    if (mBackupResultsPage == null)
                    {
                        // Like the in-progress page, the results control is created and added to
                        // Tab7Grid once and reused; it spans two grid rows.
                        mBackupResultsPage = new CtrlBackupResults();
                        Grid.SetRow(mBackupResultsPage, 1);
                        Grid.SetRowSpan(mBackupResultsPage, 2);
                        Tab7Grid.Children.Add(mBackupResultsPage);
                        mAppLog.LogText("DisplayBackupResultsPage: mBackupResultsPage initialized");
                    }

                    // Bind the device image to the target
                    mBackupResultsPage.imgResultsTarget.DataContext = mDevice;
                    
                    // For booted-drive, cloning and secure-boot runs the Complete button stays
                    // disabled until the outcome has been shown; it is re-enabled in the third
                    // dispatcher step.
                    if (mBackupConfig.IsBackupDriveBooted || mBackupConfig.ConfigCloningSoftware || mBackupConfig.ConfigSecureBootSoftware)
                    {
                        btnNext.Visibility = Visibility.Hidden;
                        mBackupResultsPage.btnTab7Complete.IsEnabled = false;
                    }
                }, null);
        
                // Get the results first before the progress bar is set at 100% upon completion (i.e., it indicates that all is done)
                int Length = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
                // The byte array is copied into unmanaged memory and marshalled back as a
                // MessageStruct, which gives the struct with its message string. If
                // mPageManagerMessage holds fewer than Length bytes, Marshal.Copy throws and the
                // outer catch logs it.
                IntPtr pnt = Marshal.AllocHGlobal(Length);
                Marshal.Copy(mPageManagerMessage, 0, pnt, Length);
                PipeServer.MessageStruct ms = (PipeServer.MessageStruct)Marshal.PtrToStructure(pnt, typeof(PipeServer.MessageStruct));
                // The unmanaged buffer is freed right after PtrToStructure, before ms is used; ms
                // is a managed copy and stays valid.
                Marshal.FreeHGlobal(pnt);
                mAppLog.LogText("DisplayBackupResults: Backup results=" + ms.message);
                // The progress bar is set to the page's mUsedCapacity and the taskbar to 1, and
                // the device description is copied from the in-progress page so both pages show
                // the same target.
                this.Dispatcher.Invoke(DispatcherPriority.ContextIdle, (SendOrPostCallback)delegate
                {
                    try
                    {
                        // Fill progress bar for presentation purposes
                        mBackupInProgressPage.tbTab6TotalPercent.Text = "100%";
                        mBackupInProgressPage.pbTab6TransferProgress.Value = mBackupInProgressPage.mUsedCapacity;
                        TaskbarItemInfo.ProgressValue = 1;
                        mBackupResultsPage.tbTab7DeviceCapacity.Visibility = Visibility.Visible;
                        mBackupResultsPage.tbTab7DeviceCapacityCap.Visibility = Visibility.Visible;
                        mBackupResultsPage.tbTab7DeviceInterface.Visibility = Visibility.Visible;
                        mBackupResultsPage.tbTab7DeviceModel.Text = mBackupInProgressPage.tbTab6DeviceModel.Text;
                        mBackupResultsPage.tbTab7DeviceCapacity.Text = mBackupInProgressPage.tbTab6DeviceCapacity.Text;
                        mBackupResultsPage.tbTab7DeviceInterface.Text = mBackupInProgressPage.tbTab6DeviceInterface.Text;

                        // Without a known device the results page hides capacity and interface,
                        // matching the in-progress page's no-device branch.
                        if (mDevice == null)
                        {
                            mBackupResultsPage.tbTab7DeviceCapacity.Visibility = Visibility.Hidden;
                            mBackupResultsPage.tbTab7DeviceCapacityCap.Visibility = Visibility.Hidden;
                            mBackupResultsPage.tbTab7DeviceInterface.Visibility = Visibility.Hidden;
                        }
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("DisplayBackupResultsPage: Update progress bar error=" + ex.Message);
                    }
                }, null);
                // This sleep sits between two synchronous dispatcher calls, so the filled bar
                // stays on screen for two seconds before the results replace it.
                Thread.Sleep(2000);

                this.Dispatcher.Invoke(DispatcherPriority.ContextIdle, (SendOrPostCallback)delegate
                {
                    // The message is consumed field by field. Each step takes the text before the
                    // next '@' and then removes it together with the '@', so resultsPosition is
                    // always relative to the remaining text. Fields in order: files, folders,
                    // bytes, elapsed time, rate, then the final status code with no '@' after it.
                    int resultsPosition = 0;

                    // Dig out message containing GPT and WMI data
                    if (ms.message.IndexOf("/GPT") != -1)
                    {
                        // When "/GPT" appears, everything up to and including the first space is
                        // dropped so that parsing starts at the file count; the same
                        // lambda-captured ms is changed in place throughout.
                        resultsPosition = ms.message.IndexOf(' ');
                        ms.message = ms.message.Remove(0, resultsPosition + 1);
                    }

                    try
                    {
                        // File count 
                        resultsPosition = ms.message.IndexOf('@');
                        // The fields are nested: a missing '@' at any level stops parsing there,
                        // leaving later results fields and the status text as they were.
                        if (resultsPosition != -1)
                        {
                            // The file count is shown as sent. A numeric copy, passed through
                            // BackupUtil.ReplaceAll with ",. " and an empty replacement and then
                            // parsed as base-10 ulong, is used only for the log; a parse failure
                            // jumps to the "Fetch totals" catch.
                            mBackupResultsPage.tbTab7FilesTrans.Text = ms.message.Substring(0, resultsPosition);
                            ulong i = System.Convert.ToUInt64(BackupUtil.ReplaceAll(ms.message.Substring(0, resultsPosition), ",. ", ""), 10);
                            mAppLog.LogText("DisplayBackupResultsPage: Files transferred  = " + i.ToString("n0"));
                            ms.message = ms.message.Remove(0, resultsPosition + 1);

                            // Folder count
                            resultsPosition = ms.message.IndexOf('@');
                            if (resultsPosition != -1)
                            {
                                // The displayed folder count comes from the in-progress page's
                                // mFolderTotal; the folder field parsed from the message is only
                                // logged.
                                mBackupResultsPage.tbTab7FoldersTrans.Text = String.Format("{0:#,##0}", mBackupInProgressPage.mFolderTotal);
                                i = System.Convert.ToUInt64(BackupUtil.ReplaceAll(ms.message.Substring(0, resultsPosition), ",. ", ""), 10);
                                mAppLog.LogText("DisplayBackupResultsPage: Folders transferred= " + i.ToString("n0"));
                                ms.message = ms.message.Remove(0, resultsPosition + 1);

                                // Byte count 
                                resultsPosition = ms.message.IndexOf('@');
                                if (resultsPosition != -1)
                                {
                                    // ul is the byte total. It is shown through ToFileSize and is
                                    // reused below, where a zero byte count with status 0 means a
                                    // run with nothing transferred.
                                    ulong ul = System.Convert.ToUInt64(BackupUtil.ReplaceAll(ms.message.Substring(0, resultsPosition), ",. ", ""), 10);
                                    string total = ul.ToFileSize();
                                    mBackupResultsPage.tbTab7BytesTrans.Text = total;
                                    mAppLog.LogText("DisplayBackupResultsPage: Bytes transferred  = " + ul.ToString("n0") + " (" + total + ")");
                                    ms.message = ms.message.Remove(0, resultsPosition + 1);

                                    // Elapsed time
                                    resultsPosition = ms.message.IndexOf('@');
                                    if (resultsPosition != -1)
                                    {
                                        // The elapsed time is taken as exactly the next twelve
                                        // characters with every '&' turned into a space, and then
                                        // thirteen characters are removed, on the assumption that
                                        // a one-character separator follows. The '@' found just
                                        // before is only used as a presence check.
                                        mBackupResultsPage.tbTab7ElapsedTime.Text = BackupUtil.ReplaceAll(ms.message.Substring(0, 12), "&", " ");
                                        mAppLog.LogText("DisplayBackupResultsPage: Elapsed time       = " + mBackupResultsPage.tbTab7ElapsedTime.Text);
                                        ms.message = ms.message.Remove(0, 13);

                                        // Transfer rate
                                        resultsPosition = ms.message.IndexOf('@');
                                        if (resultsPosition != -1)
                                        {
                                            // The rate field is parsed without ReplaceAll, so it
                                            // must be plain digits. Values above 999 are
                                            // multiplied by 1,000,000 and shown through ToFileSize
                                            // per minute; for example 1500 becomes ToFileSize of
                                            // 1,500,000,000. Values of 999 or less are shown as "N
                                            // MB" per minute.
                                            ulong ulr = System.Convert.ToUInt64(ms.message.Substring(0, resultsPosition), 10);
                                            if (ulr > 999)
                                            {
                                                mBackupResultsPage.tbTab7TransferSpeed.Text = (ulr * 1000000).ToFileSize() + " / " + AppStrings.Misc_Minute;
                                            }
                                            else
                                            {
                                                mBackupResultsPage.tbTab7TransferSpeed.Text = ulr + " MB / " + AppStrings.Misc_Minute;
                                            }
                                            mAppLog.LogText("DisplayBackupResultsPage: Backup rate        = " + mBackupResultsPage.tbTab7TransferSpeed.Text);
                                            ms.message = ms.message.Remove(0, resultsPosition + 1);

                                            // Backup results
                                            mBackupResultsPage.tbTab7Status.Foreground = new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorPrimaryText"]) as SolidColorBrush;
                                            // Whatever text remains after the rate field is the
                                            // status code; a non-numeric remainder throws and is
                                            // logged by the "Fetch totals" catch.
                                            mBackupResultsPage.mBackupStatus = System.Convert.ToInt32(ms.message);

                                            // Successful backup = 0
                                            if ((mBackupResultsPage.mBackupStatus == 0) && ul != 0)
                                            {
                                                if (mBackupConfig.IsBackupDriveBooted)
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultOkRestore;
                                                }
                                                else if (mBackupConfig.ConfigCloningSoftware)
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultOkTransfer;
                                                }
                                                else
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultOkBackup;
                                                }
                                            }
                                            else 
                                            {
                                                // Successful backup with no changes/deletions - event 0, bytes = 0
                                                bool fixBit = true;
                                                // popHelp is set only for the "no changes" case, and
                                                // it keeps a requested shutdown active below.
                                                bool popHelp = false;
                                                
                                                if (ul == 0 && (mBackupResultsPage.mBackupStatus == 0))
                                                {
                                                    // Zero bytes with status 0 counts as "no changes"
                                                    // only if the job already completed an initial
                                                    // backup; otherwise it is reported as incomplete.
                                                    if (mJobs.mCurrentJob.IsInitialBackupComplete == true)
                                                    {
                                                        mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_NoChanges;
                                                        popHelp = true;

                                                    }
                                                    else
                                                    {
                                                        mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_Incomplete;
                                                    }
                                                    fixBit = false;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 1223) // Backup was cancelled
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_Cancel;
                                                    fixBit = false;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 112)  // No space  
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_DriveFull;
                                                    fixBit = false;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 1167)  // Device not present 
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultNoDevice;
                                                    fixBit = false;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 271106)  // Shadowcopy unavailable
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_ShadowCopy;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 10)  // Drive inaccessable
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_Inaccessible;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 4308)  // Volume unavailable
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_Unavailable;
                                                }
                                                else
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultError;
                                                }

                                                mBackupResultsPage.tbTab7Status.Foreground = fixBit == true ? new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorResultsError"]) as SolidColorBrush :
                                                    new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorResultsWarning"]) as SolidColorBrush;
                                        
                                                // Status texts longer than 25 characters are moved
                                                // to grid column 11, presumably so the wording fits.
                                                if (mBackupResultsPage.tbTab7Status.Text.Length > 25) 
                                                {
                                                    Grid.SetColumn(mBackupResultsPage.tbTab7Status, 11);
                                                }

                                                // Any unsuccessful outcome other than "no changes"
                                                // cancels the shutdown request, so the countdown
                                                // thread below will not run.
                                                if (mShutdownStatus == true && popHelp == false)
                                                {
                                                    mShutdownStatus = false;
                                                }
                                            }
                                            // The window title becomes the status text, replacing
                                            // the "Complete" title set in the first dispatcher
                                            // step, but only when parsing reached the status
                                            // field.
                                            Title = mBackupResultsPage.tbTab7Status.Text;
                                            mAppLog.LogText("DisplayBackupResultsPage: Backup status      = " + mBackupResultsPage.tbTab7Status.Text);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("DisplayBackupResultsPage: Fetch totals error=" + ex.Message);
                    }

                    try
                    {
                        // This second try block runs even if parsing failed, so the results tab is
                        // always shown; mBackupStatus then holds whatever value it had before this
                        // run.
                        ChangeAOSTabConfiguration((int)UiPage.BackupInProgressPage, (int)UiPage.BackupResultsPage, true);
                        // The caption and flashing title are chosen on status code alone, so a
                        // status 0 run with zero bytes still gets the success caption.
                        if ((mBackupResultsPage.mBackupStatus == 0))
                        {
                            if (mBackupConfig.IsBackupDriveBooted)
                            {
                                mBackupResultsPage.tbResultsCaption.Text = AppStrings.Page6_tbTitle2Restore;
                            }
                            else if (mBackupConfig.ConfigCloningSoftware)
                            {
                                mBackupResultsPage.tbResultsCaption.Text = AppStrings.Page6_tbTitle2Transfer;
                            }
                            else
                            {
                                mBackupResultsPage.tbResultsCaption.Text = AppStrings.Page6_tbTitle2Backup;
                            }
                            
                            // Status 0 on booted-drive or cloning runs always uses the transfer
                            // title; for backups, any mode other than differential (including an
                            // unset mFullBackup of 0) uses the full-backup title.
                            if (mBackupConfig.ConfigCloningSoftware || mBackupConfig.IsBackupDriveBooted)
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleTransfer;
                            }
                            else if (mFullBackup != (int)BackupMode.BackupDifferential)
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleBackupFull;
                            }
                            else
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleBackup;
                            }
                        }
                        else
                        {
                            if (mBackupConfig.ConfigCloningSoftware)
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleTransferFailed;
                            }
                            else if (mBackupConfig.IsBackupDriveBooted)
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleRestoreFailed;
                            }
                            else
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleBackupFailed;
                            }
                            mBackupResultsPage.tbResultsCaption.Text = string.Empty;
                        }

                        // Bring up the help overlay
                        GetHelpMessage(HelpStatePages.TransferComplete);
                        // Selecting the results tab and collapsing the in-progress tab keeps the
                        // user from navigating back to the finished transfer.
                        TabItem7Results.IsSelected = true;
                        TabItem6Backup.Visibility = Visibility.Collapsed;

                        // The Complete button disabled in the first step is re-enabled here for
                        // booted-drive, cloning and secure-boot runs; other runs enable Next
                        // instead.
                        if (mBackupConfig.IsBackupDriveBooted || mBackupConfig.ConfigCloningSoftware || mBackupConfig.ConfigSecureBootSoftware)
                        {
                            mBackupResultsPage.btnTab7Complete.IsEnabled = true;
                        }
                        else
                        {
                            btnNext.IsEnabled = true;
                        }
                        // When the results page shows its BitLocker button, the Complete button is
                        // hidden.
                        if (mBackupResultsPage.bdrBitLockerButton.Visibility == Visibility.Visible)
                        {
                            mBackupResultsPage.btnTab7Complete.Visibility = Visibility.Hidden;
                        }
                        // CloseAutoPlay.StartClosePopupThread(5000) runs only for system-backup
                        // jobs whose mFullBackup is still 0, meaning no mode was set by
                        // LaunchIncrementalBackup.
                        if (mJobs.mCurrentJob.IsSystemBackup == true && mFullBackup == 0)
                        {
                            CloseAutoPlay.StartClosePopupThread(5000);
                        }
                        // The shutdown panel is shown only for non-cloning runs whose
                        // mShutdownStatus survived the result check above.
                        mBackupResultsPage.stackShutdown.Visibility = !mBackupConfig.ConfigCloningSoftware && mShutdownStatus ? Visibility.Visible : Visibility.Hidden;           
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("DisplayBackupResultsPage: Show results screen error=" + ex.Message);
                    }

                    // For ordinary backups this sleep runs inside the dispatcher delegate, so the
                    // window handles no input for four seconds before the Done button becomes a
                    // Close button, Next is enabled and the wait cursor set by
                    // LaunchIncrementalBackup is cleared.
                    if (!mBackupConfig.IsBackupDriveBooted && !mBackupConfig.ConfigCloningSoftware && !mBackupConfig.ConfigSecureBootSoftware)
                    {
                        Thread.Sleep(4000);
                        MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.CloseButton;
                        btnNext.IsEnabled = true;
                        Mouse.OverrideCursor = null;
                    }         
                
                    // After the results are shown, a separate thread either starts the shutdown
                    // countdown or, for a task-scheduler run that was not cancelled (status 1223),
                    // closes the application. The countdown takes precedence when both apply.
                    Thread shutdownThread = new Thread(() =>
                        {
                            // if necessary, check the shutdown status and show the counter
                            if (!mBackupConfig.ConfigCloningSoftware && mShutdownStatus == true)
                            {
                                mBackupResultsPage.ResultsShutdownCountdown();
                            }
                            else if (ArgsIsScheduledBackup && mBackupResultsPage.mBackupStatus != 1223) // close the application if backup was not cancelled
                            {
                                CloseApp();
                            }
                        });
                    shutdownThread.Start();
                }, null);
            }
            catch (Exception ex)
            {
                // Failures in the unmanaged copy or in either dispatcher call end up here, so the
                // method never throws to its caller.
                mAppLog.LogError("DisplayBackupResultsPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the job manager tab, clears any leftover install or editor state, creates or
        /// refreshes the job list control, and rebinds its list view to the current job collection.
        /// </summary>
        private void DisplayBackupJobListPage()
        {
            Title = GetTitle();

            // Reaching the job list ends installation mode, even if LoadAppArguments set it at
            // startup.
            ArgsIsInstallation = false;
            
            // Set the buttons on and off
            btnNext.Visibility = Visibility.Hidden;
            btnBack.Visibility = Visibility.Hidden;

            // We are not loading in the editor yet
            mJobEditorBackupLaunch = false;
            TabItemJobList.IsSelected = true;

            //remove any jobs with null guids
            BackupJobRepository.Inst.RemoveUnusedJobs();

            if (mBackupConfig.ConfigSurvivalSoftware)  //  make window fit for RecoverCore panel
            {
                tbDemo.HorizontalAlignment = HorizontalAlignment.Center;
                gridActivate.Visibility = Visibility.Visible;
            }
            // On the first visit the control is created and added to JobListGrid; later visits
            // call Initialize to reload its item source instead.
            if (mBackupJobListPage == null)
            {
                mBackupJobListPage = new CtrlBackupJobList();
                Grid.SetRow(mBackupJobListPage, 1);
                JobListGrid.Children.Add(mBackupJobListPage);
                mAppLog.LogText("DisplayBackupJobListPage: mBackupJobListPage initialized");
            }
            else
            {
                mBackupJobListPage.Initialize();   // updates control ItemSource with odd data structure
            }
            // Each "@" in the page title is replaced with the skin's product name.
            mBackupJobListPage.mFlashingTextBinding.FlashingText = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);
            
            // Force display of the associated help
            GetHelpMessage(HelpStatePages.BackupJobManager);
            // Setting DataContext to null and then back to mJobs.mJobs makes the list view rebind,
            // so item changes show even when the collection object itself is unchanged.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate()
            {
                try
                {
                    // causes updates of job list items
                    mBackupJobListPage.lvBackupJobs.DataContext = null; 
                    mBackupJobListPage.lvBackupJobs.DataContext = mJobs.mJobs;  // hack
                }
                catch (Exception ex)
                {
                    mAppLog.LogError("DisplayBackupJobListPage: Exception error=" + ex.Message);
                    // If the rebind throws, it is queued once more at Background priority; a
                    // second failure is ignored, so the list may stay unbound.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate()
                    {
                        try
                        {   // repair for data bug
                            mBackupJobListPage.lvBackupJobs.DataContext = null;
                            mBackupJobListPage.lvBackupJobs.DataContext = mJobs.mJobs;
                        }
                        catch (Exception) 
                        {
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Starts a backup of the current job. The in-progress page is displayed first, then a
        /// worker thread builds the command and sends it to the service over mServicePipe. fullData
        /// forces a full backup even when the job already has its initial backup.
        /// </summary>
        public void LaunchIncrementalBackup(bool fullData)
        {
            // The wait cursor set here is cleared in DisplayBackupResultsPage once an ordinary
            // backup's results are shown.
            Mouse.OverrideCursor = Cursors.Wait;
            DisplayUiPage(UiPage.BackupInProgressPage);

            Thread sendBackupCmd = new Thread((ThreadStart)delegate
            {
                PipeServer.MessageStruct ms = new PipeServer.MessageStruct();
                ms.id = PipeServer.MessageFlag.LaunchBackup;

                // To backup only the modified data, use the messaging system to tell the
                // service what job settings and exclusion to use.

                if (fullData || mJobs.mCurrentJob.IsInitialBackupComplete == false)
                {
                    mFullBackup = (int)BackupMode.BackupFull;
                    ms.message = "/GUID " + mJobs.mCurrentJobGuid.ToString() + " /FULL";
                }
                else
                {
                    mFullBackup = (int)BackupMode.BackupDifferential;
                    ms.message = "/GUID " + mJobs.mCurrentJobGuid.ToString();
                }

                // include shutdown and other options
                if (mJobs.mCurrentJob.IsInitialBackupComplete == true && !fullData)
                {
                    // /INC is added only for an incremental run, so "/FULL" and "/INC" never
                    // appear together. For example, with fullData false, the initial backup done,
                    // shutdown on and a scheduled run, the message is "/GUID <guid> /INC /shutdown
                    // /TASK".
                    ms.message += " /INC";
                }
                if (mJobs.mCurrentJob.IsShutdownOnComplete == true)
                {
                    ms.message += " /shutdown";
                }
                if (ArgsIsPurgeVersions == true)
                {
                    ms.message += " /PurgeVersions";
                }
                if (ArgsIsScheduledBackup == true)
                {
                    ms.message += " /TASK";
                }
                
                mServicePipe.SendMessage(ms);
            });

            sendBackupCmd.Start();
        }
        
        /// <summary>
        /// Reads the process command line into the static flag set mAppArguments and the VHD path,
        /// for the Args properties below. Every argument, including the program path that
        /// GetCommandLineArgs puts first, is joined with trailing spaces into mArgumentList.
        /// </summary>
        public static void LoadAppArguments()
        {
            string[] cmdLineArgs = Environment.GetCommandLineArgs();
            
            foreach (string arg in cmdLineArgs)
            {
                mArgumentList = mArgumentList + arg + " ";
            }
            
            // Each test is a case-sensitive substring search over the joined line, so a switch is
            // detected anywhere it appears and in any order. Each match ORs one bit into
            // mAppArguments.
            if (mArgumentList.IndexOf("/LicenseOK") != -1)
            {
                mAppArguments |= AppArgumentType.LicenseOk;
            }
            if (mArgumentList.IndexOf("/GUID") != -1)
            {
                mAppArguments |= AppArgumentType.JobGuid;
            }
            if (mArgumentList.IndexOf("/FULL") != -1)
            {
                mAppArguments |= AppArgumentType.FullDataBackup;
            }
            if (mArgumentList.IndexOf("/fullmonthly") != -1)
            {
                mAppArguments |= AppArgumentType.MonthlyFullSys;
            }
            if (mArgumentList.IndexOf("/LoadVhdManager") != -1)
            {
                mAppArguments |= AppArgumentType.LoadVhdPage;
            }
            if (mArgumentList.IndexOf("/VhdRestore") != -1)
            {
                mAppArguments |= AppArgumentType.VhdRestore;
            }
            if (mArgumentList.IndexOf("/LoadJobEditor") != -1)
            {
                mAppArguments |= AppArgumentType.LoadJobEditor;
            }
            if (mArgumentList.IndexOf("/ShutdownOption") != -1)
            {
                mAppArguments |= AppArgumentType.SetShutdownOpt;
            }
            if (mArgumentList.IndexOf("/PurgeVersions") != -1)
            {
                mAppArguments |= AppArgumentType.PurgeVersionsOpt;
            }
            if (mArgumentList.IndexOf("/WINPE") != -1)
            {
                mAppArguments |= AppArgumentType.WinPeAccess;
            }
            if (mArgumentList.IndexOf("/Restore") != -1)
            {
                mAppArguments |= AppArgumentType.PerformRestore;
            }
            if (mArgumentList.IndexOf("/FullSystem") != -1)
            {
                mAppArguments |= AppArgumentType.FullSysBackup;
            }
            if (mArgumentList.IndexOf("/TASKSCHEDULER") != -1)
            {
                mAppArguments |= AppArgumentType.ScheduledBackup;
            }
            if (mArgumentList.IndexOf("/DriverReboot") != -1)
            {
                mAppArguments |= AppArgumentType.DriverReboot;
            }
            // The VHD path is read from the text after "/VHD |" up to the next '|'. For example,
            // "/VHD |D:\disk.vhd|" gives a start index of index+6 and yields D:\disk.vhd.
            if (mArgumentList.IndexOf("/VHD") != -1)
            {
                int index = mArgumentList.IndexOf("/VHD |");
                ArgsVhdPath = mArgumentList.Substring(index + 6, mArgumentList.IndexOf("|", index + 6) - index - 6);
            }
            // Installation mode needs /LicenseOK with exactly two command-line elements (the
            // program path plus one argument) and neither /GUID nor /LoadJobEditor.
            if (ArgsIsLicenseOk && cmdLineArgs.Length == 2 && !ArgsIsJobGuid && !ArgsIsLoadJobEditor)
            {
                ArgsIsInstallation = true;
            }
        }
        
        // --------------------- Command line argument(s) -----------------------
        // License OK?
        public static bool ArgsIsLicenseOk
        {
            get
            {
                // Each flag getter masks mAppArguments with one AppArgumentType bit and compares
                // the result to that bit, so it is true only when that bit is set.
                return (mAppArguments & AppArgumentType.LicenseOk) == AppArgumentType.LicenseOk;
            }
        }
        // Is the GUID part of the command line arguments?
        public static bool ArgsIsJobGuid
        {
            get
            {
                return (mAppArguments & AppArgumentType.JobGuid) == AppArgumentType.JobGuid;
            }
        }
        public static bool ArgsIsFullDataBackup
        {
            get
            {
                return (mAppArguments & AppArgumentType.FullDataBackup) == AppArgumentType.FullDataBackup;
            }
        }
        public static bool ArgsIsMonthlyFullSys
        {
            get
            {
                return (mAppArguments & AppArgumentType.MonthlyFullSys) == AppArgumentType.MonthlyFullSys;
            }
        }
        public static bool ArgsIsLoadVhdManager
        {
            get
            {
                // The flag is cached on first read. After that, the setter can override it without
                // touching mAppArguments, and later reads return the override.
                if (!_argsIsLoadVhdManager.HasValue)
                {
                    _argsIsLoadVhdManager = (mAppArguments & AppArgumentType.LoadVhdPage) == AppArgumentType.LoadVhdPage;
                }
                return _argsIsLoadVhdManager.Value;
            }
            set
            {
                _argsIsLoadVhdManager = value;
            }
        }
        // Is the Shutdown Option part of the command line arguments?
        public static bool ArgsIsShutdownOptionSet
        {
            get
            {
                return (mAppArguments & AppArgumentType.SetShutdownOpt) == AppArgumentType.SetShutdownOpt;
            }
            set
            {
                if (!value)
                {
                    // Clearing casts to uint and ANDs with the complement of the SetShutdownOpt
                    // bit, leaving every other flag as it was; setting ORs the bit in.
                    mAppArguments = (AppArgumentType)((uint)mAppArguments & ~(uint)AppArgumentType.SetShutdownOpt);
                    return;
                }
                mAppArguments = (AppArgumentType)((uint)mAppArguments | (uint)AppArgumentType.SetShutdownOpt);
            }
        }
        // Is the Purge Versions Option part of the command line arguments?
        public static bool ArgsIsPurgeVersions
        {
            get
            {
                return (mAppArguments & AppArgumentType.PurgeVersionsOpt) == AppArgumentType.PurgeVersionsOpt;
            }
            set
            {
                if (!value)
                {
                    // Same clear-or-set logic for PurgeVersionsOpt. LaunchIncrementalBackup reads
                    // this flag to append /PurgeVersions to the service command.
                    mAppArguments = (AppArgumentType)((uint)mAppArguments & ~(uint)AppArgumentType.PurgeVersionsOpt);
                    return;
                }
                mAppArguments = (AppArgumentType)((uint)mAppArguments | (uint)AppArgumentType.PurgeVersionsOpt);
            }
        }

        // Should an attempt be made to create a flash drive?
        public static bool ArgsIsCreateFlashDriveNow
        {
            get
            {
                // The flash-drive flag reads the WinPeAccess bit, which LoadAppArguments sets for
                // the /WINPE switch.
                return (mAppArguments & AppArgumentType.WinPeAccess) == AppArgumentType.WinPeAccess;
            }
        }

        public static bool ArgsIsScheduledBackup
        {
            get
            {
                // Set by /TASKSCHEDULER. It adds /TASK to the service command and lets
                // DisplayBackupResultsPage close the application after a run that was not
                // cancelled.
                return (mAppArguments & AppArgumentType.ScheduledBackup) == AppArgumentType.ScheduledBackup;
            }
        }
    }
}
