/*
 * Runs the wizard page where the user picks a source disk, a target disk or a flash drive for a
 * system backup, and then moves the wizard on. ConfigureDeviceScreen loads the device list for the
 * chosen mode and schedules an automatic selection. listView1_SelectionChanged writes the chosen
 * row into the main window's shared device fields (mSourceDevicePtr or mDevice) and fills the
 * property labels. BootTargetNextHandler checks those fields and picks the next page. On the flash
 * path, ConfigureFlashDriveForReboot marks the drive in the device-list XML and asks the service
 * to format it; CopyPeToFlash then copies the recovery files off the UI thread and reports
 * progress. The state these steps share is static fields on MainWindow and FileRoutines.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Collections.Generic;

using BackupSettings.Model;
using BackupSettings.Dialogs;
using BackupSettings.DataAccess;
using BackupSettings.Resources;
using BackupUtilities;
using Shared;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-boottarget.xaml
	/// </summary>
	public partial class CtrlBootTarget : UserControl
	{
		/// <summary>
		/// Static initializers run once, when the type is first used, so mMainWin holds whatever
		/// Application.Current.MainWindow is at that moment. It is null if that window is not a
		/// MainWindow.
		/// </summary>
		private static BackupConfig mBackupConfig = BackupConfig.Instance;
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		/// <summary>
		/// Each constructor call overwrites this, so it points to the most recently created
		/// instance.
		/// </summary>
		public static CtrlBootTarget mInstance = null;
		public static bool mDriverInstalled = false;
		/// <summary>
		/// Holds the target signature saved by ConfigureFlashDriveForReboot before formatting.
		/// CopyWinPeFiles uses it afterwards to mark that device as the backup device again in the
		/// XML list.
		/// </summary>
		public static string mTargetDevice = null;

		// Used to markup the connected device with the Flash Drive icon
		public static readonly DependencyProperty CreateWinPeFlashDriveProperty = DependencyProperty.Register("CreateWinPeFlashDrive", typeof(bool), typeof(CtrlBootTarget), new PropertyMetadata(false));
		/// <summary>
		/// Set to true only by the flash-drive mode of ConfigureDeviceScreen. The selection handler
		/// then treats the chosen row as the target and shows free space instead of used space.
		/// </summary>
		public bool CreateWinPeFlashDrive
		{
			get { return (bool)GetValue(CreateWinPeFlashDriveProperty); }
			set { SetValue(CreateWinPeFlashDriveProperty, value); }
		}

		// Used by system recognition routine
		public static readonly DependencyProperty NoDevicesConnectedProperty = DependencyProperty.Register("NoDevicesConnected", typeof(bool), typeof(CtrlBootTarget), new PropertyMetadata(false));
		public bool NoDevicesConnected
		{
			get { return (bool)GetValue(NoDevicesConnectedProperty); }
			set { SetValue(NoDevicesConnectedProperty, value); }
		}

		/// <summary>
		/// When this is non-null, DriverInstalled removes the main window's adorner and closes this
		/// window.
		/// </summary>
		public MessageWindow mFlashDriverWait;
		/// <summary>
		/// Replaced each time flash mode is configured. CopyWinPeFiles disposes it once the copy is
		/// finished.
		/// </summary>
		public Timer mFlashFreeSpaceTimer;
		/// <summary>
		/// One-shot timer that runs TargetDeviceSelector.SelectTarget once on a thread-pool thread.
		/// </summary>
		public Timer mDeviceSelectorTimer;
		/// <summary>
		/// True in source and flash modes and false in target mode. It decides whether a selection
		/// updates the source or the target, and it sends BootTargetNextHandler down the
		/// formatter/next-page branch.
		/// </summary>
		public bool mIsCurrentDriveSource = false;
		/// <summary>
		/// Guards the flash-mode reload so the list is loaded only on first entry. It also makes
		/// BootTargetNextHandler take the flash-drive branch.
		/// </summary>
		public bool mIsFlashDriveList = false;
		public bool mIsDriverMsSigned = true;
		/// <summary>
		/// While this is true, the selection handler puts the selection back to mPreviousIndex and
		/// ignores the change.
		/// </summary>
		public bool mDriverInstall = false;
		public Timer mPeToFlashTimer = null;
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();
		/// <summary>
		/// Index of the last valid selection, or -1 when nothing is selected.
		/// </summary>
		public int mPreviousIndex = -1;

		// Used to track progress of Flash drive formatter
		private bool mFlashFormatHasStarted = false;

		/// <summary>
		/// CONSTRUCTOR
		/// </summary>
		public CtrlBootTarget()
		{
			InitializeComponent();
			mInstance = this;
			// Setting the control itself as the data context lets XAML bindings reach
			// CreateWinPeFlashDrive and NoDevicesConnected.
			this.DataContext = this;
			// Both images start with no data context, so they show nothing until a selection
			// assigns a device.
			this.imgSource.DataContext = null;
			this.imgTarget.DataContext = null;

			// Format text on control
			mMainWin.FormatText(ref this.BootTargetCaption, MainWindow.UiType.SmallCaption);
			mMainWin.FormatText(ref this.Page2_tbTargetCaption, MainWindow.UiType.Header);
			mMainWin.FormatText(ref this.Page2_tbSourceCaption, MainWindow.UiType.Header);
			// In the CBS UI the caption is bound to the flashing caption object. That is why
			// ConfigureDeviceScreen sets both FlashingText and Text.
			if (mBackupConfig.IsCbsUi)
				this.BootTargetCaption.DataContext = mFlashingTextBinding;
		}

		/// <summary>
		/// Default handler to display an error dialog
		/// </summary>
		public void DisplayErrorMsg()
		{
			// Display fault to user
			PopupDialog dlg2 = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Errors_Generic, false);
			// Modal, so the caller continues only after the user closes the dialog.
			dlg2.ShowDialog();
		}

		/// <summary>
		/// Next-button handler. It validates the device fields, sets the current job's
		/// system-backup flags, then either starts flash-drive preparation or records source and
		/// target signatures. Any exception is logged, and the page routing at the end still runs.
		/// </summary>
		public void BootTargetNextHandler()
		{
			try
			{
				// During a restore, the target signature is written with an empty source
				// signature.
				if (MainWindow.ArgsIsRestoreProcess)
				{
					MainWindow.mJobs.mCurrentJob.UpdateTargeteSignature("", mMainWin.mDevice.DeviceSignature);
					MainWindow.mAppLog.LogText("BootTargetNextHandler: Update target signatures for restore process=" + mMainWin.mDevice.DeviceSignature);
				}

				// Sanity check
				if (mMainWin.mDevice == null || MainWindow.mJobs.mCurrentJob == null || mMainWin.devices.mSourceDevicePtr == null)
				{
					DisplayErrorMsg();
					mMainWin.mSkipClosingPrompt = true;
					mMainWin.CloseApp();
				}

				// Config screen changed - Refresh startup configuration
				if (mMainWin.mDevice != null && mMainWin.devices.mSourceDevicePtr != null)
				{
					// If either chosen device differs from the devices recorded earlier, the
					// maintenance-partition exclusion and mReduceTrnsActive are reset.
					// CopyWinPeFiles clears both recorded values, which forces this reset on the
					// next pass.
					if (mMainWin.mCurrentDevice != mMainWin.mDevice.DeviceSignature || mMainWin.mCurrentSourceDevice != mMainWin.devices.mSourceDevicePtr.DeviceSignature)
					{
						MainWindow.mBackupConfig.ConfigExcludeMaintParts = false;
						MainWindow.mReduceTrnsActive = false;
					}
				}

				// Set system backup flags
				MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup = false;
				// Every path past this point is a non-VHD system backup with the system job name.
				MainWindow.mJobs.mCurrentJob.IsSystemBackup = true;
				MainWindow.mJobs.mCurrentJob.JobName = AppStrings.JobName_System; // Set the boot job name

				// Flash drive selected
				if (mIsFlashDriveList)
				{
					// IsChecked is bool?, so a null (indeterminate) state counts as unchecked.
					var isUefi = chkUefi.IsChecked == true;
					// The return skips the routing at the end of the method. On this path the
					// wizard stays on the page while formatting is requested.
					ConfigureFlashDriveForReboot(isUefi);
					return;
				}
				else
				{
					// Dynamic disks - No online synthetic disks
					if ((mMainWin.devices.mSourceDevicePtr != null && mMainWin.devices.mSourceDevicePtr.IsDynamicDevice) ||
                        (mMainWin.mDevice != null && mMainWin.mDevice.IsDynamicDevice))
					{
						// Warn user
						PopupDialog dlg2 = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Page2_msgDynamicDrv, false);
						// Dynamic disks on either side stop the handler here; the user must pick
						// again.
						dlg2.ShowDialog();
						return;
					}

                    // Check for BitLocker Feature with Auto-unlock Feature Off before creating full system backup
                    if (mBackupConfig.BitLockerEnabled && !mBackupConfig.BitLockerAutoUnlock && MainWindow.ArgsIsRestoreProcess &&
                            mMainWin.devices.mSourceDevicePtr.DeviceLetters.Substring(1).Trim().Length > 1)
                    {
                        // Warn user
                        PopupDialog dlg2 = new PopupDialog(SkinSettingsAccess.ProductName, "If you have data drives that are currently locked with\r\nBitLocker, please unlock them now before continuing.\r\n", false);
                        // This is only a warning, and processing continues after it is dismissed.
                        // It appears when, after dropping the first character of the source
                        // letters and trimming, more than one character remains; for example " C
                        // D" leaves "C D", which has length 3.
                        dlg2.ShowDialog();
                    }

                    // Continue with process
                    MainWindow.mVhdActive = false;
					// The VHD mode flags are cleared so the following steps treat this as a
					// physical-disk backup.
					MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup = false;

					// Winpe formatter
					if (mBackupConfig.ConfigWinPE && mMainWin.mDevice == null)
					{
                        // A WinPE configuration with no target chosen goes straight to the
                        // formatter screen.
                        mMainWin.LaunchFormatterScreen();
                        return;
                    }

					// We should never get this
					if (mMainWin.mDevice == null)
					{
						// For an automatic backup where there are no local connected drives
						if (MainWindow.ArgsIsScheduledBackup && MainWindow.ArgsIsFullSysBackup)
						{
							// A scheduled full-system backup cannot prompt anyone, so it writes an
							// error report for the missing device and closes.
							BackupUtil.CreateErrorReport(ErrorCodes.ERROR_DEV_NOT_EXIST, MainWindow.mJobs.mCurrentJob.JobId, false, true, MainWindow.mAppLog);
							mMainWin.CloseApp();
						}
						else
							MainWindow.mAppLog.LogText("BootTargetNextHandler: No Target Device!");

						// Without a target, no signatures are written and the routing below is
						// skipped.
						return;
					}

                    // Flush out the current device selection list
					mMainWin.devices.FlushSelectionDevice(string.Empty, mMainWin.mDevice.DeviceSignature, null, true);

					// Set the system job target info
					MainWindow.mJobs.mCurrentJob.UpdateTargeteSignature(mMainWin.devices.mSourceDevicePtr.DeviceSignature, mMainWin.mDevice.DeviceSignature);
				}
			}
			catch (Exception ex)
			{
				// After logging, control falls through to the routing below.
				MainWindow.mAppLog.LogError("BootTargetNextHandler: Exception error=" + ex.Message);
			}

			// Go to what's next
			if (mBackupConfig.ConfigCloningSoftware || mIsCurrentDriveSource || MainWindow.ArgsIsRestoreProcess ||
                ((MainWindow.ArgsIsScheduledBackup) && (MainWindow.ArgsIsFullSysBackup)))
			{
				// Routing example: with the cloning configuration and no restore, the executive
				// configuration goes to SysDataBackupPage and anything else to the formatter. If
				// none of the outer conditions hold, the next page is LaunchOptionsPage.
				if (mBackupConfig.ConfigExecutiveSoftware && !MainWindow.ArgsIsRestoreProcess)
					mMainWin.DisplayUiPage(UiPage.SysDataBackupPage);
				else
					mMainWin.LaunchFormatterScreen();
			}
			else
				mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);
		}


		/// <summary>
		/// May be called from a non-UI thread. Invoke runs the UI work synchronously on the
		/// dispatcher, so the caller waits until the page change is done.
		/// </summary>
		public void DriverInstalled()
		{
			mDriverInstalled = true;

			//Proceed to next page if driver installion is done
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate()
			{
				// Not MS signed drivers
				if (mIsDriverMsSigned == false)
					mMainWin.WindowState = WindowState.Normal;

                // Close driver popup
				CloseAutoPlay.StartClosePopupThread(5000);

                // Refresh device list - sometimes window pops up without disks appearing
                mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, true, false);

				// Device driver popup - Driver install override
				if (mMainWin.mBootTargetPage.mFlashDriverWait != null)
				{
					// Removes the wait overlay and the wait window, then clears the busy cursor
					// that was set while the driver installed.
					AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);
					mMainWin.mBootTargetPage.mFlashDriverWait.Close();
                    Mouse.OverrideCursor = null;
                }

                // After a driver install the wizard always moves to LaunchOptionsPage, whatever
                // mode the page was in.
                mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);
			});
		}

		/// <summary>
		/// The cast of null to SelectionChangedEventArgs makes the compiler pick the public
		/// overload, so this does not call itself. That overload ignores both arguments and reads
		/// listView1 directly.
		/// </summary>
		private void listView1_SelectionChanged(object sender, RoutedEventArgs e)
		{
			listView1_SelectionChanged(null, (SelectionChangedEventArgs)null);
		}

		/// <summary>
		/// Writes the current target into the selection list and the current job, as the end of
		/// BootTargetNextHandler does, and also sets TargetSignature directly. Both mDevice and
		/// mSourceDevicePtr must be non-null, or the exception is only logged.
		/// </summary>
		public void ChangeBackupTarget()
		{
			try
			{
				// Save the selected destination device to the backup location
				mMainWin.devices.FlushSelectionDevice(string.Empty, mMainWin.mDevice.DeviceSignature, null, true);

				// Save the backup info in the system job
				MainWindow.mJobs.mCurrentJob.UpdateTargeteSignature(mMainWin.devices.mSourceDevicePtr.DeviceSignature, mMainWin.mDevice.DeviceSignature);

                // Set job target signature
                MainWindow.mJobs.mCurrentJob.TargetSignature = mMainWin.mDevice.DeviceSignature;
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("ChangeBackupTarget: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// Reconfigures the page for source, target or flash mode. It sets captions and labels,
		/// reloads the device list when needed, and schedules an automatic selection.
		/// </summary>
		public void ConfigureDeviceScreen(DeviceListDisplay mode)
		{
			// Kill any existing flash disk formatter
			mFlashFormatHasStarted = false;

            // Restore the previous selection on mode change (can result in negative value)
            int index = listView1.SelectedIndex;
            // The index is read before any reload so the same row can be selected again
            // afterwards. It is -1 when nothing is selected.
            if (listView1.SelectedItem == null)
                mMainWin.btnNext.IsEnabled = false;

            // Set the device list object used
            if (mode == DeviceListDisplay.ShowSourceDevice || mode == DeviceListDisplay.ShowTargetDevice)
			{
				Page2_tbTargetCaption.Text = AppStrings.Page2_tbTargetCaption;
				CreateWinPeFlashDrive = false;
				listView1.DataContext = null;
				mMainWin.devices._devices.Clear();

				// The third argument is true only in source mode. Flash mode reloads with the
				// first argument true instead.
				mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, false, mode == DeviceListDisplay.ShowSourceDevice);
				listView1.DataContext = mMainWin.devices._devices;
				mIsFlashDriveList = false;

				// The source image is filled only when it has no data context yet, so an existing
				// source display is kept.
				if (imgSource.DataContext == null && mMainWin.devices != null && mMainWin.devices.mSourceDevicePtr != null)
					imgSource.DataContext = mMainWin.devices.mSourceDevicePtr;
			}

			// Destination Drive
			//======================
			if (mode == DeviceListDisplay.ShowTargetDevice)
			{
				// Target mode shows the target panel with "no device selected" until a row is
				// chosen.
				gridTargetDevices.Visibility = Visibility.Visible;
				lblPage2Model.Text = AppStrings.Page2_tbNoDevSel;
				lblPage2TargetInterface.Text = "";
				lblPage2Capacity.Text = "";
				lblPage2UsedSpace.Text = "";
				lblPage2Letters.Text = "";
			}

			// Source Drive is current
            //=======================
			switch (mode)
			{
				case DeviceListDisplay.ShowSourceDevice:
					// In the WinPE configuration the user cannot go back from source selection.
					if (mBackupConfig.ConfigWinPE)
						mMainWin.btnBack.IsEnabled = false;
					mIsCurrentDriveSource = true;
					mFlashingTextBinding.FlashingText = AppStrings.Page2_tbTitle3;
					BootTargetCaption.Text = AppStrings.Page2_tbTitle3;
					lblPage2DeviceList.Text = AppStrings.Page2_tbTitle4;

					gridTargetDevices.Visibility = Visibility.Collapsed;
					lblPage2SourceInterface.Text = "";
					lblPage2SourceModel.Text = AppStrings.Page2_tbNoDevSel;
					lblPage2SourceCapacity.Text = "";
					lblPage2SourceUsed.Text = "";
					lblPage2SourceLetters.Text = "";
					break;

				// Target Drive
				case DeviceListDisplay.ShowTargetDevice:
					mMainWin.ChangeAOSTabConfiguration(1, 2, false);

                    if (!MainWindow.ArgsIsRestoreProcess && !mBackupConfig.ConfigSurvivalSoftware)
						mMainWin.btnBack.IsEnabled = true;

					mIsCurrentDriveSource = false;
					mFlashingTextBinding.FlashingText = AppStrings.Page2_tbTitle;
					BootTargetCaption.Text = AppStrings.Page2_tbTitle;
					lblPage2DeviceList.Text = AppStrings.Page2_tbTitle2;

					if (!mBackupConfig.ConfigWinPE)
                        mMainWin.ChangeAOSTabConfiguration(1, 2, false);
					break;

				// Flash Drive
				case DeviceListDisplay.ShowFlashDevice:
					Page2_tbTargetCaption.Text = AppStrings.Page2_tbTargetFlash;
					CreateWinPeFlashDrive = true;
					mIsCurrentDriveSource = true;
					mFlashingTextBinding.FlashingText = AppStrings.Page2_tbTitleFlash;
					BootTargetCaption.Text = AppStrings.Page2_tbTitleFlash;
					lblPage2DeviceList.Text = AppStrings.Page2_tbTitle2Flash;

					// Only the first entry into flash mode reloads the list; later calls keep the
					// loaded flash list.
					if (mIsFlashDriveList == false)
					{
						listView1.DataContext = null;
						mMainWin.devices._devices.Clear();
						mMainWin.devices._devices = mMainWin.devices.LoadDevices(true, false, false);
						listView1.DataContext = mMainWin.devices._devices;
						mIsFlashDriveList = true;
					}

					// Configure UEFI mode
					uint systemType = NativeMethods.GET_SYSTEM_TYPE();
					// The UEFI box is checked only when the native call returns 1.
					chkUefi.IsChecked = (systemType == 1);

					// Determine which flash drives have available space to launch the process
					FlashDriveFreeSpaceChecker chkFreSpace = new FlashDriveFreeSpaceChecker();
					// Due time 0 and period 5000 mean the free-space check runs at once and then
					// every 5 seconds until CopyWinPeFiles disposes the timer.
					mFlashFreeSpaceTimer = new Timer(chkFreSpace.UpdateFreeSpace, null, 0, 5000);
					break;
			}

			// Perhpaps a device was removed
			if (mMainWin.devices.mConnectedCount > 0)
			{
				// Example: if row 2 was selected before the reload, row 2 is passed on. If nothing
				// was selected (-1), GetSelectedDeviceIndex searches, keeping the source signature
				// only in source mode.
				TargetDeviceSelector dl = new TargetDeviceSelector(index != -1 ? index : GetSelectedDeviceIndex(mode == DeviceListDisplay.ShowSourceDevice));
				// Period Timeout.Infinite makes this a single run at once on a thread-pool thread.
				mDeviceSelectorTimer = new Timer(dl.SelectTarget, null, 0, Timeout.Infinite);
			}
		}

		/// <summary>
		/// In source mode (not flash) it updates mSourceDevicePtr; otherwise it updates
		/// mMainWin.mDevice. It then fills that side's labels and enables Next, or clears the
		/// labels and disables Next when nothing is selected.
		/// </summary>
		public void listView1_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				// An empty selection in source mode leaves the previous source pointer unchanged.
				if (mIsCurrentDriveSource && !CreateWinPeFlashDrive)
				{
					if (listView1.SelectedItem == null)
						return;
					mMainWin.devices.mSourceDevicePtr = listView1.SelectedItem as Devices;
				}
				else
				{
					// Ignore events in which driver is installing and causign a selection event
					if (mDriverInstall)
					{
						// Setting the index back raises this event again; that second call returns
						// here too while the install flag is set.
						listView1.SelectedIndex = mPreviousIndex;
						return;
					}

					mMainWin.mDevice = listView1.SelectedItem as Devices;
					if (mMainWin.mDevice == null)
					{
						mMainWin.btnNext.IsEnabled = false;
						return;
					}
				}

				// Set the source image on left hand side of device properties
				imgSource.DataContext = mMainWin.devices.mSourceDevicePtr;

				// Set the target image on left hand side of device properties
				imgTarget.DataContext = (listView1.SelectedItem as Devices);

				// Show device properties
				if (listView1.SelectedIndex != -1)
				{
					if (mIsCurrentDriveSource && !CreateWinPeFlashDrive)
					{
						lblPage2SourceInterface.Text = mMainWin.devices.mSourceDevicePtr.DeviceInterface;
						lblPage2SourceModel.Text = mMainWin.devices.mSourceDevicePtr.DeviceModel;
						lblPage2SourceCapacity.Text = mMainWin.devices.mSourceDevicePtr.DeviceCapacityStr;
						// Used space is multiplied by 512 before formatting, so 2,000,000 becomes
						// 1,024,000,000 bytes.
						lblPage2SourceUsed.Text = (mMainWin.devices.mSourceDevicePtr.DeviceUsedSpace * 512).ToFileSize();
						lblPage2SourceLetters.Text = mMainWin.devices.mSourceDevicePtr.DriveLetterDisplay;
					}
					else
					{
						lblPage2Model.Text = mMainWin.mDevice.DeviceModel;
						lblPage2TargetInterface.Text = mMainWin.mDevice.DeviceInterface;
						lblPage2Capacity.Text = mMainWin.mDevice.DeviceCapacityStr;

						if (CreateWinPeFlashDrive)
							lblPage2UsedSpace.Text = ((mMainWin.mDevice.DeviceCapacity - mMainWin.mDevice.DeviceUsedSpace) * 512).ToFileSize();
						else
							lblPage2UsedSpace.Text = (mMainWin.mDevice.DeviceUsedSpace * 512).ToFileSize();

						lblPage2Letters.Text = mMainWin.mDevice.DriveLetterDisplay;
					}

					mPreviousIndex = listView1.SelectedIndex;
					// Once flash formatting has started, a new selection does not enable Next
					// again.
					if (!CreateWinPeFlashDrive || !mFlashFormatHasStarted)
						mMainWin.btnNext.IsEnabled = true;
				}
				else
				{
					if (mIsCurrentDriveSource)
					{
						lblPage2SourceInterface.Text = "";
						lblPage2SourceModel.Text = AppStrings.Page2_tbNoDevSel;
						lblPage2SourceCapacity.Text = "";
						lblPage2SourceUsed.Text = "";
						lblPage2SourceLetters.Text = "";
					}
					else
					{
						lblPage2TargetInterface.Text = "";
						lblPage2Model.Text = AppStrings.Page2_tbNoDevSel;
						lblPage2UsedSpace.Text = "";
						lblPage2Capacity.Text = "";
						lblPage2Letters.Text = "";
					}

					mMainWin.btnNext.IsEnabled = false;
					// Resetting to -1 marks that there is no valid row to return to during a
					// driver install.
					mPreviousIndex = -1;
				}
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("listView1_SelectionChanged: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// Searches in priority order, and the first match wins: the source by signature, then a
		/// SATA source, then the known target, then a connected USB full-system device, then a
		/// connected SATA full-system device, then removable media in flash mode. Returns -1 when
		/// nothing matches or on an exception.
		/// </summary>
		public int GetSelectedDeviceIndex(bool preserveSource)
		{
			try
			{
				if (preserveSource)
				{
					// Only in the preserve-source case is a device matched by mSourceDeviceSig.
					for (int i = 0; i < mMainWin.devices._devices.Count(); i++)
					{
						if (mMainWin.devices._devices[i].DeviceSignature == mMainWin.devices.mSourceDeviceSig)
							return i;
					}
				}

				// Dynamic Platform - Select detected source device
				for (int i = 0; i < mMainWin.devices._devices.Count(); i++)
				{
					// In source mode the first SATA device is chosen, whether or not it is
					// connected.
					if (mIsCurrentDriveSource && mMainWin.devices._devices[i].IsSataDevice)
						return i;
				}

				// VHD - Select source device on list
				for (int i = 0; i < mMainWin.devices._devices.Count(); i++)
				{
					// Single device
					if (!mIsCurrentDriveSource && mMainWin.devices._devices[i].IsDeviceConnected &&
						mMainWin.devices.mTargetDevicePtr != null && mMainWin.devices.mTargetDeviceSig == mMainWin.devices._devices[i].DeviceSignature &&
						mMainWin.devices._devices[i].DeviceInterface != "VHD")
					{
						// Target mode matches the stored target signature on a connected device
						// whose interface is not "VHD".
						return i;
					}
				}

				// External USB Full System Format
				for (var i = 0; i < mMainWin.devices._devices.Count; i++)
				{
					if (!mIsCurrentDriveSource && mMainWin.devices._devices[i].IsUsbDevice && mMainWin.devices._devices[i].IsDeviceConnected &&
						mMainWin.devices._devices[i].IsFullSystemDevice)
					{
						// Full-system USB devices take precedence over the SATA ones checked next.
						return i;
					}
				}

				// Other Full System Formats
				for (int i = 0; i < mMainWin.devices._devices.Count(); i++)
				{
					if (mMainWin.devices._devices[i].IsSataDevice && mMainWin.devices._devices[i].IsDeviceConnected &&
						mMainWin.devices._devices[i].IsFullSystemDevice)
					{
						// This test ignores the mode, so it can match in source or target mode.
						return i;
					}
				}

				// Maintenance/MIMT
				if (CreateWinPeFlashDrive)
				{
					for (int i = 0; i < mMainWin.devices._devices.Count(); i++)
					{
						// In flash mode the first connected removable device is selected.
						if (mMainWin.devices._devices[i].IsRemovableMedia && mMainWin.devices._devices[i].IsDeviceConnected)
							return i;
					}
				}

				// Other supported recovery drives
				if (CreateWinPeFlashDrive)
				{
					for (int i = 0; i < mMainWin.devices._devices.Count(); i++)
					{
						if (mMainWin.devices._devices[i].IsRemovableMedia && mMainWin.devices._devices[i].IsDeviceConnected)
							return i;
					}
				}
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("GetSelectedDeviceIndex: Exception error=" + ex.Message);
			}

			return -1;
		}




		/// <summary>
		/// Lists every non-system job that has an item whose target signature equals the selected
		/// device. If the user answers Yes, those jobs are removed; if No, the job list page opens
		/// and false is returned. It returns true when nothing is found, after removal, and after a
		/// logged exception.
		/// </summary>
		private bool CheckForInvalidDataJobs()
		{
			try
			{
				bool found = false;
				string msgText = AppStrings.Page2_msgInvalidateJob + "\r\n\r\n";
				List<BackupJobs> vdelJobList = new List<BackupJobs>();

				// Check for target device invalidating any possible backup jobs
				foreach (BackupJobs job in MainWindow.mJobs)
				{
					try
					{
						// Get first item slot in job to ascertain the target signature for this job
						foreach (BackupJobItem item in job)
						{
							// The break stops at the first matching item, so each job is added and
							// named only once.
							if (!job.IsSystemBackup && item.GetTargetPathSignature == mMainWin.mDevice.DeviceSignature)
							{
								vdelJobList.Add(job);
								msgText += job.JobName + "\r\n";
								found = true;
								break;
							}
						}
					}
					catch (Exception)
					{
						// A failure in one job is logged and the scan moves on to the next job.
						MainWindow.mAppLog.LogError("CheckForInvalidDataJobs: Error encountered on job");
					}
				}

				if (found)
				{
					msgText += "\r\n" + AppStrings.Page2_msgInvalidateJob2;

					// Invalidate any jobs based on the target device selected. Will corrupt backups
					if (MessageBox.Show(msgText, SkinSettingsAccess.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
					{
						foreach (BackupJobs job in vdelJobList)
						{
							job.RemoveJob();
							MainWindow.mJobs.mJobs.Remove(job);
							// The visible count goes down by one for each job removed.
							MainWindow.mJobs.mVisibleJobCount--;
						}
					}
					else
					{
						mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
						return false;
					}
				}
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("CheckForInvalidDataJobs: Exception error=" + e.Message);
			}

			return true;
		}

		/// <summary>
		/// Prepares the selected flash drive as a bootable recovery drive
		/// </summary>
		public void ConfigureFlashDriveForReboot(bool isUefi)
		{
			// Runs on the UI thread, so the media wait and the XML work block the interface.
			try
			{
				// Wait for the recovery media to become available
				string isoFolder = Logging.GetWinPeIsoPath();
				// Keeps asking until the recovery-media path is found, sleeping 7 seconds between
				// checks. Cancel leaves the method.
				while (isoFolder == string.Empty)
				{
					Mouse.OverrideCursor = null;
					if (MessageBox.Show(Application.Current.MainWindow, AppStrings.Page1_msgCdRequired, SkinSettingsAccess.ProductName, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
					{
						if (mBackupConfig.ConfigCloningSoftware)
							mMainWin.DisplayUiPage(UiPage.InstallPage);
						else
							mMainWin.CloseApp();
						return;
					}

					Mouse.OverrideCursor = Cursors.Wait;
					Thread.Sleep(7000);
					isoFolder = Logging.GetWinPeIsoPath();
				}

				Mouse.OverrideCursor = null;

				// Size of the files to be placed on the flash drive
				FileRoutines.Reset();
				// Reset comes first so mTotalSize holds only the size of this folder.
				FileRoutines.SizeFolder(isoFolder, MainWindow.mAppLog);
				ulong isoSize = FileRoutines.mTotalSize;

				mMainWin.mDevice = listView1.SelectedItem as Devices;
				if (mMainWin.mDevice == null)
				{
					MainWindow.mAppLog.LogError("ConfigureFlashDriveForReboot: Selected device=null");
					return;
				}

				// Capacity counts 512-byte units and must be strictly larger than the files:
				// 15,000,000 × 512 = 7,680,000,000 bytes passes when the files total 600,000,000
				// bytes.
				if (mMainWin.mDevice.DeviceCapacity * 512 > isoSize)
				{
					if (MessageBox.Show(Application.Current.MainWindow, AppStrings.Page2_msgFlashWarning, SkinSettingsAccess.ProductName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					{
						// Remember the target device so it can be restored afterwards
						if (mMainWin.devices != null && mMainWin.devices.mTargetDeviceSig != string.Empty)
							mTargetDevice = mMainWin.devices.mTargetDeviceSig;

						Mouse.OverrideCursor = Cursors.Wait;
						mMainWin.btnBack.IsEnabled = false;
						mMainWin.btnNext.IsEnabled = false;

						if (mBackupConfig.IsCbsUi)
						{
							mMainWin.mBootTargetPage.BootTargetCaption.Text = AppStrings.Page2_tbTitle2FlashInit;
							mMainWin.mBootTargetPage.BootTargetSubCaption.Text = "";
						}
						else
							mMainWin.mBootTargetPage.BootTargetSubCaption.Text = AppStrings.Page2_tbTitle2FlashInit;

						// Mark the selected flash drive in the xml device list
						bool found = false;
						var dlist = new System.Xml.XmlDocument();
						dlist.Load(Logging.GetDeviceListPath());

						// Walks the "device" siblings, marking only the matching signature with
						// backup "1" and all others with "0". The result is written back to the
						// same file.
						for (System.Xml.XmlNode dev = dlist.DocumentElement["device"]; dev != null; dev = dev.NextSibling)
						{
							if (dev["signature"].InnerText.Equals(mMainWin.mDevice.DeviceSignature))
							{
								dev["backup"].InnerText = "1";
								found = true;
								MainWindow.mAppLog.LogText("CopyWinPeFiles: Selected flash drive=" + mMainWin.mDevice.DeviceModel);
							}
							else
								dev["backup"].InnerText = "0";
						}

						dlist.Save(Logging.GetDeviceListPath());
						// Records which device is being formatted. CopyWinPeFiles clears it in its
						// finally block.
						mMainWin.devices.mFlashDeviceId = mMainWin.mDevice.DeviceId;

						// If the signature is missing from the XML the app cannot go on and
						// closes. The file has already been saved with every device marked "0".
						if (!found)
						{
							MessageBox.Show(Application.Current.MainWindow, AppStrings.Errors_DeviceGeneric, SkinSettingsAccess.ProductName, MessageBoxButton.OK);
							mMainWin.CloseApp();
							return;
						}

						// Ask the service to format the flash drive
						PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
						// The message starts with "/UEFI" or "/BIOS", then " /L " and a label. For
						// example, a UEFI run outside the AOS English case gives "/UEFI /L "
						// followed by the resource-map label.
						msg.id = PipeServer.MessageFlag.MakeFlashDriveActive;
						msg.message = isUefi ? "/UEFI" : "/BIOS";
						if (SkinSettingsAccess.IsAosUi && Thread.CurrentThread.CurrentUICulture.Name == "en-US")
							msg.message += " /L Reflection";
						else if (isUefi)
							msg.message += " /L " + SkinSettingsAccess.resourceMap["String8Dot3Label"];
						else
							msg.message += " /L " + SkinSettingsAccess.ProductName;

						// Only the format request is sent here. The started flag keeps Next
						// disabled in the selection handler from now on.
						MainWindow.mServicePipe.SendMessage(msg);
						mFlashFormatHasStarted = true;
					}
				}
				else
				{
					// The "#" in the resource string is replaced by the required size, formatted
					// as a file size.
					string msgText = AppStrings.Errors_FlashDriveTooSmall;
					msgText = msgText.Replace("#", isoSize.ToFileSize());
					MessageBox.Show(Application.Current.MainWindow, msgText, SkinSettingsAccess.ProductName);
					MainWindow.mAppLog.LogError("ConfigureFlashDriveForReboot: \n" + msgText);
				}
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("ConfigureFlashDriveForReboot: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// Copies the recovery files to the flash drive on a worker thread. Each UI step is
		/// marshalled through the control's dispatcher; the outer control's static fields are
		/// reached directly.
		/// </summary>
		public class CopyPeToFlash
		{
			MainWindow mMw;
			CtrlBootTarget mBt;
			public CopyPeToFlash(MainWindow mw, CtrlBootTarget cb) { mMw = mw; mBt = cb; }

			/// <summary>
			/// The signature fits a timer or thread-pool callback, and stateInfo is not used. It
			/// runs four phases in order: prepare the UI, copy the files, reset the XML, then
			/// finish. Each phase has its own catch so one failure does not skip the later phases.
			/// </summary>
			public void CopyWinPeFiles(object stateInfo)
			{
				Devices item = null;

				try
				{
                    // Invoke is synchronous, so the progress view is shown and the device list
                    // reloaded before the copy starts.
                    mBt.Dispatcher.Invoke(DispatcherPriority.Background, (SendOrPostCallback)delegate (object arg)
                    {
					    try
					    {
						    MainWindow.mAppLog.LogText("CopyWinPeFiles: Entry");
						    mBt.Page2_pbFlash.Value = 0;
						    mBt.Page2_tbFlashPercent.Text = "0%";
						    mBt.listView1.Visibility = Visibility.Collapsed;
						    mBt.lblPage2DeviceList.Visibility = Visibility.Collapsed;
						    mBt.gridFlashProgress.Visibility = Visibility.Visible;
						    MainWindow.mAppLog.LogText("CopyWinPeFiles: Visibilities set");

						    // Change blue progress bar to amber during flash drive preperation
						    mBt.Page2_pbFlash.Foreground = (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFlashDriveProgress"]);

						    // Save a pointer for later use
						    item = mBt.listView1.SelectedItem as Devices;

						    // Rebuild path ids in event of partitions being deleted
						    MainWindow.mAppLog.LogText("CopyWinPeFiles: Before LoadDevices");
						    // Reloading after formatting gets current device paths, since
						    // partitions may have been deleted.
						    mMainWin.devices._devices = mMainWin.devices.LoadDevices(true, false, true);
						    MainWindow.mAppLog.LogText("CopyWinPeFiles: After LoadDevices");
					    }
					    catch (Exception ex)
					    {
						    MainWindow.mAppLog.LogError("CopyWinPeFiles: Prepare UI section exception error=" + ex.Message);
					    }
                    }, null);

					try
					{
						// Copy winpe files to selected flash drive
						string sourceFolder = Logging.GetWinPeIsoPath();
						MainWindow.mAppLog.LogText("CopyWinPeFiles: ISO folder=" + sourceFolder);
						// mTotalSize becomes the denominator that CopyCallback uses for the
						// percentage.
						FileRoutines.mTotalSize = 0;
						FileRoutines.SizeFolder(sourceFolder, MainWindow.mAppLog);

						// Find the first drive letter specified
						int ndx = 0;
						// Skips leading spaces to find the first letter. For example "  E F" gives
						// index 2 and the target "E:\". The read throws if the string has no
						// letter.
						while (mMainWin.devices.mTargetDevicePtr.DeviceLetters[ndx] == ' ')
							ndx++;

						// Make copy to target device
						string targetFolder = mMainWin.devices.mTargetDevicePtr.DeviceLetters[ndx] + @":\";
						MainWindow.mAppLog.LogText("CopyWinPeFiles: ISO folder=" + sourceFolder);
						MainWindow.mAppLog.LogText("CopyWinPeFiles: target folder=" + targetFolder);
						// The "\*.*" pattern copies the folder contents, and CopyCallback is
						// called as bytes are transferred.
						FileRoutines.CopyFolder(sourceFolder + @"\*.*", targetFolder, CopyCallback, MainWindow.mAppLog);
					}
					catch (Exception ex)
					{
						MainWindow.mAppLog.LogError("CopyWinPeFiles: Copy ISO folder section exception error=" + ex.Message);
					}

                    // We are done
                    mBt.Dispatcher.Invoke(DispatcherPriority.Background, (SendOrPostCallback)delegate (object arg)
                    {
					    try
					    {
						    // Clearing these makes the next BootTargetNextHandler see changed
						    // devices and reset the exclusion flags.
						    mMw.mCurrentDevice = string.Empty;
						    mMw.mCurrentSourceDevice = string.Empty;

						    // Change color of progress bar
						    mBt.Page2_pbFlash.Foreground = (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorPartitionProgressWin8"]);
						    if (mBackupConfig.IsCbsUi)
							    mMw.mBootTargetPage.BootTargetCaption.Text = AppStrings.Page2_tbTitle2FlashComplete;
						    else
						    {
							    mMw.mBootTargetPage.BootTargetCaption.Text = AppStrings.Page2_tbTitle2FlashComplete;
							    mMw.mBootTargetPage.BootTargetSubCaption.Text = "";
						    }
					    }
					    catch (Exception ex)
					    {
						    MainWindow.mAppLog.LogError("CopyWinPeFiles: Progress done section exception error=" + ex.Message);
					    }
                    }, null);

                    // Allow extra time to free up file handles before continuing
                    System.Threading.Thread.Sleep(4000);

                    // Clean up device list in event of MIMT copy and restore/clone
                    try
                    {
						// Save configuration to xml device list
						var dlist = new System.Xml.XmlDocument();
						// Runs after a 4-second pause so file handles on the drive are released
						// first.
						dlist.Load(Logging.GetDeviceListPath());

						// Loop through devices
						for (System.Xml.XmlNode dev = dlist.DocumentElement["device"]; dev != null; dev = dev.NextSibling)
						{
							// The device saved in mTargetDevice is marked as the backup device
							// again, and all others are marked "0". When mTargetDevice is null,
							// every device ends up "0".
							if (mTargetDevice != null && dev["signature"].InnerText.Equals(mTargetDevice))
							{
								// Reselect this item as flash drive device
								dev["backup"].InnerText = "1";
								MainWindow.mAppLog.LogText("CopyWinPeFiles: Restting Selected target drive=" + mMainWin.mDevice.DeviceModel);
							}
							else
								dev["backup"].InnerText = "0";
						}

						// Save the new xml file
						dlist.Save(Logging.GetDeviceListPath());
					}
					catch (Exception ex)
					{
						MainWindow.mAppLog.LogError("CopyWinPeFiles: Reset target device section exception error=" + ex.Message);
					}

                    // Done
                    mBt.Dispatcher.Invoke(DispatcherPriority.Background, (SendOrPostCallback)delegate (object arg)
                    {
					    try
					    {
						    Mouse.OverrideCursor = null;
						    // Stops the 5-second free-space polling that started in flash mode.
						    mBt.mFlashFreeSpaceTimer.Dispose();
						    // The cloning configuration goes back to the first tab; otherwise the
						    // user is told the drive is ready and the app closes.
						    if (mBackupConfig.ConfigCloningSoftware)
							    mMainWin.btnTabItem1CD_Click(null, null);
						    else
						    {
							    MessageBox.Show(Application.Current.MainWindow, AppStrings.Page1_msgFlashOK, SkinSettingsAccess.ProductName);
							    mMainWin.CloseApp();
						    }
					    }
					    catch (Exception ex)
					    {
						    MainWindow.mAppLog.LogError("CopyWinPeFiles: Flash drive ready section exception error=" + ex.Message);
					    }
                    }, null);
                }
                catch (Exception ex)
				{
					// After this, the finally block clears mFlashDeviceId whether the copy worked
					// or not.
					MainWindow.mAppLog.LogError("CopyWinPeFiles: Exception error=" + ex.Message);
				}
				finally
				{
					// Flush the device
					mMainWin.devices.mFlashDeviceId = string.Empty;
				}
			}

			/// <summary>
			/// Turns the per-file byte counts into a running overall percentage. It relies on
			/// FileRoutines statics: mCurrentFileAmount for the current file, mInProgressSize for
			/// the running total, and mTotalSize as set in CopyWinPeFiles.
			/// </summary>
			private CopyFileCallbackAction CopyCallback(string sourceFile, ulong totalFileSize, ulong totalBytesTransferred)
			{
				// Do this check becasue copying moves to next file and runs into negative numbers
				if (totalBytesTransferred == 0)
					FileRoutines.mCurrentFileAmount = 0;

				// Only the growth since the last report is added. A file that reports 4,096 and
				// then 10,240 adds 6,144 the second time.
				ulong bytesTransferredOverage = totalBytesTransferred - FileRoutines.mCurrentFileAmount;
				FileRoutines.mInProgressSize += bytesTransferredOverage;

				// Show the progress bar
				int percent = (int)(FileRoutines.mInProgressSize * 100 / FileRoutines.mTotalSize);
				// Stored so the next report for the same file subtracts it. A report of 0 means a
				// new file has started, which resets this value first.
				FileRoutines.mCurrentFileAmount = totalBytesTransferred;
                // Synchronous Invoke makes the copy thread wait for each UI update. Example:
                // 50,000,000 of 200,000,000 bytes shows 25%.
                mBt.Dispatcher.Invoke(DispatcherPriority.Background, (SendOrPostCallback)delegate (object arg)
                {
                    mBt.Page2_tbFlashFiles.Text = sourceFile;
                    mBt.Page2_pbFlash.Value = percent;
                    mBt.Page2_tbFlashPercent.Text = percent + "%";
                }, null);

                // The copy is never cancelled from here.
                return CopyFileCallbackAction.Continue;
			}
		}
	}
}
