/*
 * Receives byte-array messages from a service pipe and turns each into window updates, replies or
 * both. MessageReceived reads the first byte as a PipeServer.MessageFlag value and runs the
 * matching branch. Most branches decode the payload into a PipeServer.MessageStruct with
 * GetServerMessage. They then either call a page directly on the calling thread or marshal work
 * onto the WPF dispatcher. Some branches answer the service through mServicePipe.SendMessage:
 * FormatDriveAtClient, WaitingForBackup and UpdateUIForNextBackupItem. Shared window fields such
 * as mDevice, mJobs, devices and the page objects are read and written from both the calling
 * thread and dispatcher delegates.
 */
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;
using Shared;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Dispatches one pipe message by its first byte. The chain is split into three separate
        /// if-groups: the two progress checks, the group starting at RemovableMediaDriverDone, and
        /// the group starting at DeviceChange. Each byte value can still match only one branch.
        /// Branches that use Dispatcher.Invoke block the caller until the UI delegate has finished.
        /// Branches that use BeginInvoke only queue the delegate and return at once.
        /// </summary>
        public void MessageReceived(byte[] message)
        {
            // Catches anything a branch throws on the calling thread, including the
            // IndexOutOfRangeException that message[0] raises for an empty array. Exceptions
            // inside BeginInvoke delegates run later on the dispatcher and are not caught here.
            try
            {
                // The progress messages are passed to the formatter page as raw bytes, so that
                // page does its own decoding. A failure is logged here and processing goes on.
                if (message[0] == (int)PipeServer.MessageFlag.ProgessUpdate)
                {
                    try
                    {
                        mFormatterPage.UpdateProgress(message);
                    }
                    catch (Exception Error)
                    {
                        mAppLog.LogText("MessageReceived: ProgessUpdate message exeption error=" + Error.Message);
                    }
                }
                // Encryption progress is also handed over undecoded and called on the calling
                // thread, with its own catch so a bad update is only logged.
                if (message[0] == (int)PipeServer.MessageFlag.EncryptProgress)
                {
                    try
                    {
                        mFormatterPage.UpdateEncryptionProgress(message);
                    }
                    catch (Exception Error)
                    {
                        mAppLog.LogText("MessageReceived: EncryptProgress message exeption error=" + Error.Message);
                    }
                }
                // A completed removable-media driver install is decoded first on the calling
                // thread. The UI work is then queued, so the pipe thread does not wait for the
                // reboot prompt.
                if (message[0] == (int)PipeServer.MessageFlag.RemovableMediaDriverDone)
                {
                    mAppLog.LogText("MessageReceived=RemovableMediaDriverDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    // The delegate reads mDevice when it runs, not when the message arrived, so
                    // the VHD-or-boot-target choice uses whatever device is current at that
                    // moment.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                    {
                        // The service asks for a reboot by including "/REBOOT" anywhere in the
                        // text. The prompt is shown before the page is notified.
                        if (messageStruct.message.IndexOf("/REBOOT") != -1)
                        {
                            // Uh uh.. guess we need another reboot!
                            MessageBox.Show(Application.Current.MainWindow, AppStrings.FlashBoot_RebootRequired,
                                SkinSettingsAccess.ProductName, MessageBoxButton.OK);
                        }
                        // VHD devices report completion to the VHD manager page; any other device
                        // goes to the boot target page.
                        if (mDevice.IsVhdDevice)
                        {
                            mVhdManagerPage.VhdInitialized(false);
                        }
                        else
                        {
                            mBootTargetPage.DriverInstalled();
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.FormatDriveAtClient)
                {
                    mAppLog.LogText("MessageReceived=FormatDriveAtClient");
                    // The format request uses ProgressStruct rather than MessageStruct, so it is
                    // marshalled here with that struct's size instead of through GetServerMessage.
                    int length = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
                    IntPtr strPtr = Marshal.AllocHGlobal(length);
                    // Marshal.Copy needs at least SizeOf(ProgressStruct) bytes in the message,
                    // otherwise it throws and the outer catch logs it.
                    Marshal.Copy(message, 0, strPtr, length);
                    PipeServer.ProgressStruct progressStruct = (PipeServer.ProgressStruct)Marshal.PtrToStructure(strPtr, typeof(PipeServer.ProgressStruct));
                    Marshal.FreeHGlobal(strPtr);
                    // Invoke keeps the pipe thread waiting until the user has finished with the
                    // shell format dialog. The reply is sent from inside the delegate.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(delegate
                    {
                        PipeServer.MessageStruct resultMessage = new PipeServer.MessageStruct();
                        try
                        {
                            // Minimizes the window for the duration of the format. The finally
                            // block restores it to Normal whatever the outcome.
                            WindowState = WindowState.Minimized;
                            MessageBox.Show(AppStrings.Errors_FormatterFailed, SkinSettingsAccess.ProductName);
                            // "/CANCEL" is set before the shell call, so an exception thrown by
                            // SHFormatDrive still sends a cancel reply. Only a successful return
                            // code replaces it with "/OK".
                            resultMessage.message = "/CANCEL";
                            // The drive index is the character at position 3 of filename minus
                            // 'A', so 'E' gives 4. SHFormatDrive counts drives from 0 for A.
                            uint formatResult = NativeMethods.SHFormatDrive(new WindowInteropHelper(this).Handle, progressStruct.filename[3] - (uint)'A',
                                NativeMethods.SHFormatFlags.SHFMT_ID_DEFAULT, 1);
                            // The error, cancel and no-format codes (the top three uint values)
                            // are treated as failure. Any other return code is reported as "/OK".
                            if (formatResult < uint.MaxValue - 2)
                            {
                                resultMessage.message = "/OK";
                            }
                        }
                        catch (Exception Error)
                        {
                            mAppLog.LogText("MessageReceived: FormatDriveAtClient message exeption error=" + Error.Message);
                        }
                        finally
                        {
                            // Always replies with ClientFormatDone, even after an exception, so
                            // the service learns the outcome of its request.
                            resultMessage.id = PipeServer.MessageFlag.ClientFormatDone;
                            mServicePipe.SendMessage(resultMessage);
                            WindowState = WindowState.Normal;
                        }
                    }));
                }
                // Device arrival or removal. All the work is queued at Background priority so it
                // runs after pending input and rendering.
                if (message[0] == (int)PipeServer.MessageFlag.DeviceChange)
                {
                    mAppLog.LogText("MessageReceived=DeviceChange");
                    // Each step below has its own try/catch. Most failures log and return, which
                    // skips every later step. A failure while reloading devices only logs, and
                    // processing continues.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        // The full-system scheduler page is refreshed whenever its tab is
                        // selected, before the early return below. This holds even when no device
                        // list is on screen.
                        if (TabItemFullSystem != null && TabItemFullSystem.IsSelected)
                        {
                            mFullSystemSchedulerPage.Initialize();
                        }
                        // The device list is rebuilt only when the destination tab or the
                        // on-connect tab is selected, or a backup job browser instance exists.
                        if (!TabItem3Destination.IsSelected && BackupSettings.Dialogs.BackupJobBrowser.mInst == null && !TabItem8OnConnect.IsSelected)
                        {
                            return;
                        }
                        // int.MaxValue stands for "no selection" in this handler, both here and
                        // for newItemIndex and selectIndex.
                        int newSelectedIndex = int.MaxValue;
                        string newSelectedSig = string.Empty;
                        try
                        {
                            // Remembers the current selection by index and signature so it can be
                            // restored after the list is rebuilt.
                            if (mBootTargetPage.listView1.SelectedItem != null)
                            {
                                newSelectedIndex = mBootTargetPage.listView1.SelectedIndex;
                                newSelectedSig = (mBootTargetPage.listView1.SelectedItem as Devices).DeviceSignature;
                            }
                        }
                        catch (Exception error)
                        {
                            mAppLog.LogText("MessageReceived: DeviceChange get selected device section exeption error=" + error.Message);
                            return;
                        }
                        // Reload the job list
                        try
                        {
                            // Jobs are reloaded before devices so that
                            // ConvertJobItemsFromStringsToLetters works on the fresh job list.
                            BackupJobRepository.Instance.LoadBackupJobs();
                        }
                        catch (Exception error)
                        {
                            mAppLog.LogText("MessageReceived: DeviceChange LoadBackupJobs exeption error=" + error.Message);
                            return;
                        }
                        // Add the alternate jobs to the discovered job items
                        Dictionary<string, Devices> lastDeviceLookup = null;
                        try
                        {
                            // Takes a copy of the signature lookup before LoadDevices replaces the
                            // list. New arrivals are found by comparing against this copy. If this
                            // line throws, the copy stays null and the later new-entry loop throws
                            // and returns.
                            lastDeviceLookup = new Dictionary<string, Devices>(devices.mDeviceSigLookup);
                            devices._devices.Clear();
                            // The list is cleared and then replaced by the object LoadDevices
                            // returns, using the boot target page's flash-drive and
                            // current-drive-source flags.
                            devices._devices = devices.LoadDevices(mBootTargetPage.mIsFlashDriveList, false, mBootTargetPage.mIsCurrentDriveSource);
                            devices.ConvertJobItemsFromStringsToLetters();
                            // mDevice becomes the first valid device whose ConnectionStatus has
                            // bit 0x10 set. For example, 0x11 passes and 0x01 does not. If none
                            // match, mDevice keeps its previous value.
                            foreach (Devices dev in devices._devices)
                            {
                                if ((dev.ConnectionStatus & 0x10) == 0x10)
                                {
                                    if (dev.IsValid)
                                    {
                                        mDevice = dev;
                                        break;
                                    }
                                }
                            }
                        }

                        catch (Exception error)
                        {
                            mAppLog.LogText("MessageReceived: DeviceChange LoadDevices exeption error=" + error.Message);
                        }
                        if (mLaunchOptionsPage != null)
                        {
                            try
                            {
                                // A VHD system backup job is looked up by its VhdHost signature,
                                // and any other job by TargetSignature. A signature missing from
                                // mAllDeviceSigLookup throws, and the handler returns.
                                mLaunchOptionsPage.UpdateDeviceConnectStatus(mJobs.mCurrentJob.IsVhdSystemBackup
                                    ? devices.mAllDeviceSigLookup[mJobs.mCurrentJob.VhdHost].IsDeviceConnected
                                    : devices.mAllDeviceSigLookup[mJobs.mCurrentJob.TargetSignature].IsDeviceConnected);
                            }
                            catch (Exception error)
                            {
                                mAppLog.LogText("MessageReceived: DeviceChange UpdateDeviceConnectStatus exeption error=" + error.Message);
                                return;
                            }

                        }
                        // Stays int.MaxValue when every current signature was already present, as
                        // happens after a removal.
                        int newItemIndex = int.MaxValue;
                        // Now check the new list to see if there's a new entry
                        try
                        {
                            // The loop does not break, so with several new devices the last one
                            // wins. New entries at indices 2 and 5 give newItemIndex = 5.
                            for (int i = 0; i < devices._devices.Count; i++)
                            {
                                if (!lastDeviceLookup.ContainsKey(devices._devices[i].DeviceSignature))
                                {
                                    newItemIndex = i;
                                }
                            }
                        }
                        catch (Exception error)
                        {
                            mAppLog.LogText("MessageReceived: DeviceChange LoadDevices exeption error=" + error.Message);
                            return;
                        }
                        // Rebind the update list
                        try
                        {
                            // Setting DataContext to null first forces the list to rebind, even
                            // when the same collection instance is assigned again.
                            mBootTargetPage.listView1.DataContext = null;
                            mBootTargetPage.listView1.DataContext = devices._devices;
                            // Clears the detail labels and shows the "no device selected" text.
                            // The delayed selector below then picks a device.
                            mBootTargetPage.lblPage2TargetInterface.Text = "";
                            mBootTargetPage.lblPage2Model.Text = AppStrings.Page2_tbNoDevSel;
                            mBootTargetPage.lblPage2Capacity.Text = "";
                            mBootTargetPage.lblPage2UsedSpace.Text = "";
                            mBootTargetPage.lblPage2Letters.Text = "";
                        }
                        catch (Exception error)
                        {
                            mAppLog.LogText("MessageReceived: DeviceChange set UI exeption error=" + error.Message);
                            return;
                        }
                        // Pick the target item
                        if (devices.mConnectedCount > 0)
                        {
                            try
                            {
                                // Bad device?
                                if (!devices.mDeviceSigLookup.ContainsKey(newSelectedSig))
                                {
                                    // If the previously selected device is no longer in the
                                    // lookup, the saved selection is dropped and is not reused.
                                    newSelectedIndex = int.MaxValue;
                                    newSelectedSig = string.Empty;
                                }

                                // The order of choice is: keep the previous selection when the
                                // current drive is the source and that device is still present;
                                // otherwise take a newly appeared device; otherwise ask the page
                                // for an index. No index is chosen when no device is connected.
                                int selectIndex = int.MaxValue;
                                // If current drive is the source then our target is the previous one
                                if ((mBootTargetPage.mIsCurrentDriveSource) && (newSelectedIndex != int.MaxValue) && (devices.mDeviceSigLookup.ContainsKey(newSelectedSig)))
                                {
                                    selectIndex = newSelectedIndex;
                                }
                                // If relax a new drive that has been connected or has just removed then select that
                                else if (newItemIndex != int.MaxValue)
                                {
                                    selectIndex = newItemIndex;
                                }
                                else
                                {
                                    // Could be that the selected device was removed but you can't be sure so this will select first device in list
                                    selectIndex = mBootTargetPage.GetSelectedDeviceIndex(false);
                                }
                                // Selection is deferred to a one-shot timer. It fires once after
                                // 300 and never repeats because the period is Timeout.Infinite.
                                // Holding the timer in a field keeps it referenced until it fires.
                                var selector = new TargetDeviceSelector(selectIndex);
                                mBootTargetPage.mDeviceSelectorTimer = new System.Threading.Timer(selector.SelectTarget, null, 300, Timeout.Infinite);
                            }
                            catch (Exception error)
                            {
                                mAppLog.LogText("MessageReceived: DeviceChange select target device section exeption error=" + error.Message);
                                return;
                            }
                        }
                        try
                        {
                            // An open job browser gets its drive list refreshed even when
                            // mConnectedCount is zero.
                            if (BackupSettings.Dialogs.BackupJobBrowser.mInst != null)
                            {
                                BackupSettings.Dialogs.BackupJobBrowser.mInst.BrowserUpdateDriveList();
                            }
                        }
                        catch (Exception error)
                        {
                            mAppLog.LogError("MessageReceived: DeviceChange BrowserUpdateDriveList exeption error=" + error.Message);
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.EncryptGetDeviceStatusDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptGetDeviceStatusDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    // The status is the integer before the first space. If there is no space,
                    // IndexOf returns -1, Substring throws, and the outer catch logs it. This
                    // branch runs on the calling thread.
                    BackupConfig.BitLockerStatus status = (BackupConfig.BitLockerStatus)Convert.ToInt32(messageStruct.message.Substring(0, messageStruct.message.IndexOf(" ")));
                    // Auto-unlock is read from the character at index 2, which assumes a one-digit
                    // status. For example, "3 1" gives status 3 and autoUnlock true.
                    bool autoUnlock = (messageStruct.message.Substring(2, 1) == "1") ? true : false;
                    mEncryptionPage.UpdateDeviceSettings(status, autoUnlock);
                }
                else if (message[0] == (int)PipeServer.MessageFlag.EncryptLockVolumesDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptUnlockVolumesDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    // Only the first character is parsed, so "0…" gives 0. A non-digit makes
                    // Convert.ToUInt32 throw into the outer catch.
                    uint status = Convert.ToUInt32(messageStruct.message.Substring(0, 1));
                    mEncryptionPage.LockVolumes(status);
                }
                else if (message[0] == (int)PipeServer.MessageFlag.EncryptUnlockVolumesDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptUnlockVolumesDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    // Same one-character status format as the lock reply, passed on to the page's
                    // unlock handler on the calling thread.
                    uint status = Convert.ToUInt32(messageStruct.message.Substring(0, 1));
                    mEncryptionPage.UnlockVolumes(status);
                }
                else if (message[0] == (int)PipeServer.MessageFlag.EncryptChangePasswordDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptChangePasswordDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    uint status = Convert.ToUInt32(messageStruct.message.Substring(0, 1));
                    mEncryptionPage.ChangePassword(status);
                }
                else if (message[0] == (int)PipeServer.MessageFlag.EncryptToggleAutoUnlockDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptToggleAutoUnlockDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    uint status = Convert.ToUInt32(messageStruct.message.Substring(0, 1));
                    mEncryptionPage.AutoUnlockStatus(status);
                }
                else if (message[0] == (int)PipeServer.MessageFlag.UpdateVhdStatusDone)
                {
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    // True only when the whole text is exactly "1". Any other text, including "1 "
                    // or an empty string, gives false.
                    bool status = messageStruct.message == "1" ? true : false;
                    mAppLog.LogText("MessageReceived=UpdateVhdStatusDone");
                    // SystemIdle priority runs this after all other pending dispatcher work.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new ThreadStart(delegate
                    {
                        // Only the first selected tab in this order is refreshed: VHD manager, VHD
                        // restore, on-connect, full system. With none of them selected, the
                        // message has no effect.
                        if (TabItemVhdManager != null && TabItemVhdManager.IsSelected)
                        {
                            mVhdManagerPage.LoadVhdList(status);
                        }
                        else if (TabItemVhdRestore != null && TabItemVhdRestore.IsSelected)
                        {
                            ThreadedLoadVhdRestoreList.LoadVhdRestoreListCallback(null, null);
                        }
                        else if (TabItem8OnConnect != null && TabItem8OnConnect.IsSelected)
                        {
                            mLaunchOptionsPage.UpdateVhdHostStatus(status);
                        }
                        else if (TabItemFullSystem != null && TabItemFullSystem.IsSelected)
                        {
                            mFullSystemSchedulerPage.Initialize();
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.IsBootingSafeModeDone)
                {
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    mAppLog.LogText("MessageReceived=IsBootingSafeModeDone");
                    bool status = messageStruct.message == "1" ? true : false;
                    // The safe-mode flag is passed on only if the on-connect tab is showing when
                    // the delegate runs; otherwise it is dropped.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new ThreadStart(delegate
                    {
                        if (TabItem8OnConnect != null && TabItem8OnConnect.IsSelected)
                        {
                            mLaunchOptionsPage.UpdateSafeModeStatus(status);
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.CreateVhdDone)
                {
                    mAppLog.LogText("MessageReceived=CreateVhdDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    // Send is the highest dispatcher priority. Because Invoke blocks, the pipe
                    // thread stays waiting until any error dialog below is dismissed.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(delegate
                    {
                        // The status is found by searching for substrings, so "/StatusOK" anywhere
                        // in the text counts as success.
                        if (messageStruct.message.IndexOf("/StatusOK") != -1)
                        {
                            mVhdManagerPage.VhdInitialized(false);
                        }
                        else
                        {
                            // A scheduled backup with no user present closes the application on
                            // failure instead of showing a dialog.
                            if (ArgsIsScheduledBackup)
                            {
                                CloseApp();
                            }
                            else
                            {
                                BackupSettings.Dialogs.PopupDialog error;
                                if (messageStruct.message.IndexOf("/StatusHostCapacity") != -1)
                                {
                                    error = new BackupSettings.Dialogs.PopupDialog(SkinSettingsAccess.ProductName, "VHD host capacity limit has been reached.\n\nPlease edit the backup job schedule for more information.", false);
                                }
                                else
                                {
                                    error = new BackupSettings.Dialogs.PopupDialog(SkinSettingsAccess.ProductName, "Error creating VHD", false);
                                }
                                // ShowDialog is modal, so VhdInitialized(true) runs only after the
                                // user closes the error.
                                error.ShowDialog();
                                mVhdManagerPage.VhdInitialized(true);
                            }
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.AttachVhdDone)
                {
                    mAppLog.LogText("MessageReceived=AttachVhdDone");
                    // The attach notice only reloads the VHD restore list, and only when that tab
                    // is selected; the payload is not read.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new ThreadStart(delegate
                    {
                        if (TabItemVhdRestore != null && TabItemVhdRestore.IsSelected)
                        {
                            ThreadedLoadVhdRestoreList.LoadVhdRestoreListCallback(null, null);
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.IsDataVaultCreatedDone)
                {
                    mAppLog.LogText("MessageReceived=IsDataVaultCreatedDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    // Only the first character of the text is checked, so "1" and "10" both mean
                    // the vault exists.
                    bool status = messageStruct.message[0] == '1' ? true : false;
                    // Blocks the calling thread for 500 once if the page is not built yet. If it
                    // is still null afterwards, the status is dropped.
                    if (mSysDataBackupPage == null)
                    {
                        // We're getting here before the object is made so pause for a tick
                        Thread.Sleep(500);
                    }
                    if (mSysDataBackupPage != null)
                    {
                        mSysDataBackupPage.SetDefaultOption(status);
                    }
                }
                else if (message[0] == (int)PipeServer.MessageFlag.DefaultPartitionsDone)
                {
                    // "/NEWSIG" means the target disk signature changed. The new value is read
                    // back through a cloning DeviceList before the UI is updated.
                    if (GetServerMessage(message).message.IndexOf("/NEWSIG") != -1)
                    {
                        // We lost the RefreshSettings message so use this flag
                        var backupDevice = new BackupUtilities.DeviceList(isCloning: true, mAppLog);
                        // Logs the signature the DeviceList reports, which can be empty.
                        mAppLog.LogText("MessageReceived: Target signature changed: " + backupDevice.mDstSignature);
                        // An empty signature leaves mCurrentDevice unchanged.
                        if (backupDevice.mDstSignature != string.Empty)
                        {
                            mCurrentDevice = backupDevice.mDstSignature;
                        }
                    }
                    mAppLog.LogText("MessageReceived=DefaultPartitionsDone");
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(delegate
                    {
                        // The VHD manager tab gets a reinitialized VHD page. Any other tab
                        // refreshes the formatter's partition display.
                        if (TabItemVhdManager.IsSelected)
                        {
                            if (mDevice != null)
                            {
                                // mDevice is only touched when it is set, because a VHD page can
                                // be shown without a device.
                                mDevice.ConnectionStatus = 1;
                            }
                            mVhdManagerPage.InitializeVhdPage();
                        }
                        else
                        {
                            mFormatterPage.SetPartitionDisplay();
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.WaitingForBackup)
                {
                    mAppLog.LogText("MessageReceived=WaitingForBackup");
                    // The UI switches to the in-progress page before the launch command is built
                    // and sent, because Invoke blocks until this delegate completes.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        mFormatterPage?.ResetTargetFormatter();
                        if (mSysDataBackupPage != null)
                        {
                            // Flags the system/data page to fetch fresh status on its next use.
                            mSysDataBackupPage.mNewStatusNeeded = true;
                        }
                        DisplayUiPage(UiPage.BackupInProgressPage);
                    }));
                    // Builds the LaunchBackup command step by step. Each dispatcher step below is
                    // synchronous, so the appends happen in order before the send.
                    PipeServer.MessageStruct messageStruct = new PipeServer.MessageStruct();
                    messageStruct.id = PipeServer.MessageFlag.LaunchBackup;
                    // With no VHD or options the text is "/GUID <guid> /SYS ", and later options
                    // are added after it. A VHD shutdown task gives "/GUID <guid> /SYS /VHD
                    // \"<path>\" /shutdown /TASK".
                    messageStruct.message = "/GUID " + mJobs.mCurrentJobGuid + " /SYS ";
                    // The lambda captures the messageStruct variable itself, not a copy, so
                    // appends made inside the delegate are seen after Invoke returns.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(delegate
                    {
                        if (mDevice.IsVhdDevice)
                        {
                            // Some legacy VHD hosts used USB bridge chips that didnt return the device model
                            if (mDevice.DeviceModel != null)
                            {
                                // A new signature gets generated now so just overwrite the host signature
                                BackupUtilities.DeviceList backupDevice = new BackupUtilities.DeviceList(isCloning: false, mAppLog);
                                // Writes the model under the backup device's current signature.
                                // mDevice then takes that signature, so later lookups use the new
                                // value.
                                backupDevice.UpdateDevice(backupDevice.mBackupDevice.deviceSignature, "model", mDevice.DeviceModel);
                                mDevice.DeviceSignature = backupDevice.mBackupDevice.deviceSignature;
                            }
                            // The VHD path is quoted so a path with spaces stays one argument.
                            messageStruct.message += "/VHD \"" + CtrlVhdManager.mVhdPath + "\"";
                        }
                    }));
                    if (mJobs.mCurrentJob.IsShutdownOnComplete)
                    {
                        messageStruct.message += " /shutdown";
                    }
                    if (ArgsIsScheduledBackup)
                    {
                        messageStruct.message += " /TASK";
                    }
                    // Session 0 needs to know if the Data Vault needs to be created or not
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(delegate
                    {
                        // " /VAULT" is added only when the configuration enables this feature, the
                        // vault option is selected and the vault does not exist yet. A null page
                        // counts as not selected.
                        if (mBackupConfig.ConfigExecutiveSoftware)
                        {
                            if (mSysDataBackupPage?.IsDataVaultSelected ?? false)
                            {
                                if (mSysDataBackupPage?.mDataVaultExists == false)
                                {
                                    messageStruct.message += " /VAULT";
                                }
                            }
                        }
                    }));
                    // Reset just before the command is sent.
                    mFullBackup = 0;
                    mServicePipe.SendMessage(messageStruct);

                    mAppLog.LogText("SendMessage=LaunchBackup");
                    // For system backups, any running close-popup thread is stopped before a new
                    // one starts with 8000, so only one runs at a time.
                    if (mJobs.mCurrentJob.IsSystemBackup)
                    {
                        CloseAutoPlay.StopClosePopupThread();
                        CloseAutoPlay.StartClosePopupThread(8000);
                    }
                }
                else if (message[0] == (int)PipeServer.MessageFlag.ScanningProcessDone)
                {
                    mAppLog.LogText("MessageReceived=ScanningProcessDone");
                    // The payload is decoded when the delegate runs at ApplicationIdle. The totals
                    // are then computed on a new thread so this work does not block the UI thread.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate
                    {
                        PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                        new Thread(delegate () {
                            mBackupInProgressPage.SetBackupDisplayFileAndByteTotals(messageStruct.message, mJobs.mCurrentJobGuid);
                        }).Start();
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.BackupPaused)
                {
                    // Both pause and resume confirmations re-enable the pause button. The button
                    // state is left to the page, and this only allows the next click.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        if (mBackupInProgressPage != null)
                        {
                            mBackupInProgressPage.btnTab5Pause.IsEnabled = true;
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.BackupResumed)
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        if (mBackupInProgressPage != null)
                        {
                            mBackupInProgressPage.btnTab5Pause.IsEnabled = true;
                        }
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.PreparingShadowCopy)
                {
                    // These three progress steps call the in-progress page directly on the calling
                    // thread with no null check. The outer catch logs it if the page is missing.
                    mBackupInProgressPage.UpdateProgressForShadowCopy();
                }
                else if (message[0] == (int)PipeServer.MessageFlag.PerformingRegistryBackup)
                {
                    mBackupInProgressPage.UpdateProgressForRegistryBackup();
                }
                else if (message[0] == (int)PipeServer.MessageFlag.PurgingVersions)
                {
                    mBackupInProgressPage.UpdateProgressForPurgingVersions();
                }
                else if (message[0] == (int)PipeServer.MessageFlag.BackupComplete)
                {
                    mAppLog.LogText("MessageReceived=BackupComplete");
                    BackupConfig.Instance.IsInitialBackupCompleted = true;
                    // Written inside the Invoke delegate and read after it returns, which works
                    // because Invoke is synchronous and the local is captured.
                    bool resultsAlreadyDisplayed = false;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(delegate
                    {
                        if (TabItem7Results.IsSelected)
                        {
                            resultsAlreadyDisplayed = true;
                        }
                    }));
                    // When the results tab is already showing, returning here keeps the results
                    // page from being rebuilt. The config flag above has already been set by then.
                    if (resultsAlreadyDisplayed)
                    {
                        // Dont want to restart dispaly
                        return;
                    }
                    // A completion with no in-progress page is logged and ignored.
                    if (mBackupInProgressPage == null)
                    {
                        mAppLog.LogText("MessageReceived=BackupComplete -> Rejected");
                        return;
                    }
                    if (mJobs.mCurrentJob.IsInitialBackupComplete == false)
                    {
                        mJobs.mCurrentJob.IsInitialBackupComplete = true;
                    }
                    // The raw completion bytes are stored before DisplayUiPage is called, so they
                    // are in place when the results page is shown.
                    mPageManagerMessage = message;
                    DisplayUiPage(UiPage.BackupResultsPage);
                    // Under WinPE, completion also sets mShutdownStatus.
                    if (mBackupConfig.ConfigWinPE)
                    {
                        mShutdownStatus = true;
                    }
                }
                else if (message[0] == (int)PipeServer.MessageFlag.FlashDriveActivated)
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        // The WinPE file copy runs from a one-shot timer 300 after activation. Its
                        // callback runs on a pool thread, not on the dispatcher.
                        mAppLog.LogText("MessageReceived=FlashDriveActivated");
                        var copyPeFiles = new CtrlBootTarget.CopyPeToFlash(this, mBootTargetPage);
                        // Tool tips irregular if the UI thread is used to run PE copy
                        mBootTargetPage.mPeToFlashTimer = new System.Threading.Timer(copyPeFiles.CopyWinPeFiles, null, 300, Timeout.Infinite);
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.VhdHostFormatted)
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        mAppLog.LogText("MessageReceived=VhdHostFormatted");
                        // The page is notified on the dispatcher because the formatted signal
                        // arrives on the pipe thread.
                        mVhdManagerPage.VhdHostFormatDone();
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.UpdateUIForNextBackupItem)
                {
                    mAppLog.LogText("MessageReceived=UpdateUIForNextBackupItem");
                    // Acknowledges by echoing an empty message with the same flag back to the
                    // service.
                    PipeServer.MessageStruct messageStruct = new PipeServer.MessageStruct();
                    messageStruct.id = PipeServer.MessageFlag.UpdateUIForNextBackupItem;
                    mServicePipe.SendMessage(messageStruct);
                    mAppLog.LogText("SendMessage=UpdateUIForNextBackupItem");
                }
                else if (message[0] == (int)PipeServer.MessageFlag.ToggleSafeModeDone)
                {
                    mAppLog.LogText("MessageReceived=ToggleSafeModeDone");
                    PipeServer.MessageStruct messageStruct = GetServerMessage(message);
                    // Zero in the first character means the toggle succeeded; any other digit
                    // means it failed.
                    uint safeModeStatus = Convert.ToUInt32(messageStruct.message.Substring(0, 1));
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        // Passes true on success before showing the modal result, which keeps the
                        // pipe thread waiting under Invoke.
                        mLaunchOptionsPage.UpdateSafeModeStatus(safeModeStatus == 0);
                        if (safeModeStatus == 0)
                        {
                            // Toggle succeeded
                            var toggle = new BackupSettings.Dialogs.PopupDialog(SkinSettingsAccess.ProductName, "Command succeeded.\r\nSafe Mode access will be changed after the next reboot.", false);
                            toggle.ShowDialog();
                        }
                        else
                        {
                            var toggle = new BackupSettings.Dialogs.PopupDialog(SkinSettingsAccess.ProductName, "Command failed.", false);
                            toggle.ShowDialog();
                        }
                    }));
                }
            }
            catch (Exception Error)
            {
                // Last-resort log for any branch that throws on the calling thread. The message is
                // dropped and no reply is sent.
                mAppLog.LogError("MessageReceived: Exception error=" + Error.Message);
            }
        }
        /// <summary>
        /// Decodes the leading SizeOf(MessageStruct) bytes of a pipe buffer into a MessageStruct.
        /// Extra trailing bytes are ignored, and a shorter buffer makes Marshal.Copy throw.
        /// </summary>
        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            int length = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            IntPtr strPtr = Marshal.AllocHGlobal(length);
            // The bytes go through a temporary unmanaged block because PtrToStructure reads from a
            // pointer, not from a managed array.
            Marshal.Copy(message, 0, strPtr, length);
            PipeServer.MessageStruct messageStruct = (PipeServer.MessageStruct)Marshal.PtrToStructure(strPtr, typeof(PipeServer.MessageStruct));
            // Freed before returning, since PtrToStructure has already built the managed struct
            // and it no longer refers to this block.
            Marshal.FreeHGlobal(strPtr);
            return (messageStruct);
        }
    }
}
