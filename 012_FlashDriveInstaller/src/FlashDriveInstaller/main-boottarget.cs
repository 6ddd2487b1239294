/*
 * Drives the boot-target page of a flash-drive installer: it lists devices, tracks the chosen
 * flash drive and its used space, and asks a service over a pipe to format the drive as bootable
 * for UEFI or BIOS. ConfigureDeviceScreen loads the device list and starts two timers: a repeating
 * FlashDriveFreeSpaceChecker and a one-shot TargetDeviceSelector that preselects a row. Next calls
 * ConfigureFlashDriveForReboot, which checks size, marks the chosen drive in the device-list XML
 * and sends the format request. CopyPeToFlash then copies the WinPE files with a progress
 * callback. The static mMainWin and mInstance fields are shared by all these classes, so the page
 * must be constructed before the helper classes.
 */
using BackupSettings;
using BackupSettings.Model;
using BackupUtilities;
using FlashDriveInstaller.Dialogs;
using FlashDriveInstaller.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;
using System.IO;
using System.Threading;
using WPFSpark;
using Shared;

namespace FlashDriveInstaller
{
    public partial class CtrlBootTarget : UserControl
    {
        /// <summary>
        /// Process-wide configuration singleton, read in the constructor to pick layout and caption
        /// binding for the active UI skin.
        /// </summary>
        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        /// <summary>
        /// Starts as the application's main window when the type is first used;
        /// ConfigureDeviceScreen reassigns it from the window that hosts this control.
        /// </summary>
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Set by the constructor; TargetDeviceSelector and FlashDriveFreeSpaceChecker read it in
        /// their field initializers, so they only work after a page exists.
        /// </summary>
        public static CtrlBootTarget mInstance = null;

        /// <summary>
        /// Defaults to false; ConfigureDeviceScreen sets it to true, which switches the used-space
        /// label to show the space left after formatting.
        /// </summary>
        public static readonly DependencyProperty CreateWinPeFlashDriveProperty = DependencyProperty.Register(
            "CreateWinPeFlashDrive", typeof(bool), typeof(CtrlBootTarget),
            new PropertyMetadata(false)
            );
        public bool CreateWinPeFlashDrive
        {
            get { return (bool)GetValue(CreateWinPeFlashDriveProperty); }
            set { SetValue(CreateWinPeFlashDriveProperty, value); }
        }

        /// <summary>
        /// Bindable flag that defaults to false; nothing in this class changes it.
        /// </summary>
        public static readonly DependencyProperty NoDevicesConnectedProperty = DependencyProperty.Register(
            "NoDevicesConnected", typeof(bool), typeof(CtrlBootTarget),
            new PropertyMetadata(false)
            );
        public bool NoDevicesConnected
        {
            get { return (bool)GetValue(NoDevicesConnectedProperty); }
            set { SetValue(NoDevicesConnectedProperty, value); }
        }

        /// <summary>
        /// Repeats every 5 seconds from ConfigureDeviceScreen; it is disposed once the WinPE copy
        /// completes.
        /// </summary>
        public Timer mFlashFreeSpaceTimer;
        /// <summary>
        /// One-shot timer, period -1, that fires once after 300 ms to preselect the target row.
        /// </summary>
        public Timer mDeviceSelectorTimer;
        public Timer mPeToFlashTimer;
        /// <summary>
        /// Set to the target device signature just before formatting starts, as a flag read during
        /// later device loads.
        /// </summary>
        public static string mTargetDevice = null;
        /// <summary>
        /// Cleared when the screen is configured and set once the format request is sent; while
        /// set, selection changes and the error path leave Next disabled.
        /// </summary>
        private bool mFlashFormatHasStarted;

        //make wpf window go behind other windows
        //GetWindowPlacement and SetWindowPlacement cannot be used for this. 
        //Manual repositioning is needed.
        static void SendWpfWindowBack()
        {
            // The handle comes from the shared main window, so that window must already be shown
            // for a real handle to exist.
            IntPtr hWnd = new WindowInteropHelper(mMainWin).Handle;
            // HWND_BOTTOM with NOSIZE, NOMOVE and NOACTIVATE moves the window to the bottom of the
            // Z order and keeps its size, position and focus as they are.
            NativeMethods.SetWindowPos(hWnd, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0,
                NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOMOVE);
        }

