/*
 * A WPF control that shows one drive's label, free, used and total space and file system, or a
 * "Disconnected" or "Locked" state when the drive can't be read. The constructor checks the drive
 * name, may ask the service pipe for encryption status, then fills the panel through GetDriveInfo.
 * HandleLockEvent takes a lock state, updates the selected tree item and the BitLocker panel, then
 * refreshes through GetDriveInfo. The lock and change-password buttons send pipe messages or start
 * a prompt process, and HandlePasswordChangeEvent reports a password result in a popup.
 */
namespace RestoreData.TreeBrowser.Views
{
	using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
	using System.Windows.Controls;
	using System.Threading;

	using Alphaleonis.Win32.Filesystem;

	using RestoreData.Dialogs;
	using RestoreData.TreeBrowser.Controllers;

	using BackupUtilities;
	using ExtensionMethods = BackupUtilities.ExtensionMethods;
    using static PipeServer;

	public partial class StatusDrive : UserControl
	{
		private string mDriveName = string.Empty;
		/// <summary>
		/// Position of the drive letter in the device's DeviceLetters string. It stays -1 when
		/// there is no device, the letter isn't found or the name was rejected, and HandleLockEvent
		/// uses it to index letterStatus.
		/// </summary>
		private int mDriveIndex = -1;

		#region Construction/Deconstruction

		public StatusDrive(string driveName)
		{
			mDriveName = driveName;

			this.InitializeComponent();

			// A usable name has ':' or '\\' as its second character, so "E:\\" passes. Anything
			// else shows "Disconnected" with both info panels hidden and never calls GetDriveInfo.
			if ((driveName == null) || ((mDriveName[1] != ':') && (mDriveName[1] != '\\')))
			{
				tbDriveName.Text = "Disconnected";
				gridDriveInfo.Visibility = Visibility.Hidden;
				stackDriveInfo.Visibility = Visibility.Hidden;
			}
			else
			{
				// Send request for info as to whether drive is locked or not
				try
				{
					if (MainWindow.Instance.mDevice != null)
					{
						Alphaleonis.Win32.Filesystem.DriveInfo drive = new Alphaleonis.Win32.Filesystem.DriveInfo(driveName);
						// Volumes reported as NoRootDirectory skip the letter lookup and the
						// status request.
						if (drive.DriveType != System.IO.DriveType.NoRootDirectory)
						{
							mDriveIndex = MainWindow.Instance.mDevice.DeviceLetters.IndexOf(mDriveName[0]);

						    MainWindow.Instance.mAppLog.LogError("mDriveName=" + mDriveName);
						    MainWindow.Instance.mAppLog.LogError("DeviceLetters=" + MainWindow.Instance.mDevice.DeviceLetters);
						    MainWindow.Instance.mAppLog.LogError("DeviceModel=" + MainWindow.Instance.mDevice.DeviceModel);

                            // Status is requested only when the letter belongs to the device,
                            // BitLocker is enabled in the config, and the selected tree item's
                            // parent isn't a VHD. This reads
                            // DirectorySelectorController.mSelectedTreeItem, so an item must
                            // already be selected.
                            if (mDriveIndex != -1 && (BackupConfig.Instance.BitLockerEnabled &&
                                !DirectorySelectorController.mSelectedTreeItem.mParent.IsVhd))
							{
							    MessageStruct message = new MessageStruct
							    {
							        id = MessageFlag.EncryptGetDeviceStatus
							    };
							    MainWindow.Instance.mServicePipe.SendMessage(message);
							    MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusDrive: SendMessage=EncryptGetDeviceStatus");
							}
						}
					}
				}
				catch (Exception ex)
				{
					MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusDrive: Exception status error=" + ex.Message);
				}

				// Runs even when the status request above threw, so the panel is always filled.
				GetDriveInfo();
			}
		}

		#endregion

		public void GetDriveInfo()
		{
			// Get drive status
			try
			{
				Alphaleonis.Win32.Filesystem.DriveInfo drive = new Alphaleonis.Win32.Filesystem.DriveInfo(mDriveName);
				// When the drive is ready, every text block is filled and the method returns. If
				// it isn't ready or a call throws, control falls through to the fallback state
				// below.
				if (drive.IsReady)
				{
					tbDriveName.Text = mDriveName.Substring(0, 2) + "  (" + drive.VolumeLabel + ")";
					// "###,###" adds group separators, so 1234567 becomes "1,234,567". A value of
					// zero formats as an empty string.
					tbFreeSpace.Text = drive.AvailableFreeSpace.ToString("###,###") + " bytes";
					tbFreeShort.Text = ((ulong) drive.AvailableFreeSpace).ToFileSize();
					// Used space is derived as total minus free. For example, 500 GB total with
					// 200 GB free shows 300 GB used.
					tbUsedSpace.Text = (drive.TotalSize - drive.AvailableFreeSpace).ToString("###,###") + " bytes";
					tbUsedShort.Text = ((ulong) (drive.TotalSize - drive.AvailableFreeSpace)).ToFileSize();
					tbCapacity.Text = drive.TotalSize.ToString("###,###") + " bytes";
					tbCapShort.Text = ((ulong) drive.TotalSize).ToFileSize();
					tbFileSys.Text = drive.DriveFormat;
					return;
				}
			}
			catch (Exception ex)
			{
				MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusDrive.GetDriveInfo: Exception status error=" + ex.Message);
			}

			tbDriveName.Text = mDriveName == null ? string.Empty : mDriveName;
			tbStatus.Text = "Status:";
			// The fallback label reads "Locked" only when the volume has a root directory and
			// BitLocker is enabled. Otherwise it reads "Disconnected".
			tbFileSys.Text = new Alphaleonis.Win32.Filesystem.DriveInfo(mDriveName).DriveType !=
			        DriveType.NoRootDirectory && BackupConfig.Instance.BitLockerEnabled ? "Locked" : "Disconnected";
			gridDriveInfo.Visibility = Visibility.Hidden;
		}

