/*
 * Tracks the backup service's state for a tray monitor window and reflects it in menu items, a
 * status color and a flashing icon. BackupInProgressThreadStart must run first: it creates the
 * service pipe and a 5-second timer whose BackupProgressMonitorTimer callback calls back into
 * CheckBackupStatus. CheckBackupStatus runs on the WPF dispatcher. It detects once whether the
 * machine booted from a backup drive, reconnects the pipe when the server process is gone, enables
 * or dims menus, and starts or stops the flash timer and status color when the state changes. Pipe
 * messages arrive in MessageReceived, which also marshals to the dispatcher and moves BackupStatus
 * between states for the next check to act on. Status, pipe and flash timer are static, so every
 * instance shares them.
 */
using System;
using System.Windows.Media;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using System.Timers;
using System.Windows.Controls.Primitives;
using BackupUtilities;
using BackupOptions;
using Timer = System.Timers.Timer;

namespace BackupMonitor
{
public class BackupInProgressMonitor : INotifyPropertyChanged
{

	/// <summary>
	/// Shared configuration singleton, read for the booted-drive flag, the job list and the system
	/// VHD job.
	/// </summary>
	private static BackupConfig mBackupConfig = BackupConfig.Instance;

	public TaskbarIcon mTaskBar;

	/// <summary>
	/// Static so that CheckBackupStatus can discard it and build a new client when the server stops
	/// answering.
	/// </summary>
	public static PipeClient mServicePipe = null;

	/// <summary>
	/// Ticks every 5000 ms; it is disabled while a reconnection attempt sleeps on the UI thread and
	/// enabled again afterwards.
	/// </summary>
	public Timer mStatusTimer;

	/// <summary>
	/// Non-null only while flashing runs; the null check in CheckBackupStatus keeps a second flash
	/// timer from being created.
	/// </summary>
	public static Timer mFlashTimer = null;

	/// <summary>
	/// Holds the raw safe-boot metric cast directly into this enum; NotChecked means no check has
	/// run yet.
	/// </summary>
	[Flags]
	public enum SafeModeStatus
	{
		NotChecked = -1,
		Normal = 0,
		SafeMode = 1,
		SafeModeNet = 2
	}

	/// <summary>
	/// The field initializer bypasses the property setter, so this field can start at
	/// SecureDriveBooted even though the setter would not store it.
	/// </summary>
	public static BackupStatus _BackupStatus = (BackupConfig.Instance.ConfigSecureBootSoftware) ? BackupStatus.SecureDriveBooted : BackupStatus.NoServerResponse;

	public static bool _BootingBackupDrive = false;
	/// <summary>
	/// Stays null until the first boot check sets it from the safe-mode metric.
	/// </summary>
	public static bool? _SafeModeSet = null;

	public static string _SafeModeMenuText = string.Empty;

	/// <summary>
	/// Set from GetSystemMetrics in the one-time boot check; any value other than Normal counts as
	/// safe mode.
	/// </summary>
	public SafeModeStatus mSafeModeBooted = SafeModeStatus.NotChecked;

	/// <summary>
	/// Null until the service answers the IsBootingBiosBootMenu request; then true only when the
	/// reply's first character is 1.
	/// </summary>
	public bool? mBootingBiosMenu = null;

	/// <summary>
	/// Becomes true once boot detection finishes on either drive. It stays false while the pipe is
	/// disconnected or during the safe-mode early return, so detection repeats on later ticks.
	/// </summary>
	private bool mIsUsbBootChecked = false;

	/// <summary>
	/// Null while the settings or scheduler process runs. Otherwise it records whether a
	/// ransomware-protection job's target device is connected.
	/// </summary>
	private bool? mIsRansomwareProt = null;

	public BackupStatus BackupStatus
	{
		get 
		{ 
			return _BackupStatus;
		}
		set
		{
			// Assigning the same status raises nothing, so repeated timer updates don't churn the
			// bindings.
			if (_BackupStatus != value)
			{
				// The setter never stores a booted-drive status (BackupBootedUsb to SecureDriveBooted),
				// but it still raises the change notification, so bindings re-read the stored status.
				if (value < BackupStatus.BackupBootedUsb || value > BackupStatus.SecureDriveBooted)
				{
					_BackupStatus = value;
				}
				OnPropertyChanged("BackupStatus");
			}
		}
	}