        /// <summary>
        /// When the CBS skin is active, the title caption binds to this object, and
        /// ConfigureDeviceScreen sets its text.
        /// </summary>
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();

        public CtrlBootTarget()
        {
            InitializeComponent();

            mInstance = this;

            // The cloning-software configuration with the AOS skin gets a lower, centred caption.
            if (mBackupConfig.ConfigCloningSoftware && SkinSettingsAccess.IsAosUi)
            {
                BootTargetCaption.Margin = new Thickness(0, 18, 0, 0);
                BootTargetCaption.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            }
            // Binds the page to itself so the XAML can reach the dependency properties, but the
            // target image starts unbound until a device is selected.
            this.DataContext = this;
            imgTarget.DataContext = null;
            if (mBackupConfig.IsCbsUi)
            {
                BootTargetCaption.DataContext = mFlashingTextBinding;
            }

            // The UEFI box is pre-ticked only when the running firmware reports UEFI; the user can
            // change it before pressing Next.
            uint resultFirmware = NativeMethods.GET_SYSTEM_TYPE();
            chkUefi.IsChecked = (resultFirmware == (uint)NativeMethods.SYSTEM_TYPE.UEFI);
        }

        public void BootTargetNextHandler()
        {
            // After a successful copy the Next button's content becomes the Exit string, so the
            // same button then closes the app.
            if (mMainWin.glassNext.Content.ToString() == FlashStrings.Button_Exit)
            {
                mMainWin.CloseApp();
                return;
            }

            MainWindow.GetHelpMessage(MainWindow.HelpStatePages.FormattingPage);

            // Device watching is paused before the format starts so the device list is not
            // reloaded meanwhile; every path that stops without formatting resumes it.
            PipeServer.MessageStruct pipeMessageStruct = new PipeServer.MessageStruct();
            pipeMessageStruct.id = PipeServer.MessageFlag.StopDeviceWatching;
            MainWindow.mServicePipe.SendMessage(pipeMessageStruct);
            // IsChecked is a nullable bool, so an indeterminate box counts as BIOS.
            bool isUefi = chkUefi.IsChecked == true;
            ConfigureFlashDriveForReboot(isUefi);
        }

        /// <summary>
        /// Routed-event overload that forwards to the typed handler below; the null cast selects
        /// that overload, whose body ignores both arguments.
        /// </summary>
        private void listView1_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            listView1_SelectionChanged(null, (SelectionChangedEventArgs)null);
        }

        /// <summary>
        /// Resets the page to its no-selection state, reloads the device list and starts the helper
        /// timers; the mode chooses whether the source device or the first USB device gets
        /// preselected.
        /// </summary>
        public void ConfigureDeviceScreen(DeviceListDisplay mode)
        {
            mFlashFormatHasStarted = false;

            mMainWin = (MainWindow)Window.GetWindow(this);

            // Next stays disabled until the selection handler sees a valid row.
            mMainWin.btnNext.IsEnabled = false;
            gridTargetDevices.Visibility = Visibility.Visible;
            lblPage2Model.Text = FlashStrings.Page2_tbNoDevSel;
            lblPage2TargetInterface.Text = "";
            lblPage2Capacity.Text = "";
            lblPage2UsedSpace.Text = "";
            lblPage2Letters.Text = "";
            Page2_tbTargetCaption.Text = FlashStrings.Page2_tbTargetFlash;

            CreateWinPeFlashDrive = true;
            mFlashingTextBinding.FlashingText = FlashStrings.Page2_tbTitleFlash;
            BootTargetCaption.Text = FlashStrings.Page2_tbTitleFlash;
            lblPage2DeviceList.Text = FlashStrings.Page2_tbTitle2Flash;

            // The list is unbound before the collection is cleared and replaced, then bound to the
            // new collection.
            listView1.DataContext = null;
            mMainWin.devices._devices.Clear();
            mMainWin.devices._devices = mMainWin.devices.LoadDevices(true, false, false);
            listView1.DataContext = mMainWin.devices._devices;

            FlashDriveFreeSpaceChecker foo = new FlashDriveFreeSpaceChecker();
            // Due time 0 runs the first free-space check at once, then again every 5000 ms.
            mFlashFreeSpaceTimer = new Timer(foo.UpdateFreeSpace, null, 0, 5000);

            // Preselection is scheduled only when at least one device is connected; with none, the
            // list stays with no row selected.
            if (mMainWin.devices.mConnectedCount > 0)
            {
                TargetDeviceSelector bar = new TargetDeviceSelector(GetSelectedDeviceIndex(mode == DeviceListDisplay.ShowSourceDevice));
                mDeviceSelectorTimer = new Timer(bar.SelectTarget, null, 300, -1);
            }
        }

