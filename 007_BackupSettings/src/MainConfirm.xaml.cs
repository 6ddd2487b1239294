/*
 * Drives the confirmation page shown before the target device is prepared. Initialize fills the
 * summary fields from the selected device and shows either VHD details or physical-disk details.
 * The accept handler goes on only after the user ticks the confirm box, or when the target is a
 * VHD, or for a scheduled full-system backup. It then rebuilds the schedule and sets the USB boot
 * flags on the shared config and the current job. Finally it either stores a delayed backup and
 * leaves, or starts VHD creation or the partition process. The toggle handlers tie the main
 * window's Next button to the confirm checkbox.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Timers;

using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using BackupSettings.Resources;
using Shared;
using System.Windows.Media.Animation;

using Size = System.Windows.Size;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-confirm.xaml
	/// </summary>
	public partial class CtrlConfirm : UserControl
	{
		// Grab a static instantiation of the Main Window class. We can reference this from any other form to call MainWindow methods/objects
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		private static BackupConfig mBackupConfig = BackupConfig.Instance;
		public bool mExitEarly = false;

		public bool VhdIsActive
		{
			get { return (bool)GetValue(VhdIsActiveProperty); }
			set { SetValue(VhdIsActiveProperty, value); }
		}
		public static readonly DependencyProperty VhdIsActiveProperty = DependencyProperty.Register("VhdIsActive", typeof(bool), typeof(CtrlBackupJobList), new PropertyMetadata(false));

		public CtrlConfirm()
		{
			InitializeComponent();

			Initialize();
		}

		public void Initialize()
		{
			try
			{
				// The flag is read from MainWindow on every call, so calling Initialize again
				// relabels the page for the current mode.
				VhdIsActive = MainWindow.mVhdActive;
				this.DataContext = VhdIsActive;

				if (VhdIsActive)
					mMainWin.mFormatterPage.VerifyTargetPartitionConfiguration();

				tbTab4ConfirmInterface.Text = (mMainWin.mDevice.DeviceInterface == "VHD") ? string.Empty : mMainWin.mDevice.DeviceInterface;

				tbTab4ModelLabel.Text = VhdIsActive ? "VHD Size" + " :" : AppStrings.Page2_tbModel + " :";
				tbTab4CapacityLabel.Text = VhdIsActive ? "Host" + " :" : AppStrings.Page2_tbCapacity + " :";

				tbTab4Model.Text = VhdIsActive ? mMainWin.mDevice.DeviceCapacityStr : mMainWin.mDevice.DeviceModel;
				tbTab4Capacity.Text = VhdIsActive ? (Path.GetDirectoryName(CtrlVhdManager.mVhdPath) + " (" + mMainWin.mDevice.HostInterface + ")") : mMainWin.mDevice.DeviceCapacityStr;
			  // DeviceUsedSpace is in 512-byte sectors, so multiplying by 512 gives bytes: 1000
			  // sectors show as 512,000 bytes.
			  tbTab4UsedSpace.Text = VhdIsActive ? Path.GetFileName(CtrlVhdManager.mVhdPath) : (mMainWin.mDevice.DeviceUsedSpace * 512).ToFileSize();
			  // The drive letter is the first character of the VHD path, so a path starting with D
			  // gives "(D:)".
			  tbTab4Drives.Text =	VhdIsActive ? (((ulong)mMainWin.mDevice.DeviceUsedSpace).ToFileSize(true) + " (" + CtrlVhdManager.mVhdPath[0].ToString() + ":)") : mMainWin.mDevice.DriveLetterDisplay;

				if(mMainWin.mDevice.DeviceInterface == "VHD" && SkinSettingsAccess.IsMyRsUi)
				{
					imgConfirmTaget.Margin = new Thickness(0, -15, 0, 0);
				}

				// Launch Now is offered only for a full-system schedule outside a restore run.
				stackLaunchNow.Visibility = (MainWindow.mJobs.mCurrentJob.IsFullSystemSchedule && !MainWindow.ArgsIsRestoreProcess) ? Visibility.Visible : Visibility.Collapsed;
			}
			catch (System.Exception ex)
			{
				// Any missing device or path data stops the remaining field updates, and the error
				// is only logged.
				MainWindow.mAppLog.LogError("Initialize: Device info exception error=" + ex.Message);
			}
		}

		public void TargetDeviceAccepted_Click(object sender, RoutedEventArgs e)
		{
			if ((chkTab4Confirm.IsChecked == true) || mMainWin.mDevice.IsVhdDevice || (MainWindow.ArgsIsScheduledBackup && MainWindow.ArgsIsFullSysBackup))		// User is confirming that it's okay to erase partitions on target device?
			{
				// Flush and rebuild schedule
				if (mMainWin.mSchedulerPage != null)
					mMainWin.mSchedulerPage.FlushAndRebuildSchedule();

				// Set the USB boot flag if cloning software is not enabled and this is not a restore
				if(!mBackupConfig.ConfigCloningSoftware && !MainWindow.ArgsIsRestoreProcess)
				{
					mBackupConfig.ConfigUsbBoot = true;
			  	MainWindow.mJobs.mCurrentJob.IsUsbBoot = true;
				}
				else
				{
			  	mBackupConfig.ConfigUsbBoot = false;
			  	MainWindow.mJobs.mCurrentJob.IsUsbBoot = false;
					MainWindow.mJobs.mCurrentJob.IsCreateBootMenu = false;
					MainWindow.mJobs.mCurrentJob.IsBootSafeMode = false;
				}

				// Hide subcaption
				if (mMainWin.mFormatterPage != null)
					mMainWin.mFormatterPage.FormatterSubCaption.Visibility = Visibility.Hidden;
				
				// This is reset on every accepted click, so it stays true only when the
				// delayed-backup branch below runs.
				mExitEarly = false;
				// Check if Launch Now is enabled
				if (stackLaunchNow.Visibility == Visibility.Visible && chkLaunchNow.Visibility == Visibility.Visible)
				{
					// An unticked Launch Now marks the backup as delayed and saves the job before
					// leaving, so no partition work starts.
					if (chkLaunchNow.IsChecked == false)
					{
						mExitEarly = true;

						mBackupConfig.IsInitialBackupCompleted = true;
						MainWindow.mJobs.mCurrentJob.BackupCreationStatus = (int)BackupCreationStatus.DelayedBackup;
					  MainWindow.mJobs.mCurrentJob.FlushJobChanges();

						if (MainWindow.ArgsIsInstallation)
						{
							mMainWin.CloseApp();
							return;
						}
						else
						{
							mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
							return;
						}
					}
				}
					
				if (mMainWin.mDevice.IsVhdDevice)
			  {
			    // A full-system backup builds a new VHD manager and keeps no reference to it;
			    // otherwise the existing page creates the VHD and flags its list for a rescan.
			    if(MainWindow.ArgsIsFullSysBackup)
			  	  new CtrlVhdManager(false);
			    else
			    {
			      mMainWin.mVhdManagerPage.VhdManagerCreateVhd();
			      mMainWin.mVhdManagerPage.mRescanVhdList = true;
			    }
			  }
			  else
			  {
    			// The job is saved as ongoing before the partition process is launched.
    			MainWindow.mJobs.mCurrentJob.BackupCreationStatus = (int)BackupCreationStatus.OnGoing;
			    MainWindow.mJobs.mCurrentJob.FlushJobChanges();
			    mMainWin.LaunchServerPartitionProcess(false);
				}
			}
			else
			{
				System.Windows.MessageBox.Show(AppStrings.Page4_PartitionWarning, SkinSettingsAccess.ProductName);
			}
		}

		private void toggleConfirm_Checked(object sender, RoutedEventArgs e)
		{
			mMainWin.btnNext.IsEnabled = true;
		}

		private void toggleConfirm_Unchecked(object sender, RoutedEventArgs e)
		{
			mMainWin.btnNext.IsEnabled = false;
		}
	}
}