	public bool BootingBackupDrive
	{
		get
		{
			return _BootingBackupDrive;
		}
		set
		{
			if (_BootingBackupDrive != value)
			{
				_BootingBackupDrive = value;
				OnPropertyChanged("BootingBackupDrive");
			}
		}
	}

	public bool BackupJobsExist
	{
		get
		{
			return _BackupJobsExist;
		}
		// Raises the change notification on every assignment, even when the value is unchanged.
		set
		{
			//Currently jobs should not be deleted so no need to check
			_BackupJobsExist = value;
			OnPropertyChanged("BackupJobsExist");
		}
	}
	public bool? SafeModeSet
	{
		get
		{
			return _SafeModeSet;
		}
		set
		{
			if (_SafeModeSet != value)
			{
				_SafeModeSet = value;
				// Raises no notification for SafeModeSet itself; only the menu text notifies. A
				// null value produces the enable text.
				SafeModeMenuText = (_SafeModeSet == true) ? "Disable Safe Mode" : "Enable Safe Mode";
			}
		}
	}
	public string SafeModeMenuText
	{
		get
		{
			return _SafeModeMenuText;
		}
		set
		{
			if (_SafeModeMenuText != value)
			{
				_SafeModeMenuText = value;
				OnPropertyChanged("SafeModeMenuText");
			}
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Raises the event only when a handler is attached.
	/// </summary>
	void OnPropertyChanged(string propertyName)
	{
		if (PropertyChanged != null)
			PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}

	private void ChangeBackupMenuItem(bool isBackupItems)
	{
		BackupJobsExist = isBackupItems;
	}

	/// <summary>
	/// Set by the owning window. The first status check that runs before it is set skips the color
	/// update.
	/// </summary>
	public delegate void MainStatusDelegate(SolidColorBrush color);
	public MainStatusDelegate mMainStatusCallback;

	/// <summary>
	/// Starting at NoBackupJobsExist means the first check with any other status runs the timer and
	/// color pass.
	/// </summary>
	private BackupStatus mPreviousState = BackupStatus.NoBackupJobsExist;
	/// <summary>
	/// Previous and current colors are compared so the window callback fires only when the color
	/// actually changes.
	/// </summary>
	private Color mPreviousColor = Colors.Transparent;
	private Color mCurrentColor = Colors.Transparent;
	private bool _BackupJobsExist;
	/// <summary>
	/// Cleared at the start of each CheckBackupStatus pass. It is set when the settings process
	/// runs or when menus are dimmed, and it forces the final state and color pass even without a
	/// status change.
	/// </summary>
	private bool reset = false;
	/// <summary>
	/// Counts boot-detection attempts so that safe mode can delay detection by at most two passes.
	/// </summary>
	private int retry = 0;

	// Constructor
	public BackupInProgressMonitor()
	{
	}

	/// <summary>
	/// Runs the timer callback once directly with null arguments, then registers CheckBackupStatus
	/// as its delegate. It starts the timer and checks immediately instead of waiting for the first
	/// tick. It always returns 0; any exception is only logged.
	/// </summary>
	public int BackupInProgressThreadStart()
	{
		try
		{
			mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.BackupMonitor);
			mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);

			BackupProgressMonitorTimer.BackupStatusCallback(null, null);
			BackupProgressMonitorTimer.mBackupStatusCallback = new BackupProgressMonitorTimer.BackupStatusDelegate(CheckBackupStatus);
			mStatusTimer = new Timer(5000);
			mStatusTimer.Elapsed += new ElapsedEventHandler(BackupProgressMonitorTimer.BackupStatusCallback);
			mStatusTimer.Enabled = true;
			CheckBackupStatus();
		}
		catch (Exception thread)
		{
			MainWindow.Inst.mMonitorLog.LogError("BackupInProgressThreadStart: Exception=" + thread.Message);
		}
		return (0);
	}