        /// <summary>
        /// Copies the selected device's details into the labels and stores it as the main window's
        /// current device, which the free-space timer and formatting code read.
        /// </summary>
        public void listView1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                //ignore process exit SelectionChanged event
                if ((mMainWin.mDevice = listView1.SelectedItem as Devices) == null)
                    return;

                // The image binds to the selected device, replacing the null set in the
                // constructor.
                imgTarget.DataContext = listView1.SelectedItem as Devices;
                if (listView1.SelectedIndex != -1)
                {
                    lblPage2Model.Text = mMainWin.mDevice.DeviceModel;
                    lblPage2TargetInterface.Text = mMainWin.mDevice.DeviceInterface;
                    lblPage2Capacity.Text = mMainWin.mDevice.DeviceCapacityStr;
                    // Sizes are counted in 512-byte sectors. For example, capacity 1,000,000 and
                    // used 200,000 sectors show (800,000 × 512) = 409,600,000 bytes.
                    if (CreateWinPeFlashDrive)
                    {
                        //format will eat up the WinPE space, so just show the amount of space left for flash file transfer
                        lblPage2UsedSpace.Text = ExtensionMethods.ToFileSize((mMainWin.mDevice.DeviceCapacity - mMainWin.mDevice.DeviceUsedSpace) * 512);
                    }
                    else
                    {
                        lblPage2UsedSpace.Text = ExtensionMethods.ToFileSize(mMainWin.mDevice.DeviceUsedSpace * 512);
                    }
                    lblPage2Letters.Text = mMainWin.mDevice.DriveLetterDisplay;
                    // Once the format request has gone out, a change of selection must not let the
                    // user start another one.
                    if (mFlashFormatHasStarted == false)
                        mMainWin.btnNext.IsEnabled = true;
                }
                else
                {
                    lblPage2TargetInterface.Text = "";
                    lblPage2Model.Text = FlashStrings.Page2_tbNoDevSel;
                    lblPage2UsedSpace.Text = "";
                    lblPage2Capacity.Text = "";
                    lblPage2Letters.Text = "";
                    mMainWin.btnNext.IsEnabled = false;
                }
            }
            catch (Exception exError)
            {
                // Errors are only logged so that a bad row cannot break the list's event handling.
                MainWindow.mAppLog.LogError("listView1_SelectionChanged: Exception error=" + exError.Message);
                return;
            }
        }

        /// <summary>
        /// Copies the WinPE folder to the formatted drive and reports progress on the page;
        /// CopyWinPeFiles takes an object state argument, the shape of a thread-timer callback.
        /// </summary>
        public class CopyPeToFlash
        {
            private MainWindow mMw;
            private CtrlBootTarget mBt;

            public CopyPeToFlash(MainWindow mw, CtrlBootTarget cb)
            {
                this.mMw = mw;
                this.mBt = cb;
            }

            /// <summary>
            /// The whole sequence runs inside a dispatcher call, so the copy, the progress updates
            /// and the 4-second pause all happen on the UI thread.
            /// </summary>
            public void CopyWinPeFiles(object stateInfo)
            {
                Devices selectedDevice = null;

                try
                {
                    // Background priority queues this work behind pending input and rendering on
                    // the page's dispatcher.
                    mBt.Dispatcher.Invoke(DispatcherPriority.Background,
                        new SendOrPostCallback(delegate
                        {
                            //reload device list to get correct device letters after changing format type
                            string deviceID = mMw.mDevice.DeviceId;
                            // The third argument differs from the screen load, and the device is
                            // found again by id because reloading replaces every device object.
                            mMw.devices._devices.Clear();
                            mMw.devices._devices = mMw.devices.LoadDevices(true, false, true);
                            // A drive that vanished or lost its id during formatting falls to the
                            // generic error dialog below.
                            if (mMw.devices.mDeviceIdLookup.ContainsKey(deviceID))
                            {
                                mMw.mDevice = mMw.devices.mDeviceIdLookup[deviceID];
                                mBt.Page2_pbFlash.Value = 0;
                                mBt.Page2_tbFlashPercent.Text = "0%";
                                mBt.listView1.Visibility = Visibility.Hidden;
                                mBt.lblPage2DeviceList.Visibility = Visibility.Hidden;
                                mBt.gridFlashProgress.Visibility = Visibility.Visible;

                                mBt.Page2_pbFlash.Foreground = new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFlashDriveProgress"]) as SolidColorBrush;
                                selectedDevice = mBt.listView1.SelectedItem as Devices;

                                //Find the total size of the folder
                                string srcFolderWinePe = Logging.GetWinPeIsoPath();
                                // The total has to be reset before sizing, since CopyCallback
                                // divides the running byte count by it to get percentages.
                                FileRoutines.mTotalSize = 0;
                                FileRoutines.SizeFolder(srcFolderWinePe, MainWindow.mAppLog);

                                //Copy files
                                string filter = srcFolderWinePe + @"\" + "*.*";

                                // Files go to the root of the drive's first letter, with
                                // CopyCallback called as bytes are transferred.
                                FileRoutines.CopyFolder(filter, mMw.mDevice.DeviceLetters[0] + @":\", new CopyFileCallback(CopyCallback), MainWindow.mAppLog);

                                mBt.Page2_pbFlash.Foreground = new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorPartitionProgressWin8"]) as SolidColorBrush;
                                mMw.mBootTargetPage.BootTargetCaption.Text = FlashStrings.Page2_tbTitle2FlashComplete;

                                // Leaves the completion colour and caption on screen for 4 seconds
                                // before the page switches to its exit state.
                                System.Threading.Thread.Sleep(4000);
                                Mouse.OverrideCursor = null;
                                // The free-space polling ends here because the copy is finished.
                                mBt.mFlashFreeSpaceTimer.Dispose();
                                MainWindow.GetHelpMessage(MainWindow.HelpStatePages.CompletePage);
                                CtrlBootTarget.mMainWin.glassNext.Content = FlashStrings.Button_Exit;
                                CtrlBootTarget.mMainWin.btnNext.IsEnabled = true;

                                // The ADK uninstall runs on its own thread so the dialog below is
                                // not delayed, while the WinPE folder is deleted at once on this
                                // thread.
                                if (mMw.mInstallPage.chkUninstall.IsChecked == true)
                                {
                                    new System.Threading.Thread(() =>
                                    {
                                        new WinPe().UninstallAdk();
                                    }).Start();
                                    BackupUtilities.BackupUtil.DelTree(WinPe.WinPeFolder);
                                }

                                MainWindow.ResumeDeviceWatching();

                                // Kill BackupServer
                                BackupUtilities.BackupUtil.KillProcessIfRunning("BackupServer");

                                // The completion text has "@" replaced by the product application
                                // name.
                                new PopupDialog(SkinSettingsAccess.ProductName, FlashStrings.Help_CompletePage.Replace("@", SkinSettingsAccess.ProductAppName), false).ShowDialog();
                            }
                            else
                            {
                                //Not connected or boot flag didn't get set.
                                new PopupDialog(SkinSettingsAccess.ProductName, FlashStrings.Errors_DeviceGeneric, false).ShowDialog();
                            }
                        }), null);
                }
                catch (Exception exError)
                {
                    // On any failure the user gets only the Exit choice and a generic error,
                    // whatever step threw.
                    MainWindow.mAppLog.LogError("CopyWinPeFiles: Exception error=" + exError.Message);
                    mBt.Dispatcher.Invoke(DispatcherPriority.Background,
                        new SendOrPostCallback(delegate
                        {
                            Mouse.OverrideCursor = null;
                            CtrlBootTarget.mMainWin.glassNext.Content = FlashStrings.Button_Exit;
                            CtrlBootTarget.mMainWin.btnNext.IsEnabled = true;
                            new PopupDialog(SkinSettingsAccess.ProductName, FlashStrings.Errors_DeviceGeneric, false).ShowDialog();
                        }), null);
                    return;
                }
            }

            /// <summary>
            /// Builds overall progress from per-file byte counts. A zero count marks a new file, so
            /// the per-file mark resets. For example, if 10 MB of a file were seen and 30 MB are
            /// now reported, 20 MB is added; 50 MB done of a 200 MB total gives 25%.
            /// </summary>
            private CopyFileCallbackAction CopyCallback(string sourceFile,
                                                        ulong totalFileSize,
                                                        ulong totalBytesTransferred)
            {
                if (totalBytesTransferred == 0)
                    FileRoutines.mCurrentFileAmount = 0;

                ulong interimPartitionsize = totalBytesTransferred - FileRoutines.mCurrentFileAmount;
                FileRoutines.mInProgressSize += interimPartitionsize;

                int percent = (int)((FileRoutines.mInProgressSize * 100) / FileRoutines.mTotalSize);

                FileRoutines.mCurrentFileAmount = totalBytesTransferred;

                // The labels belong to the UI thread, so the computed percent is sent through the
                // dispatcher.
                mBt.Dispatcher.Invoke(DispatcherPriority.Background,
                    new SendOrPostCallback(delegate
                    {
                        mBt.Page2_tbFlashFiles.Text = sourceFile;
                        mBt.Page2_pbFlash.Value = percent;
                        mBt.Page2_tbFlashPercent.Text = percent + "%";
                    }), null);

                // Always returns Continue, so progress reporting never cancels the copy.
                return CopyFileCallbackAction.Continue;
            }
        }

        /// <summary>
        /// Returns the index of the row to preselect: the device whose signature matches the source
        /// when preserveSource is set, otherwise the first connected USB device, or -1 if none
        /// matches or an error occurs.
        /// </summary>
        public int GetSelectedDeviceIndex(bool preserveSource)
        {
            try
            {
                if (preserveSource == true)
                {
                    for (int i = 0; i < mMainWin.devices._devices.Count; i++)
                    {
                        // The repeated preserveSource test inside the loop is always true here,
                        // since the loop only runs when the flag is set.
                        if (preserveSource == true && mMainWin.devices._devices[i].DeviceSignature == mMainWin.devices.mSourceDeviceSig)
                            return i;
                    }
                }

                // Also reached when preserveSource is set but no signature matches, so a USB drive
                // is still offered.
                for (int i = 0; i < mMainWin.devices._devices.Count; i++)
                {
                    if (mMainWin.devices._devices[i].IsUsbDevice && mMainWin.devices._devices[i].IsDeviceConnected)
                        return i;
                }
            }
            catch (Exception exError)
            {
                MainWindow.mAppLog.LogError("GetSelectedDeviceIndex: Exception error=" + exError.Message);
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Checks that the chosen device can hold the WinPE files, asks for confirmation, marks
        /// that device as the backup target in the device-list XML, then asks the service to format
        /// it as bootable.
        /// </summary>
        public void ConfigureFlashDriveForReboot(bool isUefi)
        {
            try
            {
                string srcFolderWinePe = Logging.GetWinPeIsoPath();

                Mouse.OverrideCursor = null;
                // Resets the copy counters before the WinPE folder is sized; mTotalSize then holds
                // the byte count needed on the drive.
                FileRoutines.Reset();
                FileRoutines.SizeFolder(srcFolderWinePe, MainWindow.mAppLog);
                ulong flashDriveSize = FileRoutines.mTotalSize;

                mMainWin.mDevice = listView1.SelectedItem as Devices;
                if (mMainWin.mDevice == null)
                {
                    MainWindow.mAppLog.LogError("ConfigureFlashDriveForReboot: Selected device=null");
                    return;
                }

                //set the used space to the right amount
                string letter = mMainWin.mDevice.DeviceLetters.Length > 0 ? mMainWin.mDevice.DeviceLetters.ToUpper()[0].ToString() : "";
                if (letter.Length > 0 && (letter[0] >= 'A' && letter[0] <= 'Z'))
                {
                    if (Directory.Exists(letter + @":\"))
                    {
                        DriveInfo d = new DriveInfo(letter + @":");
                        // The stored value is in 512-byte sectors and counts space the user cannot
                        // use, while the label shows total minus all free space in bytes.
                        mMainWin.mDevice.DeviceUsedSpace = Convert.ToUInt64(d.TotalSize - d.AvailableFreeSpace) / 512;
                        lblPage2UsedSpace.Text = ExtensionMethods.ToFileSize(Convert.ToUInt64((ulong)d.TotalSize - (ulong)d.TotalFreeSpace));
                    }
                }

                // Capacity is in sectors, so it is multiplied by 512 before comparing with the
                // folder size in bytes; a drive of exactly that size counts as too small.
                if (mMainWin.mDevice.DeviceCapacity * 512 > flashDriveSize)
                {
                    // Formatting goes ahead only if the user confirms the warning dialog;
                    // cancelling resumes device watching.
                    if (new PopupDialog(SkinSettingsAccess.ProductName, FlashStrings.Page2_msgFlashWarning, true).ShowDialog() == true)
                    {
                        if ((mMainWin.devices != null) && (mMainWin.devices.mTargetDeviceSig != string.Empty))
                            mTargetDevice = mMainWin.devices.mTargetDeviceSig; //flag for Devices.LoadDevices

                        Mouse.OverrideCursor = Cursors.Wait;
                        mMainWin.btnNext.IsEnabled = false;
                        mMainWin.mBootTargetPage.BootTargetCaption.Text = FlashStrings.Page2_tbTitle2FlashInit;
                        mMainWin.mBootTargetPage.BootTargetSubCaption.Text = "";

                        bool isDeviceFound = false;
                        XmlDocument doc = new XmlDocument();

                        doc.Load(Logging.GetDeviceListPath());
                        // Walks the device nodes, setting backup to 1 for the matching signature
                        // and 0 for every other one, so at most the matching entries are marked.
                        for (XmlNode device = doc.DocumentElement["device"]; device != null; device = device.NextSibling)
                        {
                            if (device["signature"].InnerText.Equals(mMainWin.mDevice.DeviceSignature))
                            {
                                device["backup"].InnerText = "1";
                                isDeviceFound = true;
                                MainWindow.mAppLog.LogText("CopyWinPeFiles: Selected flash drive=" + mMainWin.mDevice.DeviceModel);
                            }
                            else
                            {
                                device["backup"].InnerText = "0";
                            }
                        }
                        // The file is saved even when no device matched; in that case the app then
                        // shows an error and closes.
                        doc.Save(Logging.GetDeviceListPath());

                        if (!isDeviceFound)
                        {
                            //Not connected or boot flag didn't get set.
                            new PopupDialog(SkinSettingsAccess.ProductName, FlashStrings.Errors_DeviceGeneric, false).ShowDialog();
                            mMainWin.CloseApp();
                            return;
                        }

                        PipeServer.MessageStruct pipeMessageStruct = new PipeServer.MessageStruct();
                        pipeMessageStruct.id = PipeServer.MessageFlag.MakeFlashDriveActive;
                        // Arguments are the firmware mode then a label. For example, a non-AOS
                        // BIOS run sends "/BIOS /L" plus the product application name.
                        pipeMessageStruct.message = isUefi ? "/UEFI" : "/BIOS";
                        // The fixed label is used only for the AOS skin under an en-US UI culture;
                        // other UEFI runs take their label from the resource map.
                        if (SkinSettingsAccess.IsAosUi && System.Threading.Thread.CurrentThread.CurrentUICulture.Name == "en-US")
                        {
                            pipeMessageStruct.message += " /L " + "Reflection";
                        }
                        else if (isUefi)
                        {
                            pipeMessageStruct.message += " /L " + SkinSettingsAccess.resourceMap["String8Dot3Label"];
                        }
                        else
                        {
                            pipeMessageStruct.message += " /L " + SkinSettingsAccess.ProductAppName;
                        }
                        MainWindow.mServicePipe.SendMessage(pipeMessageStruct);
                        // From here the selection handler and error path keep Next disabled.
                        mFlashFormatHasStarted = true;
                    }
                    else
                    {
                        MainWindow.ResumeDeviceWatching();
                    }
                }
                else
                {
                    // The "#" placeholder is replaced with the WinPE folder size needed on the
                    // drive.
                    string outputMessage = FlashStrings.Errors_FlashDriveTooSmall;
                    outputMessage = outputMessage.Replace("#", ExtensionMethods.ToFileSize(flashDriveSize));
                    new PopupDialog(SkinSettingsAccess.ProductName, outputMessage, false).ShowDialog();
                    MainWindow.mAppLog.LogError("ConfigureFlashDriveForReboot: \n" + outputMessage);
                    MainWindow.ResumeDeviceWatching();
                }
            }
            catch (Exception exError)
            {
                MainWindow.mAppLog.LogError("ConfigureFlashDriveForReboot: Exception error=" + exError.Message);
                Mouse.OverrideCursor = null;
                // Next and device watching are restored only if the format request was not yet
                // sent.
                if (mFlashFormatHasStarted == false)
                {
                    mMainWin.btnNext.IsEnabled = true;
                    MainWindow.ResumeDeviceWatching();
                }
                new PopupDialog(SkinSettingsAccess.ProductName, FlashStrings.Errors_DeviceGeneric, false).ShowDialog();
                return;
            }
        }
    }

    /// <summary>
    /// Marks one device row as selected on the UI thread; it is built before mDeviceSelectorTimer
    /// is assigned, so it reads that timer only when the callback runs.
    /// </summary>
    public class TargetDeviceSelector
    {
        /// <summary>
        /// Field initializers copy the shared statics at construction, so later reassignments are
        /// not seen by this instance.
        /// </summary>
        private MainWindow mMw = CtrlBootTarget.mMainWin;
        private CtrlBootTarget mCt = CtrlBootTarget.mInstance;
        private int mSelectedIndex = -1;

        public TargetDeviceSelector(int selectedIndex)
        {
            mSelectedIndex = selectedIndex;
        }

        public void SelectTarget(object stateInfo)
        {
            mCt.Dispatcher.Invoke(DispatcherPriority.Background,
                new SendOrPostCallback(delegate
                {
                    // With -1 nothing is selected and the timer is left as it is; its single run
                    // means it does not fire again.
                    if (mSelectedIndex != -1)
                    {
                        // The bounds check covers a list that shrank between scheduling and the
                        // 300 ms callback.
                        if (mSelectedIndex < mMw.devices._devices.Count)
                            mMw.devices._devices[mSelectedIndex].IsDeviceSelected = true;
                        mCt.mDeviceSelectorTimer.Dispose();
                    }
                }), null);
        }
    }

    /// <summary>
    /// Refreshes the current device's used space every 5 seconds while the page is active.
    /// </summary>
    class FlashDriveFreeSpaceChecker
    {
        /// <summary>
        /// Captured once at construction from the shared statics.
        /// </summary>
        private MainWindow mMw = CtrlBootTarget.mMainWin;
        private CtrlBootTarget mCt = CtrlBootTarget.mInstance;

        public void UpdateFreeSpace(object stateInfo)
        {
            mMw.Dispatcher.Invoke(DispatcherPriority.Background,
                new SendOrPostCallback(delegate
                {
                    // Nothing is refreshed until a device has been selected.
                    if (mMw.mDevice != null)
                    {
                        try
                        {
                            // An empty DeviceLetters string makes the index throw, which is logged
                            // below.
                            DriveInfo d = new DriveInfo(mMw.mDevice.DeviceLetters[0] + @":");
                            if (d != null)
                            {
                                // A drive that is not ready, such as one that is being formatted,
                                // is skipped until a later tick.
                                if (d.IsReady == true)
                                {
                                    // Sectors are used space available to the user divided by 512,
                                    // as in ConfigureFlashDriveForReboot; the label shows bytes.
                                    mMw.mDevice.DeviceUsedSpace = (Convert.ToUInt64(d.TotalSize) - Convert.ToUInt64(d.AvailableFreeSpace)) / 512;
                                    mCt.lblPage2UsedSpace.Text = ExtensionMethods.ToFileSize(Convert.ToUInt64((ulong)d.TotalSize - (ulong)d.TotalFreeSpace));
                                }
                            }
                        }
                        catch (Exception exError)
                        {
                            // Errors are logged and the tick ends, so the timer keeps running.
                            MainWindow.mAppLog.LogError("UpdateFreeSpace: Exception error=" + exError.Message);
                            return;
                        }
                    }
                }), null);
        }
    }

}
