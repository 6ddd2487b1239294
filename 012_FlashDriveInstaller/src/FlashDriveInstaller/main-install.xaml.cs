using System;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BackupSettings;
using BackupUtilities;
using Shared;
using WPFSpark;

namespace FlashDriveInstaller
{
	/// <summary>
	/// Interaction logic for main-install.xaml
	/// </summary>
	public partial class CtrlInstall : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		bool timerInitiated = false;
		private static WinPe mWinPe = new WinPe();
		private static bool mInstallCompleted = false;

		public static bool mInitialPage = true;

		public FlashingCaption mFlashingTextBinding = new FlashingCaption();

		public CtrlInstall()
		{
			this.InitializeComponent();

			// Only this skin combination moves the caption down and centres it.
			if (BackupConfig.Instance.ConfigCloningSoftware && SkinSettingsAccess.IsAosUi)
			{
				this.InstallCaption.Margin = new Thickness(0, 18, 0, 0);
				InstallCaption.HorizontalAlignment = HorizontalAlignment.Center;
			}

			InstallCaption.DataContext = mFlashingTextBinding;
			mFlashingTextBinding.FlashingText = FlashDriveInstaller.Resources.FlashStrings.StartPage_Title.Replace("@", SkinSettingsAccess.ProductName);

			this.tbDescription.Text = FlashDriveInstaller.Resources.FlashStrings.StartPage_Message.Replace("@",
				SkinSettingsAccess.ProductName);
			this.tbDescription.Text = this.tbDescription.Text.Replace("#", SkinSettingsAccess.ProductAppName);

			MainWindow.GetHelpMessage(MainWindow.HelpStatePages.StartPage);
		}

		public class BackupProgressMonitorTimer
		{
			public static void LaunchProcess(object source, ElapsedEventArgs e)
			{
				// Stopping first makes the 1500 ms timer fire only once, so the kit download
				// starts a single time on a thread-pool thread rather than on the UI thread.
				mStatusTimer.Stop();

				// This call blocks this thread until it returns; the bars and prompt are set only on
				// success, but the buttons below are re-enabled either way.
				bool downloaded = mWinPe.DownloadAdk(SkinSettingsAccess.IsAosUi);
				if (downloaded)
				{
					Application.Current.Dispatcher.BeginInvoke(
							DispatcherPriority.Background,
							new System.Threading.ThreadStart(delegate
					{
						mMainWin.mInstallPage.progStage1.Value = 100;
						mMainWin.mInstallPage.progStage2.Value = 100;
						mMainWin.mInstallPage.progStage3.Value = 100;
						mMainWin.mInstallPage.progStage4.Value = 100;
						mMainWin.mInstallPage.tbPercent1.Text = "100%";
						mMainWin.mInstallPage.tbPercent2.Text = "100%";
						mMainWin.mInstallPage.tbPercent3.Text = "100%";
						mMainWin.mInstallPage.tbPercent4.Text = "100%";
					}));
				}

				// Queued at ApplicationIdle so it runs after the Background-priority bar update
				// above, and then the page counts as completed when the download succeeded.
				Application.Current.Dispatcher.BeginInvoke(
						System.Windows.Threading.DispatcherPriority.ApplicationIdle,
						new System.Threading.ThreadStart(delegate
						{
							mMainWin.btnNext.IsEnabled = true;
							mMainWin.btnBack.IsEnabled = true;
							mInstallCompleted = downloaded;
							if (downloaded)
							{
								mMainWin.mInstallPage.tbPrompt.FontWeight = FontWeights.Bold;
								mMainWin.mInstallPage.tbPrompt.Text = FlashDriveInstaller.Resources.FlashStrings.ProgressPage_Prompt2;
								mMainWin.mInstallPage.stackUninstall.Visibility = Visibility.Visible;
							}
							else
							{
								mMainWin.mInstallPage.timerInitiated = false;
							}
						}));
			}
		}

		private static System.Timers.Timer mStatusTimer = null;
		/// <summary>
		/// Go to the download backup progress page.
		/// </summary>
		public void InstallNextHandler()
		{
			mInitialPage = false;

			// Both conditions are needed: after returning to the start page with Back, a completed
			// install shows the progress view again before moving on to the drive page.
			if ((mInstallCompleted == true) && (tbDescription.Visibility == Visibility.Hidden))
			{
				mMainWin.DisplayUiPage(UiPage.FlashDrivePage);
			}
			else
			{
				mFlashingTextBinding.FlashingText = FlashDriveInstaller.Resources.FlashStrings.ProgressPage_Title;
				this.tbDescription.Visibility = Visibility.Hidden;
				this.imgFlashInstaller.Visibility = Visibility.Hidden;
				this.gridProgress.Visibility = Visibility.Visible;
				this.tbPrompt.Visibility = Visibility.Visible;

				MainWindow.GetHelpMessage(MainWindow.HelpStatePages.ProgressPage);

				// The timer is created once per page instance, and again only after a failed download;
				// later visits skip the download and just show the uninstall switch.
				if (timerInitiated == false)
				{
					mMainWin.btnNext.IsEnabled = false;
					mMainWin.btnBack.IsEnabled = false;
					// The delay lets the progress view render before the long download blocks its
					// thread.
					mStatusTimer = new System.Timers.Timer(1500);
					mStatusTimer.Elapsed += new ElapsedEventHandler(BackupProgressMonitorTimer.LaunchProcess);
					mStatusTimer.Enabled = true;
					timerInitiated = true;
				}
				else
				{
					mMainWin.mInstallPage.stackUninstall.Visibility = Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Close the window from the start page, otherwise return to the start page.
		/// </summary>
		public void InstallBackHandler()
		{
			// A visible description means the start page is showing, so Back closes the whole
			// window instead of changing view.
			if (tbDescription.Visibility == Visibility.Visible)
			{
				Window window = Window.GetWindow(this);
				if (window != null)
					window.Close();
			}
			else
			{
				mInitialPage = true;
				mFlashingTextBinding.FlashingText = FlashDriveInstaller.Resources.FlashStrings.ProgressPage_Title;
				this.tbDescription.Visibility = Visibility.Visible;
				this.imgFlashInstaller.Visibility = Visibility.Visible;
				this.gridProgress.Visibility = Visibility.Hidden;
				this.tbPrompt.Visibility = Visibility.Hidden;
				mMainWin.mInstallPage.stackUninstall.Visibility = Visibility.Hidden;
				mMainWin.btnNext.IsEnabled = true;
				MainWindow.GetHelpMessage(MainWindow.HelpStatePages.ProgressPage);
			}
		}
	}
}