	/// <summary>
	/// The whole body goes through Dispatcher.Invoke at Background priority, so the calling timer
	/// thread blocks until the UI thread has run it. Running on the UI thread is what lets it touch
	/// the WPF controls directly.
	/// </summary>
	private void CheckBackupStatus()
	{
		try
		{
			Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate
				{

					try
					{
						reset = false;
						// A missing server process marks the pipe disconnected, so the
						// reconnection block below runs in this same pass.
						if (BackupUtil.IsProcessRunning("BackupServer") == false)
						{
							BackupStatus = BackupStatus.NoServerResponse;
							mServicePipe.Connected = false;
						}

						if (BackupUtil.IsProcessRunning("BackupSettings"))
						{
							reset = true;
						}

						// Detection runs only after the pipe connects, because it sends a request
						// to the service.
						if (mIsUsbBootChecked == false && mServicePipe != null && mServicePipe.Connected)
						{
							DeviceList checkDevice = new DeviceList(MainWindow.Inst.mMonitorStartup, false, MainWindow.Inst.mMonitorLog);
							retry++;
							mSafeModeBooted = (SafeModeStatus)NativeMethods.GetSystemMetrics(67);
							SafeModeSet = mSafeModeBooted != SafeModeStatus.Normal;

							// In safe mode with no booted backup drive reported yet, passes with
							// retry 1 and 2 return early and skip everything below for that tick.
							// On the third pass detection proceeds regardless.
							if (mBackupConfig.IsBackupDriveBooted == false && SafeModeSet == true && retry <= 2)
							{
								return;
							}

							BootingBackupDrive = mBackupConfig.IsBackupDriveBooted;
							if (BootingBackupDrive)
							{
								// The trial-boot popup starts as a separate process, and only when
								// not debugging and not in safe mode.
								if (Logging.IsDebuggingActive == false)
								{
									if (SafeModeSet == false)
									{
										Process popUpMsg = new Process
										{
											StartInfo = { FileName = Logging.GetAppPath(false) + "\\MessageWindow.exe", Arguments = "/TrialBoot" }
										};
										popUpMsg.Start();
									}
								}

								// The reply arrives later as IsBootingBiosBootMenuDone in
								// MessageReceived, which sets mBootingBiosMenu.
								PipeServer.MessageStruct messageStruct = new PipeServer.MessageStruct();
								messageStruct.id = PipeServer.MessageFlag.IsBootingBiosBootMenu;
								messageStruct.message = "/MENU " + Shared.SkinSettingsAccess.ProductName;
								mServicePipe.SendMessage(messageStruct);
								MainWindow.Inst.mMonitorLog.LogText("CheckBackupStatus: SendMessage=IsBootingBiosBootMenu");
								try
								{
									// Checks the system VHD job first, then removable media, then
									// SD. An exception from the job lookup is logged and falls
									// through to the USB default below.
									if (mBackupConfig.mSysVhdJobGuid != Guid.Empty && mBackupConfig[mBackupConfig.mSysVhdJobGuid].Schedule.IsVhdSystemBackup)
									{
										BackupStatus = BackupStatus.BackupBootedVhd;
									}
									else if (checkDevice.mBackupDevice != null)
									{
										if (checkDevice.mBackupDevice.IsRemovableMedia)
										{
											BackupStatus = BackupStatus.BackupBootedFlash;
										}
										else if (checkDevice.mBackupDevice.IsSdDevice)
										{
											BackupStatus = BackupStatus.BackupBootedSd;
										}
									}
								}
								catch (Exception backupException)
								{
									MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Detection backup drive section exception=" + backupException.Message);
								}
								if (BackupStatus < BackupStatus.BackupBootedUsb)
								{
									BackupStatus = BackupStatus.BackupBootedUsb;
								}

								// Resizes the window for the restore menu. mWinTop keeps the
								// window bottom on the work-area bottom; for example, a 1040 px
								// work area gives a top of 665.
								MainWindow.Inst.tbRestore.Text = BackupMonitor.Resources.MonStrings.Menu_LaunchRestore;
								MainWindow.Inst.SizeToContent = SizeToContent.Width;
								//Height has to be set or menu text will cut off
								MainWindow.Inst.mWinHeight = 375;
								MainWindow.Inst.Height = MainWindow.Inst.mWinHeight;
								MainWindow.Inst.gridMain.Height = 300;
								MainWindow.Inst.bdrMain2.Height = 367;
								MainWindow.Inst.bdrMain3.Height = 288;
								MainWindow.Inst.mWinTop = SystemParameters.WorkArea.Height - MainWindow.Inst.Height;

								// On Windows 7 only, the update callback runs now and then every
								// 180000 ms (3 minutes). The timer is held only in a local
								// variable.
								if (OSVersionInfo.IsWin7)
								{
									UsbBootUpdateTimer.UsbBootUpdateCallback(mServicePipe, null);

									Timer usbBootUpdateTimer = new Timer(180000);
									usbBootUpdateTimer.Elapsed += new ElapsedEventHandler(UsbBootUpdateTimer.UsbBootUpdateCallback);
									usbBootUpdateTimer.Enabled = true;
								}

								MainWindow.Inst.mMonitorLog.LogText("CheckBackupStatus: Boot status=Booting Backup Drive");
							}
							else
							{
								MainWindow.Inst.mMonitorLog.LogText("CheckBackupStatus: Boot status=Booting Original Drive");
							}
							// Also set when the original drive booted, so detection never repeats
							// once it has reached this point.
							mIsUsbBootChecked = true;
						}
					}
					catch (Exception bootUsbException)
					{
						MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: BootingBackupDrive section exception=" + bootUsbException.Message);
					}

					// Disabling the status timer keeps ticks from piling up while this block
					// sleeps on the UI thread; it is enabled again even after an exception.
					if (BackupStatus == BackupStatus.NoServerResponse)
					{
						mStatusTimer.Enabled = false;

						try
						{
							// Gives the existing pipe 5 seconds to connect on its own before it is
							// replaced.
							if (mServicePipe != null && mServicePipe.Connected == false)
								Thread.Sleep(5000);

							if (mServicePipe != null && mServicePipe.Connected)
							{
								BackupStatus = BackupStatus.BackupEngineIdle;
							}
							else
							{
								// Allows at most two Connect attempts 500 ms apart. If both fail,
								// the status stays NoServerResponse and the next tick tries again.
								int connectTry = 2;

								if (mServicePipe != null)
								{
									try
									{
										// The old client's read thread is stopped and the client
										// disposed before a new client is created and subscribed
										// to MessageReceived.
										if (mServicePipe.mReadThread != null)
										{
											mServicePipe.mReadThread.Abort();
											mServicePipe.mReadThread.Join();
										}
										mServicePipe.Dispose();
										mServicePipe = null;
									}
									catch (Exception threadException)
									{
										MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Thread abort exception=" + threadException.Message);
									}
								}

								mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.BackupMonitor);
								mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);
								while (mServicePipe != null && mServicePipe.Connected == false && connectTry > 0)
								{
									Thread.Sleep(500);
									mServicePipe.Connect();

									if (mServicePipe.Connected)
									{
										Thread.Sleep(250);
										MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Re-connection succeeded.");
										break;
									}
									connectTry--;
								}

								if (mServicePipe != null && mServicePipe.Connected)
								{
									BackupStatus = BackupStatus.BackupEngineIdle;
									MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Service re-connection succeeded");
								}
								else
								{
									MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Service connection failed");
								}
							}
						}
						catch (Exception pipe)
						{
							MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: NoServerResponse section exception=" + pipe.Message);
						}

						mStatusTimer.Enabled = true;
					}

					// On a booted backup drive, the first pass (edit item still visible) switches
					// to the reduced menu. Later passes dim the items while the settings process
					// runs and re-enable them otherwise.
					if (BootingBackupDrive)
					{
						if (MainWindow.Inst.menuEditBackup.Visibility == Visibility.Visible)
						{
							MainWindow.Inst.menuStartBackup.IsEnabled = true;
							MainWindow.Inst.menuLaunchScan.IsEnabled = true;
							MainWindow.Inst.menuToggleSafeMode.IsEnabled = true;
							MainWindow.Inst.menuStartBackup.Opacity = 1;
							MainWindow.Inst.menuLaunchScan.Opacity = 1;
							MainWindow.Inst.menuToggleSafeMode.Opacity = 1;

							MainWindow.Inst.menuLaunchScan.Visibility = Visibility.Visible;
							MainWindow.Inst.menuToggleSafeMode.Visibility = Visibility.Visible;
							MainWindow.Inst.menuStartBackup.Visibility = (SafeModeSet == true) ? Visibility.Collapsed : Visibility.Visible;
							MainWindow.Inst.menuEditBackup.Visibility = Visibility.Collapsed;
							MainWindow.Inst.menuRestoreData.Visibility = Visibility.Collapsed;
							MainWindow.Inst.menuBackupHistory.Visibility = Visibility.Collapsed;
							MainWindow.Inst.menuBackupOptions.Visibility = Visibility.Collapsed;
							MainWindow.Inst.menuHelp.Visibility = Visibility.Collapsed;
							MainWindow.Inst.lvItems.Margin = new Thickness(20, 8, 20, 0);
							// In safe mode the start-backup item is collapsed. The window shrinks
							// by 39 px (375 to 336) and moves down by the same amount to stay
							// bottom-aligned.
							if (SafeModeSet == true)
							{
								MainWindow.Inst.mWinHeight = 336;
								MainWindow.Inst.Height = MainWindow.Inst.mWinHeight;
								MainWindow.Inst.gridMain.Height = 261;
								MainWindow.Inst.bdrMain2.Height = 328;
								MainWindow.Inst.bdrMain3.Height = 249;
								MainWindow.Inst.mWinTop += 39;
							}
						}
						else if (reset)
						{
							MainWindow.Inst.menuStartBackup.IsEnabled = false;
							MainWindow.Inst.menuStartBackup.Opacity = .6;
							MainWindow.Inst.menuLaunchScan.IsEnabled = false;
							MainWindow.Inst.menuLaunchScan.Opacity = .6;
							MainWindow.Inst.menuToggleSafeMode.IsEnabled = false;
							MainWindow.Inst.menuToggleSafeMode.Opacity = .6;
						}
						else
						{
							MainWindow.Inst.menuStartBackup.IsEnabled = true;
							MainWindow.Inst.menuStartBackup.Opacity = 1;
							MainWindow.Inst.menuLaunchScan.IsEnabled = true;
							MainWindow.Inst.menuLaunchScan.Opacity = 1;
							MainWindow.Inst.menuToggleSafeMode.IsEnabled = true;
							MainWindow.Inst.menuToggleSafeMode.Opacity = 1;
						}
					}
					else
					{
						// Ransomware and menu-state updates happen only while the menu is open.
						if (MainWindow.Inst.mMenuOpen)
						{
							if (BackupStatus != BackupStatus.NoServerResponse && BackupConfig.Instance.ConfigExecutiveSoftware)
							{
								var iconResetFlag = false;
								// Skipped while the settings or scheduler process runs; in that
								// case the ransomware panel is hidden instead.
								if (!BackupUtil.IsProcessRunning("BackupSettings") && !BackupUtil.IsProcessRunning("ScheduleLauncher"))
								{
									try
									{
										DeviceList checkDevice = new DeviceList(true, false, MainWindow.Inst.mMonitorLog);

										mBackupConfig.ReadBackupJobs(false);
										foreach (var job in mBackupConfig.GetBackupJobs())
										{
											if (job.Schedule.IsRansomwareProtection)
											{
												// A missing device or a null connection flag counts
												// as disconnected because of the ?. and ?? false.
												var ransomPulled = checkDevice[job.targetSigniture];
												if (ransomPulled?.IsDeviceConnected ?? false)
												{
													iconResetFlag = true;
													break;
												}
											}
										}

										var CheckRansomSpot = false;
										foreach (DeviceList.BackupDevice device in checkDevice.GetDeviceListDevices())
										{
											// Any device with disableDevice equal to 1 sets the
											// flag. The panel shows if either this flag or a
											// connected protection target is found.
											if (device.disableDevice == 1)
												CheckRansomSpot = true;
										}

										MainWindow.Inst.stackRansomware.Visibility = ((iconResetFlag || CheckRansomSpot) ? Visibility.Visible : Visibility.Collapsed);
										if (iconResetFlag != mIsRansomwareProt)
										{
											mIsRansomwareProt = iconResetFlag;
										}

										// The handlers are detached before IsChecked is set, so
										// the programmatic change does not run
										// ToggleRansomwareProt. They are reattached through a
										// Background-priority dispatcher call.
										if (CheckRansomSpot != MainWindow.Inst.tsRansomwareProtection.IsChecked && MainWindow.Inst.stackRansomware.IsEnabled)
										{
											MainWindow.Inst.tsRansomwareProtection.Checked -=MainWindow.Inst.ToggleRansomwareProt;
											MainWindow.Inst.tsRansomwareProtection.Unchecked -=MainWindow.Inst.ToggleRansomwareProt;
											MainWindow.Inst.tsRansomwareProtection.IsChecked = CheckRansomSpot;
											Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate
											{
												MainWindow.Inst.tsRansomwareProtection.Checked += MainWindow.Inst.ToggleRansomwareProt;
												MainWindow.Inst.tsRansomwareProtection.Unchecked += MainWindow.Inst.ToggleRansomwareProt;
											}));
										}

									}
									catch (Exception ransomwareException)
									{
										MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Ransomware check exception=" + ransomwareException.Message);
									}
								}
								else
								{
									mIsRansomwareProt = null;
									MainWindow.Inst.stackRansomware.Visibility = Visibility.Collapsed;
								}
							}

							// Dims the menus while the settings process runs. It restores them
							// once the engine is idle again, or dims them when the status leaves
							// idle.
							if (reset && MainWindow.Inst.menuRestoreData.IsEnabled)
							{
								MainWindow.Inst.menuStartBackup.IsEnabled = false;
								MainWindow.Inst.menuEditBackup.IsEnabled = false;
								MainWindow.Inst.menuBackupOptions.IsEnabled = false;
								MainWindow.Inst.menuRestoreData.IsEnabled = false;
								MainWindow.Inst.menuHelp.IsEnabled = false;
								MainWindow.Inst.menuStartBackup.Opacity = .6;
								MainWindow.Inst.menuEditBackup.Opacity = .6;
								MainWindow.Inst.menuBackupOptions.Opacity = .6;
								MainWindow.Inst.menuRestoreData.Opacity = .6;
								MainWindow.Inst.menuHelp.Opacity = .6;
							}
							else if (reset == false && MainWindow.Inst.menuStartBackup.IsEnabled == false && BackupStatus == BackupStatus.BackupEngineIdle && MainWindow.Inst.menuStartBackup.Opacity != 1)
							{
								SolidColorBrush color = (SolidColorBrush)new BrushConverter().ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
								mMainStatusCallback.Invoke(color);
								mCurrentColor = (Color)new ColorConverter().ConvertFrom("#FF0058AA");

								MainWindow.Inst.menuStartBackup.IsEnabled = true;
								MainWindow.Inst.menuEditBackup.IsEnabled = true;
								MainWindow.Inst.menuBackupOptions.IsEnabled = true;
								MainWindow.Inst.menuRestoreData.IsEnabled = true;
								MainWindow.Inst.menuHelp.IsEnabled = true;
								MainWindow.Inst.menuStartBackup.Opacity = 1;
								MainWindow.Inst.menuEditBackup.Opacity = 1;
								MainWindow.Inst.menuBackupOptions.Opacity = 1;
								MainWindow.Inst.menuRestoreData.Opacity = 1;
								MainWindow.Inst.menuHelp.Opacity = 1;
							}
							else if (BootingBackupDrive == false && MainWindow.Inst.menuStartBackup.IsEnabled && BackupStatus != BackupStatus.BackupEngineIdle && MainWindow.Inst.menuStartBackup.Opacity != .6)
							{
								MainWindow.Inst.menuStartBackup.IsEnabled = false;
								MainWindow.Inst.menuEditBackup.IsEnabled = false;
								MainWindow.Inst.menuBackupOptions.IsEnabled = false;
								MainWindow.Inst.menuRestoreData.IsEnabled = false;
								MainWindow.Inst.menuHelp.IsEnabled = false;
								MainWindow.Inst.menuStartBackup.Opacity = .6;
								MainWindow.Inst.menuEditBackup.Opacity = .6;
								MainWindow.Inst.menuBackupOptions.Opacity = .6;
								MainWindow.Inst.menuRestoreData.Opacity = .6;
								MainWindow.Inst.menuHelp.Opacity = .6;

								reset = true; //Menus can be re-enabled
							}
						}
					}

