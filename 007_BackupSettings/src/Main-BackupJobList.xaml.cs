/*
 * Lists the backup jobs held in MainWindow.mJobs.mJobs and sends the add, edit, schedule, remove
 * and launch buttons to the job browser dialog, to other pages of the main window, or to an
 * external launcher process. The constructor binds the button grids to the control itself, so they
 * can read the EmptyJobList and ProfessionalJobExists dependency properties, and then calls
 * Initialize to load devices and jobs. Selecting a row sets the shared current job and its GUID,
 * and the button handlers read both. Handlers that change a job persist it and then set the list's
 * DataContext to null and back to force a rebind. Most handlers call FlushJobNameChanges first, so
 * names typed into the list are saved before the page or dialog changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupUtilities;
using SqlItemQueue;
using static PipeServer;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for BackupJobList.xaml
	/// </summary>
	public partial class CtrlBackupJobList : UserControl
	{
		/// <summary>
		/// Read once when the type is initialized; the as cast yields null if the application's
		/// main window is not a MainWindow at that moment.
		/// </summary>
		private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		/// <summary>
		/// Edit mode flag: btnEdit_Click sets it true, btnAdd_Click and a nonzero launcher exit set
		/// it false. It is public static, so code outside this control can see it.
		/// </summary>
		public static bool mEdit = false;
		/// <summary>
		/// Set true by btnSchedule_Click and never cleared in this control.
		/// </summary>
		public static bool mSchedule = false;
		/// <summary>
		/// Cleared by the edit, add and schedule handlers and set true only when
		/// ScheduleLauncher.exe exits with a nonzero code.
		/// </summary>
		public bool mLaunchBackup;
		public static BackupConfig mBackupConfig = BackupConfig.Instance;

		/// <summary>
		/// True when the visible job count is zero. Recomputed in Initialize, set false after a
		/// successful add, and updated after each removal.
		/// </summary>
		public static readonly DependencyProperty EmptyJobListProperty =
			DependencyProperty.Register("EmptyJobList", typeof(bool), typeof(CtrlBackupJobList),
				new PropertyMetadata(false));

		public bool EmptyJobList
		{
			get { return (bool) GetValue(EmptyJobListProperty); }
			set
			{
				SetValue(EmptyJobListProperty, value);
			}
		}

		/// <summary>
		/// True only for the professional configuration with at least one job; any removal sets it
		/// false.
		/// </summary>
		public static readonly DependencyProperty ProfessionalJobExistsProperty =
			DependencyProperty.Register("ProfessionalJobExists", typeof(bool), typeof(CtrlBackupJobList),
				new PropertyMetadata(false));

		public bool ProfessionalJobExists
		{
			get { return (bool)GetValue(ProfessionalJobExistsProperty); }
			set
			{
				SetValue(ProfessionalJobExistsProperty, value);
			}
		}

		/// <summary>
		/// Serves as the DataContext of JobEditorCaption.
		/// </summary>
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();

		/// <summary>
		/// Any exception is logged and not rethrown, so a failure part way through leaves a partly
		/// bound control, and Initialize is skipped.
		/// </summary>
		public CtrlBackupJobList()
		{
			try
			{
				InitializeComponent();
				mMainWin.FormatText(ref JobEditorCaption, MainWindow.UiType.SmallCaption);

				this.gridAddJob.DataContext = this;
				this.gridAddJob.DataContext = this;
				this.gridNoJobs.DataContext = this;
				this.gridEditJob.DataContext = this;
				this.gridSchedule.DataContext = this;
				this.gridRemoveJob.DataContext = this;
				this.gridLaunchJob.DataContext = this;
				this.JobEditorCaption.DataContext = mFlashingTextBinding;
				this.lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;

				// The survival configuration widens the name and last-backup columns to 200, hides
				// the schedule grid and moves the remove grid into column 5.
				if (BackupConfig.Instance.ConfigSurvivalSoftware)
				{
					this.columnJobName.Width = 200;
					this.columnLastBackup.Width = 200;
					this.gridSchedule.Visibility = Visibility.Hidden;
					Grid.SetColumn(gridRemoveJob, 5);
				}
				Initialize();
			}
			catch (Exception exception)
			{
				MainWindow.mAppLog.LogError(string.Format("CtrlBackupJobList: Exception={0}", exception.Message));
			}
		}

		/// <summary>
		/// Sets the directory browser's static flags before the load. Devices are loaded first,
		/// then jobs, and ConvertJobItemsFromStringsToLetters runs only after both. Errors are
		/// logged and swallowed.
		/// </summary>
		public void Initialize()
		{
			try
			{
				BackupSettings.TreeBrowser.Controllers.DirectorySelectorController.mPublicJobBrowser = true;
				BackupSettings.TreeBrowser.Controllers.DirectorySelectorController.mFullTree = true;
				BackupSettings.TreeBrowser.Controllers.DirectorySelectorController.mIsTabs = true;
				if (SoftwareTrial.IsTrial && !SiteLicenseConfig.Instance.SiteLicenseEnabled)
				{
					mMainWin.gridActivate.Visibility = Visibility.Visible;
				}

				mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, true, false); 

				BackupJobRepository.Instance.LoadBackupJobs();
				mMainWin.devices.ConvertJobItemsFromStringsToLetters();
				// Uses mVisibleJobCount rather than mJobs.Count, while ProfessionalJobExists below
				// uses the full count.
				EmptyJobList = (MainWindow.mJobs.mVisibleJobCount == 0);

				if (MainWindow.mJobs.mCurrentJob != null)
				{
					MainWindow.mJobs.mCurrentJob.IsJobSelected = true;
				}

				ProfessionalJobExists = MainWindow.mBackupConfig.ConfigProfessionalSoftware && MainWindow.mJobs.mJobs.Count > 0;

				// On an installation run of the express configuration with no jobs, the add dialog
				// opens on its own. Posting at ApplicationIdle delays it until the UI has finished
				// loading, instead of opening it during construction.
				if (MainWindow.ArgsIsInstallation && MainWindow.mBackupConfig.ConfigExpressSoftware && MainWindow.mJobs.mJobs.Count == 0)
				{
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
						new ThreadStart(() =>
						{
							btnAdd_Click(null, null);
						}));
				}
			}
			catch (Exception exception)
			{
				MainWindow.mAppLog.LogError(string.Format("CtrlBackupJobList::Initialize Exception={0}", exception.Message));
			}
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			lvBackupJobs.Focus();
		}

		/// <summary>
		/// SelectedIndex indexes mJobs.mJobs directly, so the rows must keep that collection's
		/// order. An index of -1, as after a DataContext reset, only logs and leaves the current
		/// job unchanged. btnAdd_Click calls this with nulls after a cancel, to take the current
		/// job back from the list's selection.
		/// </summary>
		private void lvBackupJobs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (lvBackupJobs.SelectedIndex != -1)
			{
				try
				{
					MainWindow.mJobs.mCurrentJob = MainWindow.mJobs.mJobs[lvBackupJobs.SelectedIndex];
					MainWindow.mJobs.mCurrentJobGuid = MainWindow.mJobs.mCurrentJob.JobId;
				}
				catch (Exception exception)
				{
					MainWindow.mAppLog.LogError(string.Format("lvBackupJobs_SelectionChanged: Exception error={0}", exception.Message));
				}
			}
			else
			{
				MainWindow.mAppLog.LogError("lvBackupJobs_SelectionChanged: Null job encountered");
			}
		}

		/// <summary>
		/// The row's DataContext is the job. The four check box handlers mark that job selected,
		/// set one flag, persist it with FlushJobChanges and rebind the list; the monitor handlers
		/// also call ServerUpdateWatcher.
		/// </summary>
		private void chkOnShutdown_Checked(object sender, RoutedEventArgs e)
		{
			var checkBox = ((FrameworkElement) e.OriginalSource).DataContext as Model.BackupJobs;

			checkBox.IsJobSelected = true;
			checkBox.IsShutdownOnComplete = true;

			checkBox.FlushJobChanges();

			lvBackupJobs.DataContext = null;
			lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
		}

		private void chkOnShutdown_Unchecked(object sender, RoutedEventArgs e)
		{
			var checkBox = ((FrameworkElement) e.OriginalSource).DataContext as Model.BackupJobs;

			checkBox.IsJobSelected = true;
			checkBox.IsShutdownOnComplete = false;

			checkBox.FlushJobChanges();

			lvBackupJobs.DataContext = null;
			lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
		}

		private void chkMonitor_Checked(object sender, RoutedEventArgs e)
		{
			var checkBox = ((FrameworkElement) e.OriginalSource).DataContext as Model.BackupJobs;

			checkBox.IsJobSelected = true;
			checkBox.IsBackupMonitoring = true;

			checkBox.FlushJobChanges();
			checkBox.ServerUpdateWatcher();

			lvBackupJobs.DataContext = null;
			lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
		}

		private void chkMonitor_Unchecked(object sender, RoutedEventArgs e)
		{
			var checkBox = ((FrameworkElement) e.OriginalSource).DataContext as Model.BackupJobs;

			checkBox.IsJobSelected = true;
			checkBox.IsBackupMonitoring = false;

			checkBox.FlushJobChanges();
			checkBox.ServerUpdateWatcher();

			lvBackupJobs.DataContext = null;
			lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
		}

		/// <summary>
		/// System backups go to LaunchOptionsPage. Other jobs open the job browser in edit mode
		/// behind a wait cursor, and a true result rebinds the list and pushes the job with
		/// ServerUpdateJob(true).
		/// </summary>
		private void btnEdit_Click(object sender, RoutedEventArgs e)
		{
			if (mBackupConfig.ConfigSurvivalSoftware)
			{
				mMainWin.tbDemo.HorizontalAlignment = HorizontalAlignment.Left;
			}

			FlushJobNameChanges();

			mEdit = true;
			mLaunchBackup = false;

			if (MainWindow.mJobs.mCurrentJob != null)
			{
				if (MainWindow.mJobs.mCurrentJob.IsSystemBackup)
				{
					mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);
				}
				else
				{
					Mouse.OverrideCursor = Cursors.Wait;
					BackupJobBrowser.mReset = true;
					BackupJobBrowser.mIsEdit = true;

					var dialogResult = BackupJobBrowser.Inst.ShowDialog();
					Mouse.OverrideCursor = null;

					if (dialogResult == true)
					{
						lvBackupJobs.DataContext = null;
						lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;

						MainWindow.mJobs.mCurrentJob.IsJobSelected = true;
						MainWindow.mJobs.mCurrentJob.ServerUpdateJob(true);
					}

					// A Result of 2 asks to start a backup after the dialog. The device is looked
					// up in a fresh DeviceList by the job's TargetSignature and may be null.
					if (BackupJobBrowser.Inst.Result == 2)
					{
						var device = new DeviceList(false, MainWindow.mAppLog)[MainWindow.mJobs.mCurrentJob.TargetSignature];

						// The incremental backup starts directly only if the dialog cleared
						// mIsEdit and the target is connected or has that literal signature.
						// Otherwise the normal launch path runs, and it asks ScheduleLauncher.exe
						// first.
						if (!BackupJobBrowser.mIsEdit && ((device != null && device.IsDeviceConnected) || MainWindow.mJobs.mCurrentJob.TargetSignature == "0x87654321"))
						{
							mMainWin.LaunchIncrementalBackup(true);
						}
						else
						{
							btnLaunch_Click(null, null);
						}
					}
					lvBackupJobs.Focus();
				}
			}
			else
			{
				MainWindow.mAppLog.LogError("btnEdit_Click: Null job encountered");
			}
		}

		/// <summary>
		/// Clearing mCurrentJob makes the dialog create a new job rather than edit one. Without
		/// both system jobs, and outside the express configuration, the install page opens instead
		/// of the dialog.
		/// </summary>
		private void btnAdd_Click(object sender, RoutedEventArgs e)
		{
			if (mBackupConfig.ConfigSurvivalSoftware)
			{
				mMainWin.tbDemo.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			}

			FlushJobNameChanges();

			mEdit = false;
			mLaunchBackup = false;

			MainWindow.ArgsIsLoadJobEditor = true;
			MainWindow.mJobs.mCurrentJob = null;

			if (!BackupJobRepository.Inst.BothSystemJobsExist && !MainWindow.mBackupConfig.ConfigExpressSoftware)
			{
				mMainWin.DisplayUiPage(UiPage.InstallPage);
			}
			else
			{
				Mouse.OverrideCursor = Cursors.Wait;
				BackupJobBrowser.mIsEdit = false;
				BackupJobBrowser.mReset = true;

				var dialogResult = BackupJobBrowser.Inst.ShowDialog();
				Mouse.OverrideCursor = null;

				if (dialogResult == true)
				{
					lvBackupJobs.DataContext = null;
					lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
					EmptyJobList = false;

					if (MainWindow.mJobs.mCurrentJob == null)
					{
						// If the dialog left no current job, the first job from the collection's
						// indexer is used before it is persisted and pushed to the server.
						MainWindow.mJobs.mCurrentJob = MainWindow.mJobs[0];
					}

					MainWindow.mJobs.mCurrentJob.FlushJobChanges();
					MainWindow.mJobs.mCurrentJob.ServerUpdateJob(true);

					MainWindow.mJobs.mCurrentJob.IsJobSelected = true;

					lvBackupJobs.Focus();

					if (BackupJobBrowser.Inst.Result == 2)
					{
						mMainWin.LaunchIncrementalBackup(true);
					}
				}
				else
				{
					lvBackupJobs_SelectionChanged(null, null);
				}
			}
		}

		/// <summary>
		/// In a trial only a popup is shown and nothing else changes.
		/// </summary>
		private void btnSchedule_Click(object sender, RoutedEventArgs e)
		{
			mSchedule = true;
			if (SoftwareTrial.IsTrial)
			{
				PopupDialog popup = new PopupDialog(global::Shared.SkinSettingsAccess.ProductName,
					BackupSettings.Resources.AppStrings.Trial_UnavailOptions, false);
				popup.ShowDialog();
			}
			else
			{
				FlushJobNameChanges();

				mLaunchBackup = false;

				Mouse.OverrideCursor = Cursors.Wait;
				mMainWin.DisplayUiPage(UiPage.SchedulerPage);
				MainWindowBindingSettings.Instance.IsDoneButton = 1;
				// Invoke at Send priority from the UI thread runs the rebind right away, before
				// the cursor is restored.
				Application.Current.Dispatcher.Invoke(DispatcherPriority.Send,
					new ThreadStart(() =>
					{
						lvBackupJobs.DataContext = null;
						lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
					}));
				Mouse.OverrideCursor = null;
			}
		}

		/// <summary>
		/// The confirmation text takes the job name in place of "@". For a system job only the
		/// repository flag for its kind (VHD or clone) is cleared; other jobs may also have their
		/// stored backup folders purged.
		/// </summary>
		private void btnRemove_Click(object sender, RoutedEventArgs e)
		{
			if (MainWindow.mJobs.mCurrentJob != null)
			{
				PopupDialog popup = new PopupDialog(global::Shared.SkinSettingsAccess.ProductName,
					BackupSettings.Resources.AppStrings.JobManager_Remove.Replace("@",
						MainWindow.mJobs.mCurrentJob.JobName), true);

				if (popup.ShowDialog() == true)
				{
					if (MainWindow.mJobs.mCurrentJob.IsSystemBackup)
					{
						if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
						{
							BackupJobRepository.Inst.OnlyVhdSystemJobsExists = false;
						}
						else
						{
							BackupJobRepository.Inst.OnlyCloneSystemJobsExists = false;
						}
					}
					else // remove historical files
					{
						try
						{
							// Version folders are looked up by the ShortGuid form of the job id.
							// An exception here is logged and the job removal still goes ahead.
							var fileList = new SQLiteFileVersions(new ShortGuid(MainWindow.mJobs.mCurrentJob.JobId).ToString(), false, MainWindow.mAppLog).GetVersionFolders();

							if (fileList.Count > 0)
							{
								var message =
									"Do you want to delete the following backup paths\r\n" +
									"associated with this backup job?\r\n\r\n";

								var count = 0;
								// Lists at most three folders. With 5 folders the first three
								// appear and then "..."; with exactly 3 the "..." is still added,
								// because count reaches 3 on the last one.
								foreach (var file in fileList)
								{
									count++;
									message += file + "\r\n";
									if (count >= 3)
									{
										message += "...\r\n";
										break;
									}
								}

								message += "\r\nTHIS WILL PERMANANTLY DELETE YOUR BACKUP DATA!";

								popup =
									new PopupDialog(global::Shared.SkinSettingsAccess.ProductName,
										message, true);

								if (popup.ShowDialog() == true)
								{
									var message1 = new MessageStruct();
									message1.id = (MessageFlag)(uint) MessageFlag.PurgeDataBackupFolders;
									// The service receives "/GUID " followed by the job id and
									// carries out the purge itself; this control only sends the
									// request.
									message1.message = "/GUID " + MainWindow.mJobs.mCurrentJob.JobId;
									MainWindow.mServicePipe.SendMessage(message1);
									MainWindow.mAppLog.LogText("btnRemove_Click=PurgeDataBackupFolders");
								}
							}
						}
						catch (Exception exception)
						{
							MainWindow.mAppLog.LogError(string.Format("btnRemove_Click: Exception error removing databse path={0}", exception.Message));
						}
					}
			
					Mouse.OverrideCursor = Cursors.Wait;
					// The GUID is kept before removal because the CreateSchedule message below
					// needs it after the job is gone from the list.
					var jobId = MainWindow.mJobs.mCurrentJobGuid;

					MainWindow.mJobs.mCurrentJob.RemoveJob();
					MainWindow.mJobs.mJobs.Remove(MainWindow.mJobs.mCurrentJob);
					// The visible count is decremented by hand, so it must match the count kept by
					// the repository; at zero the schedule grid is also disabled.
					MainWindow.mJobs.mVisibleJobCount--;

					if (MainWindow.mBackupConfig.ConfigProfessionalSoftware)
					{
						ProfessionalJobExists = false;
					}

					if (MainWindow.mJobs.mVisibleJobCount == 0)
					{
						EmptyJobList = true;
						gridSchedule.IsEnabled = false;
					}
					else
					{
						EmptyJobList = false;
					}

					// Runs synchronously on the UI thread. It rebinds, sends
					// ServerUpdateJob(false, true) for the removed job, which is still held in
					// mCurrentJob, then selects the first job in the repository, because the loop
					// breaks after its first item.
					Application.Current.Dispatcher.Invoke(DispatcherPriority.Send,
						new ThreadStart(() =>
						{
							lvBackupJobs.DataContext = null;
							lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;

							MainWindow.mJobs.mCurrentJob.ServerUpdateJob(false, true);

							var isSelected = false;
							foreach (var job in BackupJobRepository.Inst)
							{
								if (!isSelected)
								{
									job.IsJobSelected = true;
									break;
								}
							}

							lvBackupJobs.Focus();
						}));


					// The Background priority delays this call until higher-priority dispatcher
					// work has run. It then asks the service, with the /R argument, about the
					// removed job's schedule.
					Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
						new ThreadStart(() =>
						{
							var message = new MessageStruct();
							message.id = (MessageFlag)(uint)MessageFlag.CreateSchedule;
							message.message = "/GUID " + jobId + " /R";

							MainWindow.mServicePipe.SendMessage(message);
							MainWindow.mAppLog.LogText("btnRemove_Click=CreateSchedule");
						}));
				}

				// Runs whether or not the removal was confirmed.
				Mouse.OverrideCursor = null;
			}
			else
			{
				MainWindow.mAppLog.LogError("btnRemove_Click: Null job encountered");
			}
		}
		
		/// <summary>
		/// The survival configuration only shows BootTargetPage. Otherwise an adorner covers
		/// MainDock and InstallBackupGrid is disabled while ScheduleLauncher.exe runs on a worker
		/// thread, so the UI stays responsive.
		/// </summary>
		public void btnLaunch_Click(object sender, RoutedEventArgs e)
		{
			if (MainWindow.mJobs.mCurrentJob != null)
			{
				FlushJobNameChanges();

				if (mBackupConfig.ConfigSurvivalSoftware)
				{
					mMainWin.tbDemo.HorizontalAlignment = HorizontalAlignment.Left;
					mMainWin.DisplayUiPage(UiPage.BootTargetPage);
				}
				else // or Normal job
				{
					mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
					AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);

					InstallBackupGrid.IsEnabled = false;

					// this sets the current device - for restore device data loading
					try
					{
						// Sets the device used later for restore data. If the signature lookup
						// throws, the target device pointer is used instead.
						mMainWin.mDevice =
							mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.TargetSignature];
					}
					catch (Exception)
					{
						mMainWin.mDevice = mMainWin.devices.mTargetDevicePtr;
					}

					var thread = new Thread(() =>
					{
						Process startBackup = new Process();
						startBackup.StartInfo.FileName = "ScheduleLauncher.exe";
						// The GUID is read when the thread runs, not when the button is clicked.
						startBackup.StartInfo.Arguments = "/GUID " + MainWindow.mJobs.mCurrentJobGuid + " /LAUNCHEDBYSETTINGS";
						startBackup.StartInfo.WorkingDirectory = Environment.CurrentDirectory;

						try
						{
							startBackup.Start();

							startBackup.WaitForExit();
						}
						catch (Exception exception)
						{
							// UI state must be changed on the dispatcher. A failed start logs,
							// removes the adorner, re-enables the grid and returns without reading
							// an exit code.
							Application.Current.Dispatcher.Invoke(DispatcherPriority.Send,
								new ThreadStart(() =>
								{
									MainWindow.mAppLog.LogError(string.Format("btnLaunch_Click: Exception={0}", exception.Message));
									AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);
									InstallBackupGrid.IsEnabled = true;
								}));
							return;
						}

						Application.Current.Dispatcher.Invoke(DispatcherPriority.Send,
							new ThreadStart(() =>
							{
								AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);
								InstallBackupGrid.IsEnabled = true;

								// Exit code 0 only removes the adorner. A nonzero code chooses the
								// VHD manager for VHD jobs, BootTargetPage for system jobs that
								// IsFullBackup reports as full, and otherwise an incremental
								// launch. That launch passes IsFullBackup's result and, for
								// non-system jobs, IsPurgeVersions' result.
								if (startBackup.ExitCode != 0)
								{
									mLaunchBackup = true;
									mEdit = false;

									if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
									{
										mMainWin.DisplayUiPage(UiPage.VhdManagerPage);
									}
									else if (MainWindow.mJobs.mCurrentJob.IsSystemBackup &&
									         BackupConfig.IsFullBackup(startBackup.ExitCode))
									{
										MainWindow.mAppLog.LogText(
											"btnLaunch_Click: Launching a Full-System Backup");
										mMainWin.DisplayUiPage(UiPage.BootTargetPage);
									}
									else
									{
										if (!MainWindow.mJobs.mCurrentJob.IsSystemBackup)
										{
											MainWindow.ArgsIsPurgeVersions =
												BackupConfig.IsPurgeVersions(startBackup.ExitCode);
										}

										mMainWin.mShutdownStatus = MainWindow.mJobs.mCurrentJob.IsShutdownOnComplete;
										mMainWin.LaunchIncrementalBackup(
											BackupConfig.IsFullBackup(startBackup.ExitCode));
										MainWindow.mAppLog.LogText(
											"btnLaunch_Click: Launching an Incremental Backup");
									}
								}
							}));
					});

					thread.Start();
				}
			}
			else
			{
				MainWindow.mAppLog.LogError("btnLaunch_Click: Null job encountered");
			}
		}

		/// <summary>
		/// Copies the TextBox text into the row's job on each key event. Saving happens later,
		/// through FlushJobNameChanges.
		/// </summary>
		private void OnKeyPress(object sender, KeyEventArgs e)
		{
			var nameBox = ((FrameworkElement) e.OriginalSource).DataContext as Model.BackupJobs;
			nameBox.JobName = (sender as TextBox).Text;
		}

		/// <summary>
		/// Delegates to the repository, which writes out the job names held in memory.
		/// </summary>
		public void FlushJobNameChanges()
		{
			BackupJobRepository.Instance.FlushJobNames();
		}
	}
}
