/*
 * Runs the in-progress page of a backup, restore or transfer. It relays pause, resume and cancel
 * requests to the service over the pipe, and turns the service's progress messages into file
 * names, counters, a progress bar and taskbar progress. Totals come from SetFullBackupCapacityInfo
 * or SetBackupDisplayFileAndByteTotals, which fill mUsedCapacity and mFileTotal.
 * ProgressMessageReceived ignores every message while mUsedCapacity is still zero. After
 * SetBackupDisplayFileAndByteTotals sets mAllowTotalUpdate, a progress count above a total raises
 * that total. Calls that may come from other threads reach the controls through the page's
 * Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupUtilities;
using Microsoft.Win32;



namespace BackupSettings
{
public partial class CtrlBackupInProgress { 
/// <summary>
/// Picks the caption prefix, binds the flashing captions, sets up the shutdown checkbox and applies
/// text styles. The prefix is static, so each new page overwrites the value every instance shares.
/// </summary>
public CtrlBackupInProgress()
{
    InitializeComponent();

    // Increase readability
    if (mBackupConfig.ConfigCloningSoftware)
    {
        mDisplayPrefix = BackupSettings.Resources.AppStrings.App_Transfer + ": ";
    }
    else if (mBackupConfig.IsBackupDriveBooted)
    {
        mDisplayPrefix = BackupSettings.Resources.AppStrings.App_Restore + ": ";
    }
    else
    {
        mDisplayPrefix = BackupSettings.Resources.AppStrings.App_Backup + ": ";
    }

    InProgressCaption.DataContext = mFlashingTextBinding;
            tbTab6Caption.DataContext = mFlashingTextProgress;

    // Under WinPE the shutdown checkbox and its label are hidden. Otherwise the box starts checked
    // if the command-line shutdown option is set or the current job asks to shut down on
    // completion.
    if (MainWindow.mBackupConfig.ConfigWinPE)
    {
        chkTab6Shutdown.Visibility     = Visibility.Hidden;
        tbInProgressShutdown.Visibility = Visibility.Hidden;
    }
    else if (MainWindow.ArgsIsShutdownOptionSet || (MainWindow.mJobs != null && MainWindow.mJobs.mCurrentJob != null && MainWindow.mJobs.mCurrentJob.IsShutdownOnComplete))
    {
        chkTab6Shutdown.IsChecked = true;
    }

    // Implement UI style in code
    mMainWin.FormatText(ref InProgressCaption, MainWindow.UiType.SmallCaption);
    mMainWin.FormatText(ref tbTab6Caption, MainWindow.UiType.Header);
    mMainWin.FormatText(ref tbTab6TargetDrive, MainWindow.UiType.HeaderDark);
}

        /// <summary>
        /// Pauses the service before showing the modal cancel prompt, then sends CancelBackup if
        /// the user confirms or ResumeBackup if not. Any exception, including a pipe failure, is
        /// only logged.
        /// </summary>
        public void InProgressNextHandler()
        {
            try
            {
                // Always send pause because the GUI main thread needs to be blocked
                // for a proper pop-up and to allow a thread to cancel the backup
                PipeServer.MessageStruct message = new PipeServer.MessageStruct()
                {
                    id = PipeServer.MessageFlag.PauseBackup
                };
                MainWindow.mServicePipe.SendMessage(message);
                MainWindow.mAppLog.LogText("InProgressNextHandler: SendMessage=PauseBackup");

                // Build properly phrased message
                string msg = string.Empty;
                // A restore run warns that no restored drive will result. An unfinished first
                // backup warns that no bootable drive will result, unless the job list tab is
                // selected or cloning is configured. Every variant ends with the cancel question.
                if (MainWindow.ArgsIsRestoreProcess)
                {
                    msg = BackupSettings.Resources.AppStrings.App_Msg_NoRestoredDrive + "\r\n\r\n" +
                          BackupSettings.Resources.AppStrings.App_Msg_CancelBackup;
                }
                else if (!mBackupConfig.IsInitialBackupCompleted && !mMainWin.TabItemJobList.IsSelected && !
                         mBackupConfig.ConfigCloningSoftware)
                {
                    // Each "@" in the resource text is replaced with the product name.
                    msg = BackupSettings.Resources.AppStrings.App_Msg_NoBootableDrive.Replace("@", global::Shared.SkinSettingsAccess.ProductName) + "\r\n\r\n" +
                          BackupSettings.Resources.AppStrings.App_Msg_CancelBackup;
                }
                else
                {
                    msg = BackupSettings.Resources.AppStrings.App_Msg_CancelBackup;
                }

                PopupDialog popupMessage = new PopupDialog(global::Shared.SkinSettingsAccess.ProductName, msg, true);
                // A true result from the dialog is taken as confirmation of the cancel.
                if (popupMessage.ShowDialog() == true)
                {
                    // The wait cursor stays until SetFullBackupCapacityInfo resets OverrideCursor
                    // to null.
                    Mouse.OverrideCursor = Cursors.Wait;
                    message         = new PipeServer.MessageStruct()
                    {
                        id = PipeServer.MessageFlag.CancelBackup
                    };
                    MainWindow.mServicePipe.SendMessage(message);
                    MainWindow.mAppLog.LogText("InProgressNextHandler: SendMessage=CancelBackup");

                    mMainWin.btnNext.IsEnabled = false;
                    // Clearing the shutdown flag means ResultsShutdownCountdown will not close the
                    // app after a cancelled run.
                    mMainWin.mShutdownStatus   = false;
                }
                else
                {
                    message    = new PipeServer.MessageStruct()
                    {
                        id = PipeServer.MessageFlag.ResumeBackup
                    };
                    MainWindow.mServicePipe.SendMessage(message);
                    MainWindow.mAppLog.LogText("InProgressNextHandler: SendMessage=ResumeBackup");
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("InProgressNextHandler: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Byte total used as the progress bar maximum and as the divisor for the percentage. Zero
        /// means no totals are known yet, and progress messages are dropped.
        /// </summary>
        public ulong mUsedCapacity;
        /// <summary>
        /// Stays false until SetBackupDisplayFileAndByteTotals has run. While false, progress
        /// counts larger than the known totals cannot raise them.
        /// </summary>
        public bool  mAllowTotalUpdate;

        public  FlashingCaption mFlashingTextBinding   = new FlashingCaption();
        public  FlashingCaption mFlashingTextProgress  = new FlashingCaption();
        /// <summary>
        /// Starts at ulong.MaxValue so that no file count can exceed it before a real total
        /// arrives.
        /// </summary>
        public  ulong           mFileTotal             = ulong.MaxValue;
        public  ulong           mFolderTotal           = ulong.MaxValue;

        /// <summary>
        /// Decodes one progress message and posts the display update to the UI thread at Background
        /// priority without waiting. This lets the caller run on any thread.
        /// </summary>
        public void ProgressMessageReceived(byte[] message)
        {
            try
            {
                // Ignore count files process and not yet started backup process
                if (mUsedCapacity == 0)
                {
                    return;
                }

                // The first SizeOf bytes of the message are copied into unmanaged memory and
                // marshalled into the struct. A shorter message makes Marshal.Copy throw, and the
                // outer catch logs it.
                int    progressSize = Marshal.SizeOf(typeof (PipeServer.ProgressStruct));
                IntPtr ptr          = Marshal.AllocHGlobal(progressSize);
                Marshal.Copy(message, 0, ptr, progressSize);
                var ps = (PipeServer.ProgressStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.ProgressStruct));
                Marshal.FreeHGlobal(ptr);

                // Worked example: 50,000,000 bytes backed up of 200,000,000 gives 25. When the
                // backed-up count passes the total, the ratio is capped at 100.
                int deviceRatio = (int)(ps.bytesBackedup * 100 / mUsedCapacity);
                if (deviceRatio > 100)
                {
                    deviceRatio = 100;
                }

                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                {
                    try
                    {
                        // A path must be non-empty and have ':' or '\\' as its second character,
                        // as in "C:\..." or "\\server...". Any other path is logged and not shown.
                        // A one-character name throws, and the inner catch logs it.
                        if (!ps.filename.Equals(string.Empty))
                        {
                            if ((ps.filename[1] == ':') || (ps.filename[1] == '\\'))
                            {
                                tbTab6FileNames.Text                 = ps.filename;
                                pbTab6TransferProgress.Value         = ps.bytesBackedup;
                                // The taskbar expects a fraction from 0 to 1, so the bar value is
                                // divided by its maximum.
                                mMainWin.TaskbarItemInfo.ProgressValue = pbTab6TransferProgress.Value / pbTab6TransferProgress.Maximum;
                                tbTab6TotalPercent.Text              = deviceRatio.ToString() + "%";

                                // Writes to taskbar progress in CBS UI
                                if (MainWindow.mBackupConfig.IsCbsUi)
                                {
                                    // Example: a backup at 42% shows the title "Backup: 42%",
                                    // using the localized prefix chosen in the constructor.
                                    mMainWin.Title = mDisplayPrefix + tbTab6TotalPercent.Text;
                                }

                                // Hide bogus byte count during sizing pass and first backup pass
                                // Cap byte total used during sizing pass and first backup pass
                                if ((tbTab6ByteCurrent.Text == "0") && (ps.bytesBackedup > 1000000000))
                                {
                                    // Returning here leaves the byte and file counters unchanged
                                    // but keeps the percent and title updates already made above.
                                    return;
                                }

                                tbTab6ByteCurrent.Text = ps.bytesBackedup.ToFileSize(2);
                                // Example: with a 10 GB total and 10.5 GB reported, the total and
                                // bar maximum become 10.5 GB. Before totals are allowed to change,
                                // the bar simply stays full.
                                if ((ps.bytesBackedup > mUsedCapacity) && mAllowTotalUpdate)
                                {
                                    mUsedCapacity                    = ps.bytesBackedup;
                                    pbTab6TransferProgress.Maximum = mUsedCapacity;
                                    tbTab6ByteTotal.Text           = mUsedCapacity.ToFileSize();
                                }
                                tbTab6FileCurrent.Text = ps.filesBackedup.ToString("n0");

                                // The file total grows the same way. Before real totals arrive,
                                // the MaxValue starting value blocks this branch.
                                if ((ps.filesBackedup > mFileTotal) && mAllowTotalUpdate)
                                {
                                    mFileTotal           = ps.filesBackedup;
                                    tbTab6FileTotal.Text = mFileTotal.ToString("n0");
                                }
                            }
                            else
                            {
                                MainWindow.mAppLog.LogError("ProgressMessageReceived: Invalid file path encountered");
                            }
                        }
                        else
                        {
                            MainWindow.mAppLog.LogError("ProgressMessageReceived: Null file path encountered");
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogError("ProgressMessageReceived: Invoke exception error=" + ex.Message);
                    }
                }), null);
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("ProgressMessageReceived: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread at Send priority. It fills mUsedCapacity from the
        /// source device and shows the target device details. It then resets the bar, percent text,
        /// file name and cursor for a new run.
        /// </summary>
        public void SetFullBackupCapacityInfo()
        {
            MainWindow.mAppLog.LogText("SetFullBackupCapacityInfo: mUsedCapacity=" + mUsedCapacity.ToString("n0"));

            // Delay to allow the new progress page to load (_DisplayUiPage)
            this.Dispatcher.Invoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                // Use the signature of the active job to update the 
                // source device if the device ID is wrong
                if (mMainWin.devices.mSourceDevicePtr == null && mMainWin.devices.mDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.SourceSignature))
                {
                    // When the source device pointer is missing, the current job's source
                    // signature is used to look it up. If the lookup fails, mUsedCapacity keeps
                    // its previous value.
                    mMainWin.devices.mSourceDevicePtr = mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.SourceSignature];
                }

                if (mMainWin.devices.mSourceDevicePtr != null)
                {
                    // DeviceUsedSpace is taken as a count of 512-byte units, for example 2,000,000
                    // × 512 = 1,024,000,000 bytes.
                    mUsedCapacity = mMainWin.devices.mSourceDevicePtr.DeviceUsedSpace * 512;
                }

                // Overwrite target device with imaged device
                try
                {
                    // Use the signature of the active job to update the 
                    // target device if the device ID is wrong
                    if (mMainWin.mDevice == null && mMainWin.devices.mDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.TargetSignature))
                    {
                        mMainWin.mDevice = mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.TargetSignature];
                    }

                    // If the target device is still null, this line throws. The catch logs the
                    // error, leaves the device text unchanged, and the progress reset below still
                    // runs.
                    tbTab6DeviceModel.Text = mMainWin.mDevice.DeviceModel;
                    tbTab6DeviceCapacity.Text = mMainWin.mDevice.DeviceCapacityStr;
                    // A VHD target shows an empty interface field.
                    tbTab6DeviceInterface.Text = mMainWin.mDevice.DeviceInterface == "VHD" ? string.Empty : mMainWin.mDevice.DeviceInterface;
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("SetFullBackupCapacityInfo: Device exception error=" + ex.Message);
                }

                pbTab6TransferProgress.Value = 0;
                pbTab6TransferProgress.Maximum = mUsedCapacity;
                tbTab6TotalPercent.Text = "0%";
                tbTab6FileNames.Text = "";
                Mouse.OverrideCursor = null;
                }), null);
        }

        /// <summary>
        /// Parses a totals message of the form "[/I ]files folders bytes" and pushes the totals to
        /// the display. For example, "/I 1200 85 5368709120" gives 1,200 files, 85 folders and
        /// 5,368,709,120 bytes.
        /// </summary>
        public void SetBackupDisplayFileAndByteTotals(string msg, Guid jobGuid)
        {
            try
            {
                MainWindow.mAppLog.LogText("SetBackupDisplayFileAndByteTotals: Backup data totals=" + msg);

                // Remove the /I switch when present
                if (msg.IndexOf("/I ") != -1)
                {
                    // The first three characters are removed whenever "/I " appears anywhere, so
                    // the switch is expected at the start.
                    msg = msg.Remove(0, 3);
                }

                ulong byteTotal = 0;
                int idx    = msg.IndexOf(' ');
                // With fewer than two spaces, byteTotal stays 0 and the UI block still runs. That
                // sets mUsedCapacity to 0, so later progress messages are ignored.
                if (idx != -1)
                {
                    // Convert.ToUInt64 throws on text that is not a number. The catch then logs
                    // it, and none of the totals reach the UI.
                    mFileTotal = Convert.ToUInt64(msg.Substring(0, idx));
                    MainWindow.mAppLog.LogText("SetBackupDisplayFileAndByteTotals: File total  =" + mFileTotal.ToString("n0"));

                    msg = msg.Remove(0, idx + 1);
                    idx = msg.IndexOf(' ');
                    if (idx != -1)
                    {
                        mFolderTotal = Convert.ToUInt64(msg.Substring(0, idx));
                        MainWindow.mAppLog.LogText("SetBackupDisplayFileAndByteTotals: Folder total=" + mFolderTotal.ToString("n0"));

                        msg = msg.Remove(0, idx + 1);
                        byteTotal = Convert.ToUInt64(msg);

                        MainWindow.mAppLog.LogText("SetBackupDisplayFileAndByteTotals: Byte total  =" + byteTotal.ToString("n0") + " (" + byteTotal.ToFileSize() + ")");
                    }
                }

                // The Invoke is synchronous, so the totals and mAllowTotalUpdate are set before
                // this method returns.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                {
                    tbTab6FileTotal.Text                 = mFileTotal.ToString("n0");
                    tbTab6ByteTotal.Text                 = byteTotal.ToFileSize();

                    mUsedCapacity                        = byteTotal;
                    pbTab6TransferProgress.Maximum         = mUsedCapacity;
                    mAllowTotalUpdate                    = true;
                }), null);
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("SetBackupDisplayFileAndByteTotals: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Switches the caption to the shadow copy step. It disables a visible Next button so a
        /// cancel cannot be requested during this step.
        /// </summary>
        public void UpdateProgressForShadowCopy()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
            {
                InProgressCaption.Text = BackupSettings.Resources.AppStrings.App_ShadowCopy;
                mFlashingTextProgress.FlashingText    = BackupSettings.Resources.AppStrings.Page5_tbShadowCopy;
                if (mMainWin.btnNext.IsVisible) mMainWin.btnNext.IsEnabled = false;
                }), null);
        }

        /// <summary>
        /// Does the same for the registry backup step: it changes the caption and disables a
        /// visible Next button.
        /// </summary>
        public void UpdateProgressForRegistryBackup()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
            {
                InProgressCaption.Text = BackupSettings.Resources.AppStrings.App_RegBackup;
                mFlashingTextProgress.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbRegBackup;
                if (mMainWin.btnNext.IsVisible) mMainWin.btnNext.IsEnabled = false;
                }), null);
        }

        /// <summary>
        /// Only the caption changes here, and the Next button keeps its current state.
        /// </summary>
        public void UpdateProgressForPurgingVersions()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
            {
                InProgressCaption.Text = BackupSettings.Resources.AppStrings.Page6_tbPurgeVersions;
            }), null);
        }

        /// <summary>
        /// mShutdownStatus is the flag ResultsShutdownCountdown polls to decide whether to close
        /// the app.
        /// </summary>
        private void chkTab6Shutdown_Checked(object sender, RoutedEventArgs e)
        {
            mMainWin.mShutdownStatus = true;
        }

        private void chkTab6Shutdown_Unchecked(object sender, RoutedEventArgs e)
        {
            mMainWin.mShutdownStatus = false;
        }

        /// <summary>
        /// Toggles between pause and resume according to PauseDisplayed, flips that setting, and
        /// sends the chosen message to the service.
        /// </summary>
        private void btnTab5Pause_Click(object sender, RoutedEventArgs e)
        {
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();

            if (MainWindowBindingSettings.Instance.PauseDisplayed)
            {
                btnTab5Pause.IsEnabled                    = false;
                message.id                      = PipeServer.MessageFlag.PauseBackup;
                MainWindow.mAppLog.LogText("SendMessage=PauseBackup");
                MainWindowBindingSettings.Instance.PauseDisplayed = false;
            }
            else
            {
                btnTab5Pause.IsEnabled                    = true;
                message.id                      = PipeServer.MessageFlag.ResumeBackup;
                MainWindow.mAppLog.LogText("SendMessage=ResumeBackup");
                MainWindowBindingSettings.Instance.PauseDisplayed = true;
            }

            MainWindow.mServicePipe.SendMessage(message);
            btnTab5Pause.IsEnabled = false;
        }

        /// <summary>
        /// Static fields are initialized once, when the type is first used. mMainWin is null if the
        /// application's main window is not a MainWindow at that moment.
        /// </summary>
        private static MainWindow   mMainWin       = Application.Current.MainWindow as MainWindow;
        private static BackupConfig mBackupConfig  = BackupConfig.Instance;
        private static string       mDisplayPrefix = string.Empty;
}
}