		public void HandleLockEvent(bool isLocked, bool readOnly, string letterStatus)
		{
			try
			{
				// An empty letterStatus counts as 1. Otherwise the digit at mDriveIndex is used,
				// so "01" with index 1 gives 1. An index of -1 or a non-digit throws, which skips
				// the remaining updates, but GetDriveInfo still runs.
				int lockStatus = letterStatus == string.Empty ? 1 :
					Int32.Parse(letterStatus[mDriveIndex].ToString());

				if (!readOnly)
				{
					DirectorySelectorController.mSelectedTreeItem.IsChecked = false;
				}

				// Make sure there are sub-items to expand
				if (!isLocked && (DirectorySelectorController.mSelectedTreeItem.ChildItems.Count == 0))
				{
					// An unlocked drive with no children gets a dummy child, so the tree item
					// still has something to expand.
					DirectoryDisplayItem stubChild = DirectoryDisplayItem.CreateDummy();
					stubChild.mIsDummy = true;
					DirectorySelectorController.mSelectedTreeItem.ChildItems.Add(stubChild);
					DirectorySelectorController.mSelectedTreeItem.ContainsDummyItems = true;
					DirectorySelectorController.mSelectedTreeItem.IsExpanded = false;
				}
				else if (isLocked && (DirectorySelectorController.mSelectedTreeItem.ChildItems.Count > 0))
				{
                    DirectorySelectorController.mSelectedTreeItem.IsChecked = false;
					DirectorySelectorController.mSelectedTreeItem.ChildItems.Clear();
				}

				// Clears the displayed flag and notifies "directoryChanged" listeners with the
				// selected item so they refresh it.
				if (!readOnly) {
                    DirectorySelectorController.mSelectedTreeItem.mIsDisplayed = false;
                    Mediator.NotifyColleagues("directoryChanged", DirectorySelectorController.mSelectedTreeItem);
                }

                // A lockStatus of 0 hides the BitLocker panel and always shows drive info. Any
                // other value shows the panel, and both drive info and the change-password button
                // follow isLocked.
                gridBitLocker.Visibility = lockStatus == 0 ? Visibility.Hidden : Visibility.Visible;
				if (lockStatus == 0)
				{
					gridDriveInfo.Visibility = Visibility.Visible;
				}
				else
				{
					gridDriveInfo.Visibility = isLocked ? Visibility.Hidden : Visibility.Visible;
					btnChgPass.Visibility = isLocked ? Visibility.Collapsed: Visibility.Visible;
				}
				btnLock.Content = isLocked ? "Unlock" : "Lock";
				tbLockStatus.Text = isLocked ? "Locked" : "Unlocked";
			}
			catch (Exception ex)
			{
				MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusDrive.HandleLockEvent: Exception status error=" + ex.Message);
			}

			GetDriveInfo();
		}

		public void HandlePasswordChangeEvent(bool status)
		{
			var popup = new PopupDialog(global::Shared.SkinSettingsAccess.ProductName, 
			                            status
					                        ? "Your new password was set successfully."
					                        : "Error setting new password.",
			                            false);
			popup.ShowDialog();
		}

		private void Lock_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The branch depends on the button text, which HandleLockEvent sets to "Lock" or
				// "Unlock".
				if ((string)btnLock.Content == "Lock")
				{
					// When auto-unlock is on, locking is refused with an explanation instead of
					// sending a message.
					if (BackupConfig.Instance.BitLockerAutoUnlock)
					{
						var popup = new PopupDialog(global::Shared.SkinSettingsAccess.ProductName,
						                            "You can't lock the drive because the option to\r\nautomatically unlock the drive on connection is turned on.\r\n\r\n" +
						                            "You can change this option by selecting\r\n'Add or Edit Backup Jobs' in the system tray backup menu.",
						                            false);
						popup.ShowDialog();
					}
					else
					{
                        MessageStruct message = new MessageStruct
                        {
                            id = MessageFlag.EncryptLockVolumes
                        };
                        MainWindow.Instance.mServicePipe.SendMessage(message);
                        MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusDrive: SendMessage=EncryptLockVolumes");
					}
				}
				else
				{
					// Unlocking starts PasswordPrompt.exe from the current directory and does not
					// wait for it to exit.
					Process bitProcess = new Process();
					bitProcess.StartInfo.FileName = "PasswordPrompt.exe";
					bitProcess.StartInfo.Arguments = "/LockStatus /NoOptions";
					bitProcess.StartInfo.WorkingDirectory = System.Environment.CurrentDirectory;
					bitProcess.Start();
				}
			}
			catch (Exception ex)
			{
				MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusDrive.Lock_Click: " + ex.Message);
			}
		}

		private void ChangePassword_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				ChangePasswordDialog dlg = new ChangePasswordDialog();
				// ShowDialog returns a nullable bool. Only an explicit false cancels, and any
				// other result sends the message.
				if (dlg.ShowDialog() == false)
					return;

                // Inner quotes are doubled so the password stays one quoted argument. For example,
                // ab"c becomes /ENCPASS "ab""c".
                MessageStruct message = new MessageStruct
                {
                    message = "/ENCPASS \"" + dlg.pbPassword.Password.Replace("\"", "\"\"") + "\"",
                    id = MessageFlag.EncryptChangePassword
                };
                MainWindow.Instance.mServicePipe.SendMessage(message);
                MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusDrive.ChangePassword_Click: SendMessage=EncryptChangePassword");
			}
			catch (Exception ex)
			{
				MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusDrive.ChangePassword_Click: " + ex.Message);
			}
		}
	}
}