					// Runs when the status changed or reset is set. The finally records the state
					// and color even after an exception, so a failed pass is not repeated unless
					// reset is set.
					if (BackupStatus != mPreviousState || reset)
					{
						try
						{
							switch (BackupStatus)
							{
								case BackupStatus.NoServerResponse:
								case BackupStatus.TargetDisconnected:
								case BackupStatus.BackupEngineIdle:
									if (mFlashTimer != null)
									{
										mFlashTimer.Stop();
										mFlashTimer.Dispose();
										mFlashTimer = null;
										MainWindow.Inst.mMonitorLog.LogText("CheckBackupStatus: BackupStatus=" + BackupStatus);
									}
									break;
								// The 500 ms timer calls IconFlash, which swaps the status between
								// InProgressFlash and NoBackupJobsExist. The NoBackupJobsExist
								// case leaves the timer running, and returning to InProgressFlash
								// finds it non-null, so the icon keeps alternating until the
								// status becomes idle.
								case BackupStatus.InProgressFlash:
									if (mFlashTimer == null)
									{
										BackupProgressIconFlash.mIconFlashCallback = new BackupProgressIconFlash.IconFlashDelegate(IconFlash);
										mFlashTimer = new Timer();
										mFlashTimer.Interval = 500;
										mFlashTimer.Elapsed += new ElapsedEventHandler(BackupProgressIconFlash.IconFlashCallback);
										mFlashTimer.Enabled = true;
									}
									break;
								case BackupStatus.NoBackupJobsExist:
									break;
								case BackupStatus.BackupInProgress:
									break;
								case BackupStatus.SecurityWarning:
									break;
								case BackupStatus.Unmonitored:
									break;
							}
							// Red means no server response, goldenrod means the target is
							// disconnected, and every other status takes the skin color; the
							// callback fires only when the color differs from the last one.
							if (mMainStatusCallback != null)
							{
								SolidColorBrush color = null;
								switch (BackupStatus)
								{
									case BackupStatus.NoServerResponse:
										color = new SolidColorBrush(Colors.Red);
										mCurrentColor = Colors.Red;
										break;
									case BackupStatus.TargetDisconnected:
										color = new SolidColorBrush(Colors.Goldenrod);
										mCurrentColor = Colors.Goldenrod;
										break;
									default:
										color = (SolidColorBrush)new BrushConverter().ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
										mCurrentColor = (Color)ColorConverter.ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
										break;
								}
								if (mCurrentColor != mPreviousColor)
								{
									mMainStatusCallback.Invoke(color);
								}
							}
						}
						catch (Exception status)
						{
							MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: BackupStatus section exception=" + status.Message);
						}
						finally
						{
							mPreviousState = BackupStatus;
							mPreviousColor = mCurrentColor;
						}
					}
				}));
		}
		catch (Exception statusException)
		{
			MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Exception=" + statusException.Message);
		}
	}

	/// <summary>
	/// Called on each flash tick. It changes only the two flashing states, so any other status set
	/// meanwhile ends the alternation.
	/// </summary>
	private void IconFlash()
	{
		if (BackupStatus == BackupStatus.NoBackupJobsExist)
		{
			BackupStatus = BackupStatus.InProgressFlash;
		}
		else if (BackupStatus == BackupStatus.InProgressFlash)
		{
			BackupStatus = BackupStatus.NoBackupJobsExist;
		}
	}

	/// <summary>
	/// Copies the first sizeof(MessageStruct) bytes into an unmanaged buffer and marshals them into
	/// the struct. A shorter array makes Marshal.Copy throw, which the MessageReceived handler
	/// logs.
	/// </summary>
	private PipeServer.MessageStruct GetServerMessage(byte[] message)
	{
		int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
		IntPtr i = Marshal.AllocHGlobal(size);

		// Copy the array to unmanaged memory.
		Marshal.Copy(message, 0, i, size);

		PipeServer.MessageStruct msgFromServer =
			(PipeServer.MessageStruct)Marshal.PtrToStructure(i, typeof(PipeServer.MessageStruct));

		// Free the unmanaged memory.
		Marshal.FreeHGlobal(i);

		return msgFromServer;
	}


	// Received from message thread for the service
	public void MessageReceived(byte[] message)
	{
		// Called from the pipe's read thread and marshalled to the UI thread; the first byte is
		// the message flag.
		Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate
			{
				try
				{
					if (message[0] == (byte)PipeServer.MessageFlag.BackupInProgressStartResponse)
					{
						BackupStatus = BackupStatus.BackupInProgress;
						mBackupConfig.LastBackupDate = "new";
						// Setting DataContext to null and back forces the taskbar bindings to
						// re-evaluate.
						MainWindow.Inst.mTaskBar.DataContext = null;
						MainWindow.Inst.mTaskBar.DataContext = this;
					}
					else if (message[0] == (byte)PipeServer.MessageFlag.BackupInProgressStopResponse
						|| message[0] == (byte)PipeServer.MessageFlag.BackupInProgressCancelResponse)
					{
						// Stop and cancel both enter the flash state; the next status check then
						// starts the flash timer.
						BackupStatus = BackupStatus.InProgressFlash;
					}
					else if (message[0] == (byte)PipeServer.MessageFlag.ServerBecomingUnresponsive)
					{
						BackupStatus = BackupStatus.SecurityWarning;
						reset = true;
					}
					else if (message[0] == (byte)PipeServer.MessageFlag.ServerBecomingResponsive)
					{
						BackupStatus = BackupStatus.Unmonitored;
						reset = true;
					}
					else if (message[0] == (byte)PipeServer.MessageFlag.BackupInProgressResponse)
					{
						try
						{
							BackupStatus = BackupStatus.BackupEngineIdle;
							if (mFlashTimer != null)
							{
								mFlashTimer.Stop();
								mFlashTimer.Dispose();
								mFlashTimer = null;
							}
						}
						catch (Exception exception)
						{
							MainWindow.Inst.mMonitorLog.LogText("MessageReceived: BackupInProgressResponse message exeption error=" + exception.Message);
						}
					}
					else if (message[0] == (byte)PipeServer.MessageFlag.ToggleSafeModeDone)
					{
						MainWindow.Inst.mMonitorLog.LogText("MessageReceived=ToggleSafeModeDone");
						if (BootingBackupDrive)
						{
							// Parses the first character of the payload as a number, where 0 means
							// success. A non-digit throws a FormatException, which the outer
							// handler logs.
							if (Convert.ToUInt32(GetServerMessage(message).message.Substring(0, 1)) == 0)
							{
								new PopupDialog(Shared.SkinSettingsAccess.ProductName, "Command succeeded.\r\nSafe Mode access will be changed after the next reboot.", false).ShowDialog();
								SafeModeSet = !SafeModeSet;
							}
							else
							{
								new PopupDialog(Shared.SkinSettingsAccess.ProductName, "Command failed.", false).ShowDialog();
							}
							// Afterwards the menu items, the status timer and the default cursor
							// are restored, whether the command succeeded or not.
							Commands.ToggleSafeModeCommand.ClearMouseClickQueue();
							MainWindow mw = Application.Current.MainWindow as MainWindow;
							mw.menuLaunchScan.IsEnabled = true;
							mw.menuToggleSafeMode.IsEnabled = true;
							mw.menuStartBackup.IsEnabled = true;
							mw.menuStartBackup.Opacity = 1;
							mw.menuLaunchScan.Opacity = 1;
							mw.menuToggleSafeMode.Opacity = 1;
							mw.mBackupMonitor.mStatusTimer.Enabled = true;
							mw.Cursor = null;
						}
					}
					else if (message[0] == (byte)PipeServer.MessageFlag.IsBootingBiosBootMenuDone)
					{
						MainWindow.Inst.mMonitorLog.LogText("MessageReceived=IsBootingBiosBootMenuDone");
						PipeServer.MessageStruct messageStruct = GetServerMessage(message);
						// A reply starting with 1 yields true; any other digit yields false.
						mBootingBiosMenu = (Convert.ToUInt32(messageStruct.message.Substring(0, 1)) == 1);
					}
				}
				catch (Exception exception)
				{
					MainWindow.Inst.mMonitorLog.LogError("MessageReceived: Exception error=" + exception.Message);
				}
			}));
	}

}

} // end of namespace
