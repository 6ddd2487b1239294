/*
 * Runs two timer-style callbacks for the boot-target page, and each one hands its work to a UI
 * dispatcher before touching device state or controls. TargetDeviceSelector restores a saved
 * device selection once, then disposes the page's selector timer. FlashDriveFreeSpaceChecker
 * refreshes the current device's used space. Both read CtrlBootTarget.mMainWin and mInstance in
 * their field initializers, so these statics must be set before either class is constructed.
 */
using BackupSettings.Resources;
using BackupUtilities;
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Threading;
using Shared;
using System.Windows.Threading;

using Size = System.Windows.Size;

namespace BackupSettings
{
	public class TargetDeviceSelector
	{
		/// <summary>
		/// These are captured once at construction, so an instance keeps the window and page
		/// objects that existed when it was created.
		/// </summary>
		private MainWindow mMw = CtrlBootTarget.mMainWin;
		private CtrlBootTarget mCt = CtrlBootTarget.mInstance;

		private int mSelectedIndex = -1;

		// Constructor
		public TargetDeviceSelector(int selectedIndex)
		{
			// Assign params to locals
			mSelectedIndex = selectedIndex;
		}

		// Reselect an existing target device
		public void SelectTarget(Object stateInfo)
		{

			mCt.Dispatcher.Invoke(DispatcherPriority.Background,
			new System.Threading.SendOrPostCallback(delegate (object state)
			{
				// Command gui thread to update
				if (mSelectedIndex != -1)
				{
					// Clamps a stale index to the last device, so index 5 with 3 devices becomes
					// 2; with no devices it becomes -1 and nothing is selected.
					if (mSelectedIndex >= mMw.devices._devices.Count)
						mSelectedIndex = mMw.devices._devices.Count - 1;

					// Reselect existing device
					if (mSelectedIndex >= 0)
						mMw.devices._devices[mSelectedIndex].IsDeviceSelected = true;
					// Dispose of timer after selection
					mCt.mDeviceSelectorTimer.Dispose();
				}

			}), null);
		}
	}


	// Periodic free space update for flash drives
	class FlashDriveFreeSpaceChecker
	{
		private MainWindow mMw = CtrlBootTarget.mMainWin;
		private CtrlBootTarget mCt = CtrlBootTarget.mInstance;

		public void UpdateFreeSpace(Object stateInfo)
		{
			mMw.Dispatcher.Invoke(DispatcherPriority.Background,
			new System.Threading.SendOrPostCallback(delegate (object state)
			{
				if (mMw.mDevice != null)
				{
					try
					{
						Alphaleonis.Win32.Filesystem.DriveInfo info = new Alphaleonis.Win32.Filesystem.DriveInfo(mMw.mDevice.DeviceLetters[0].ToString() + ":");

						if ((info != null) && (info.IsReady))
						{
							// Used space is stored in 512-byte sectors, so 1,024,000 total bytes
							// with 512,000 free gives 1000.
							mMw.mDevice.DeviceUsedSpace = (ulong)(info.TotalSize - info.AvailableFreeSpace) / 512;
							mCt.lblPage2UsedSpace.Text = (((ulong)info.TotalSize - (ulong)info.TotalFreeSpace)).ToFileSize();
						}
					}
					catch (Exception ex)
					{
						// Drive errors are logged and skipped, so the next tick simply tries
						// again.
						MainWindow.mAppLog.LogError("UpdateFreeSpace: Exception error=" + ex.Message);
					}
				}
			}), null);
		}
	}
}
