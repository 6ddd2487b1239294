/*
 * A page-based wizard window with Next and Back buttons: it holds one control per page, adjusts
 * captions and grids for the active skin, fills the shared help header and message for each page
 * state, and switches between pages. DisplayUiPage maps a UiPage value to a Display method. Each
 * Display method shown here updates the help text, selects its tab, creates and adds its page
 * control on the first visit, and then sets the visibility and enabled state of Next and Back.
 * DisplayInstallPage picks the first page from the product configuration flags in a fixed
 * priority. Page methods catch and log exceptions, while the help method discards them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BackupSettings.DataAccess;
using BackupSettings.Model;
using BackupSettings.Properties;
using BackupSettings.Resources;
using BackupSettings.Shared;
using BackupUtilities;
using Microsoft.Win32;
using Alphaleonis.Win32.Filesystem;
using static BackupSettings.ScreenAdorner;
using Shared;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
		public byte[] mPageManagerMessage;

		// Simple Install and Backup objects
		public CtrlIntroduction mIntroductionPage;

		// Install to a boot target device
		public CtrlBootTarget mBootTargetPage;

		public CtrlVhdManager mVhdManagerPage;
		public CtrlVhdRestore mVhdRestorePage;

		/// <summary>
		/// The page controls shown below start null. Their Display method creates each one the
		/// first time the page is shown, adds it to that tab's grid, and reuses the same instance
		/// on later visits.
		/// </summary>
		public CtrlLaunchOptions mLaunchOptionsPage;
		public CtrlReduceTransfer mReduceTransferPage;
		public CtrlFormatter mFormatterPage;
		public CtrlScheduler mSchedulerPage;
		public CtrlBackupInProgress mBackupInProgressPage;
		public CtrlInstall mInstallPage;
		public CtrlSecure mInstallSecurePage;
		public CtrlInstallBackup mInstallBackupPage;
		public CtrlSystemOrVhd mSystemOrVhdPage;

		public CtrlCloudResults mCloudResultsPage;
		public CtrlConfirm mConfirmPage;
		private CtrlBackupResults mBackupResultsPage;

		public CtrlEncryption mEncryptionPage;

		public CtrlBackupJobList mBackupJobListPage;
		public CtrlFullSystemScheduler mFullSystemSchedulerPage;
		public CtrlSysDataBackupOption mSysDataBackupPage;

		/// <summary>
		/// Built together with the window, unlike the page controls, which wait until their page is
		/// first displayed.
		/// </summary>
		public BackupSettings.DataAccess.DeviceRepository devices = new BackupSettings.DataAccess.DeviceRepository();
		public BackupSettings.Model.Devices mDevice;

		//Adorner
		public ScreenAdorner.LoadingAdorner mAdroner;

		private bool mRebootStatus;
		public bool mShutdownStatus;
		public bool mJobEditorBackupLaunch;
		public bool mSkipClosingPrompt;
		public bool mBackDuringInstall;
		private bool NoDoubleClose;

		//Popup Method
		private double popupHeight;

		private System.Windows.Threading.DispatcherTimer _dispatcherTimer;

		#region Format Text / Grid

		/// <summary>
		/// This adjusts only the Next and Back captions and ignores any other type. Pelbedor moves
		/// each caption 20 units toward its outer edge. The other skin gives both the same small
		/// upward shift.
		/// </summary>
		public void FormatText(ref TextBlock text, UiType type)
		{
			// The skin test comes first. Its branch returns, so the second switch applies only
			// when IsAosUi is false.
			if (SkinSettingsAccess.IsAosUi) {
				// Example: on this skin, Back gets Thickness(20, -3, 0, 0), so it is pushed 20
				// from the left and raised 3. Any type other than Next or Back leaves the margin
				// as it was.
				switch (type) {
					case UiType.Next:
						text.Margin = new Thickness(0, -3, 20, 0);
						break;
					case UiType.Back:
						text.Margin = new Thickness(20, -3, 0, 0);
						break;
				}
				return;
			}

			// Both cases give an identical margin, so Next and Back match on this skin.
			switch (type) {
				case UiType.Next:
					text.Margin = new Thickness(0, -3, 0, 0);
					break;
				case UiType.Back:
					text.Margin = new Thickness(0, -3, 0, 0);
					break;
			}
		}

		/// <summary>
		/// Pelbedor captions are black and centred. The other skin leaves captions left aligned and
		/// indented 25, with a coloured outline and white fill. Types without a case in the active
		/// skin are left untouched, for example Header on the non-Pelbedor skin.
		/// </summary>
		public void FormatText(ref OutlinedTextBlock text, UiType type)
		{
			// Like the TextBlock overload, this returns from the skin branch, so the two switches
			// never both run for one call.
			if (SkinSettingsAccess.IsAosUi) {
				switch (type) {
					case UiType.Back:
						text.Margin = new Thickness(0, 0, 0, 5);
						break;
					case UiType.Next:
						text.Margin = new Thickness(0, 0, 0, 5);
						break;
					case UiType.MainCaption:
						text.FontSize = 28;
						text.Margin = new Thickness(0, 15, 0, 0);
						text.Stroke = new SolidColorBrush(Colors.Black);
						text.Fill = new SolidColorBrush(Colors.Black);
						text.HorizontalAlignment = HorizontalAlignment.Center;
						break;
					case UiType.SmallCaption:
						text.FontSize = 23;
						text.Margin = new Thickness(0, 13, 0, 0);
						text.Stroke = new SolidColorBrush(Colors.Black);
						text.Fill = new SolidColorBrush(Colors.Black);
						text.HorizontalAlignment = HorizontalAlignment.Center;
						break;
					// Header changes only colours and alignment. Font size and margin keep the
					// values the control already had.
					case UiType.Header:
						text.Stroke = new SolidColorBrush(Colors.White);
						text.Fill = new SolidColorBrush(Colors.White);
						text.HorizontalAlignment = HorizontalAlignment.Center;
						break;
					// In Pelbedor, dark headers get a white outline with a black fill. The other
					// skin uses a thin black outline with a white fill instead.
					case UiType.HeaderDark:
						text.Stroke = new SolidColorBrush(Colors.White);
						text.Fill = new SolidColorBrush(Colors.Black);
						break;
				}
				return;
			}

			// On this skin only MainCaption, SmallCaption and HeaderDark are styled. Back, Next
			// and Header pass through unchanged.
			switch (type) {
				case UiType.MainCaption:
					text.FontSize = 20;
					// BrushConverter.ConvertFrom returns object, so the result is cast to
					// SolidColorBrush. A new brush is parsed from the hex string on every call.
					text.Stroke = (SolidColorBrush)(new BrushConverter()).ConvertFrom("#FFE66D");
					text.Fill = new SolidColorBrush(Colors.White);
					text.HorizontalAlignment = HorizontalAlignment.Left;
					text.Margin = new Thickness(25, 5, 0, 0);
					break;
				case UiType.SmallCaption:
					text.FontSize = 18;
					text.Stroke = (SolidColorBrush)(new BrushConverter()).ConvertFrom("#FFE66D");
					text.Fill = new SolidColorBrush(Colors.White);
					text.HorizontalAlignment = HorizontalAlignment.Left;
					text.Margin = new Thickness(25, 5, 0, 0);
					break;
				case UiType.HeaderDark:
					text.Stroke = (SolidColorBrush)(new BrushConverter()).ConvertFrom("#000000");
					// StrokeThickness is set only in this case. The other cases keep whatever
					// thickness the control already had.
					text.StrokeThickness = 0.3;
					text.Fill = new SolidColorBrush(Colors.White);
					break;
			}
		}

		/// <summary>
		/// Unlike FormatText, this applies the same changes on every skin. GridHelp writes to
		/// column indexes 1, 7 and 9, so the grid needs at least ten column definitions or the
		/// indexer throws. GridDevCap only left-aligns the grid, and any other type does nothing.
		/// </summary>
		public void FormatGrid(ref Grid grid, UiType type)
		{
			switch (type) {
				case UiType.GridHelp:
					// Passing a plain number to GridLength makes a fixed width in
					// device-independent units, not a star or Auto size.
					grid.ColumnDefinitions[1].Width = new GridLength(101);
					grid.ColumnDefinitions[7].Width = new GridLength(43);
					grid.ColumnDefinitions[9].Width = new GridLength(43);
					break;
				case UiType.GridDevCap:
					grid.HorizontalAlignment = HorizontalAlignment.Left;
					break;
			}
		}

		#endregion Format Text / Grid

		#region Help

		/// <summary>
		/// The Pelbedor skin uses a Help.chm in the application folder. The other skins take the
		/// help path from the resource map, using a separate key for the cloning product.
		/// </summary>
		public static string GetHelpPath()
		{
			// The skin is tested before the cloning flag, so a cloning product on this skin still
			// gets the Help.chm path next to the application.
			if (SkinSettingsAccess.IsAosUi) {
				return Logging.GetAppPath(true) + "\\Help.chm";
			}

			// The other two branches return whatever the resource map holds for their key. No file
			// path is built here.
			if (mBackupConfig.ConfigCloningSoftware) {
				return SkinSettingsAccess.resourceMap["StringAppHelpTransfer"];
			}

			return SkinSettingsAccess.resourceMap["StringAppHelp"];
		}

		/// <summary>
		/// Writes the body into mHelpMessage and the title into mHelpMessageHeader for the given
		/// page state. Many texts come from AppStrings, with '@' replaced by the product name or by
		/// a lowercase action word. A state without a case leaves the previous text in place. Any
		/// exception is caught and dropped, so a help failure can't stop the page change that
		/// called it.
		/// </summary>
		public static void GetHelpMessage(HelpStatePages help)
		{
			try {
				switch (help) {
					case HelpStatePages.IntroductionPage:
						// This state and a few others use literal English text instead of
						// AppStrings entries.
						mHelpMessage.Text = "Cloud backup protects your documents and data,\r\n" +
						                    "but can not protect you from hard drive crashes,\r\n" +
						                    "or if your operating system becomes corrupt.\r\n\r\n" +
						                    "To create a bootable backup of your system and\r\n" +
						                    "applications, click Next and select your backup drive.";
						mHelpMessageHeader.Text = "Cloud Complementing Backup";
						break;
					case HelpStatePages.StartPageClone:
						// The body depends on whether mMwbs reports an ISO folder. If it doesn't,
						// the Help_1_InitPage2_NoPe text is shown instead.
						if (mMwbs.IsIsoFolderAvailable) {
							mHelpMessage.Text = AppStrings.Help_1_InitPage2;
						} else {
							mHelpMessage.Text = AppStrings.Help_1_InitPage2_NoPe;
						}
						mHelpMessageHeader.Text = AppStrings.Help_1_InitPage1.Replace("@", SkinSettingsAccess.ProductName);
						break;
					case HelpStatePages.StartPageBackup:
						mHelpMessage.Text = AppStrings.Help_1_InitPage2_Backup;
						mHelpMessageHeader.Text = AppStrings.Help_1_InitPage1.Replace("@", SkinSettingsAccess.ProductName);
						break;
					case HelpStatePages.SystemOrVhdPage:
						mHelpMessage.Text = AppStrings.Help_1_InitPage2_SysOrVhd;
						mHelpMessageHeader.Text = AppStrings.Help_1_InitPage1.Replace("@", SkinSettingsAccess.ProductName);
						break;
					case HelpStatePages.TargetDevicePage:
						mHelpMessage.Text = AppStrings.Help_2_TargetPage2.Replace("@", SkinSettingsAccess.ProductName);
						mHelpMessageHeader.Text = AppStrings.Help_2_TargetPage1;
						break;
					case HelpStatePages.FlashDrivePage:
						mHelpMessage.Text = AppStrings.Help_12_FlashDrivePage2;
						mHelpMessageHeader.Text = AppStrings.Help_12_FlashDrivePage1;
						break;
					case HelpStatePages.FormatConfigPage:
						mHelpMessage.Text = AppStrings.Help_3_ConfigPage2;
						mHelpMessageHeader.Text = AppStrings.Help_3_ConfigPage1;
						break;
					case HelpStatePages.CloudResultsPage:
						mHelpMessage.Text = "Congratulations, your system backup will fit\r\n" +
						                    "on the selected target drive!";
						mHelpMessageHeader.Text = "Cloud Complementing Backup";
						break;
					case HelpStatePages.ConfirmationPage:
						// Example: on the cloning product, '@' becomes AppStrings.App_Transfer in
						// lower case. On any other product it becomes App_Backup in lower case.
						mHelpMessage.Text = ((mBackupConfig.ConfigCloningSoftware)
							? AppStrings.Help_4_ConfirmPage2.Replace("@", AppStrings.App_Transfer.ToLower())
							: AppStrings.Help_4_ConfirmPage2.Replace("@", AppStrings.App_Backup.ToLower()));
						mHelpMessageHeader.Text = AppStrings.Help_4_ConfirmPage1;
						break;
					case HelpStatePages.EncryptionPage:
						// Only Windows 7 with the Pelbedor skin shows the key message. Every other
						// combination gets the main tooltip text.
						mHelpMessage.Text = (OSVersionInfo.IsWin7 && SkinSettingsAccess.IsAosUi
							? AppStrings.Encrypt_Msg_Key
							: AppStrings.Encrypt_ToolTipMain);
						mHelpMessageHeader.Text = AppStrings.Encrypt_ToolTipMainHelp;
						break;
					case HelpStatePages.FormatInProcessPage:
						mHelpMessage.Text = AppStrings.Help_5_FormatPage2;
						mHelpMessageHeader.Text = AppStrings.Help_5_FormatPage1;
						break;
					case HelpStatePages.TransferInProgress:
						mHelpMessage.Text = AppStrings.Help_6_TransferPage2.Replace("@", SkinSettingsAccess.ProductName);
						mHelpMessageHeader.Text = AppStrings.Help_6_TransferPage1;
						break;
					case HelpStatePages.TransferComplete:
						mHelpMessage.Text = AppStrings.Help_7_ResultsPage2.Replace("@", SkinSettingsAccess.ProductName);
						mHelpMessageHeader.Text = AppStrings.Help_7_ResultsPage1;
						break;
					case HelpStatePages.LaunchOptionsPage:
						mHelpMessage.Text = AppStrings.Help_8_OptionsPage2;
						mHelpMessageHeader.Text = AppStrings.Help_8_OptionsPage1;
						break;
					case HelpStatePages.ExtraDataDrivePage:
						mHelpMessage.Text = "Creating a Data Vault will allow you to backup documents and\r\n" +
						                    "data in a separate drive on your backup device. You do this by\r\n" +
						                    "creating a data-only backup job and targeting the Data Vault\r\n" +
						                    "as the backup destination. You can also use this drive to store\r\n" +
						                    "other non-backup related data.\r\n\r\n" +
						                    "The contents of this drive will not get deleted when a full-system\r\n" +
						                    "backup launches.";
						mHelpMessageHeader.Text = "Creating a Data Vault";
						break;
					case HelpStatePages.SchedulerPage:
						mHelpMessage.Text = AppStrings.Help_9_SchedulerPage2;
						mHelpMessageHeader.Text = AppStrings.Help_9_SchedulerPage1;
						break;
					case HelpStatePages.FullSystemVhdPage:
						mHelpMessage.Text = "These options allow you to launch full-system backups to VHDs\r\n" +
						                    "on a recurring schedule. \r\n\r\n" +
						                    "Use the slider to indicate how much of the VHD host drive\r\n" +
						                    "you would like to dedicate to backup. When the space dedicated \r\n" +
						                    "to backups runs out, the backup process will fail unless you select \r\n" +
						                    "to purge the oldest VHD.";
						mHelpMessageHeader.Text = "Options for Scheduling Full-System VHD Backups";
						break;
					case HelpStatePages.ReduceTransferPage:
						mHelpMessage.Text = AppStrings.Help_10_ReduceTransferPage2;
						mHelpMessageHeader.Text = AppStrings.Help_10_ReduceTransferPage1;
						break;
					case HelpStatePages.VhdManagerPage:
						// Both operands are bools, so the non-short-circuit | evaluates both and
						// gives the same result as ||. The edit texts appear when a job is being
						// edited or ArgsIsLoadVhdManager is set.
						mHelpMessage.Text = (CtrlBackupJobList.mEdit | ArgsIsLoadVhdManager)
							? AppStrings.Help_11_VhdManagerPage2_Edit
							: AppStrings.Help_11_VhdManagerPage2;
						mHelpMessageHeader.Text = (CtrlBackupJobList.mEdit | ArgsIsLoadVhdManager)
							? AppStrings.Help_11_VhdManagerPage1_Edit
							: AppStrings.Help_11_VhdManagerPage1;
						break;
					case HelpStatePages.BackupJobManager:
						// The button list is built line by line. The Add Job line is left out on
						// the professional product and the Edit Schedule line on the survival
						// product. The Edit, Remove and Launch lines always appear. Example:
						// professional and not survival gives the intro, a blank line, Edit, Edit
						// Schedule, Remove, a blank line, then Launch.
						mHelpMessage.Text = AppStrings.Help_13_JobManagerPage2 + "\r\n"
						                    + ((mBackupConfig.ConfigProfessionalSoftware)
							                    ? ""
							                    : "\r\n" + AppStrings.Button_AddJob + " - " + AppStrings.Help_TT_JobManager_AddJob)
						                    + "\r\n" + AppStrings.Button_EditJob + " - " + AppStrings.Help_TT_JobManager_EditJob
						                    + ((BackupConfig.Instance.ConfigSurvivalSoftware)
							                    ? ""
							                    : "\r\n" + AppStrings.Button_EditSchedule + " - " + AppStrings.Help_TT_JobManager_EditSchedule)
						                    + "\r\n" + AppStrings.Button_RemoveJob + " - " + AppStrings.Help_TT_JobManager_RemoveJob
						                    + "\r\n\r\n" + AppStrings.Button_LaunchBackup + " - " + AppStrings.Help_TT_JobManager_LaunchBackup;

						// Setting Text replaces all inlines of a TextBlock. The red note therefore
						// has to be added after the Text assignment above, or it would be erased.
						if (!mBackupConfig.ConfigProfessionalSoftware) {
							var run = new Run("\r\n\r\nNote: You can only create one system and one VHD backup job.");
							run.Foreground = Brushes.Red;

							mHelpMessage.Inlines.Add(run);
						}

						mHelpMessageHeader.Text = AppStrings.Help_13_JobManagerPage1;
						break;

					// Unlisted states leave both the header and the message unchanged.
					default:
						break;
				}
			} catch (Exception) {
				// ignored
			}
		}

		#endregion Help

		#region PageChange

		/// <summary>
		/// A switch from each UiPage value to its Display method. Values without a case are
		/// ignored, and the current page stays shown.
		/// </summary>
		public void DisplayUiPage(UiPage page)
		{
			switch (page) {
				case UiPage.InstallPage:
					DisplayInstallPage();
					break;
				case UiPage.IntroductionPage:
					DisplayIntroductionPage();
					break;
				case UiPage.SystemOrVhdPage:
					DisplaySystemOrVhdPage();
					break;
				case UiPage.BootTargetPage:
					DisplayBootTargetPage();
					break;
				case UiPage.VhdManagerPage:
					DisplayVhdManagerPage();
					break;
				case UiPage.VhdRestorePage:
					DisplayVhdRestorePage();
					break;
				case UiPage.LaunchOptionsPage:
					DisplayLaunchOptionsPage();
					break;
				case UiPage.SchedulerPage:
					DisplaySchedulerPage();
					break;
				case UiPage.ReduceTransferPage:
					DisplayReduceTransferPage();
					break;
				case UiPage.FormatterPage:
					DisplayFormatterPage();
					break;
				case UiPage.CloudResultsPage:
					DisplayCloudResultsPage();
					break;
				case UiPage.ConfirmPage:
					DisplayConfirmPage();
					break;
				case UiPage.BackupInProgressPage:
					DisplayBackupInProgressPage();
					break;
				case UiPage.BackupResultsPage:
					DisplayBackupResultsPage();
					break;
				case UiPage.BackupJobListPage:
					DisplayBackupJobListPage();
					break;
				case UiPage.EncryptionPage:
					DisplayEncryptionPage();
					break;
				case UiPage.FullSystemSchedulerPage:
					DisplayFullSystemSchedulerPage();
					break;
				case UiPage.SysDataBackupPage:
					DisplaySysDataBackupPage();
					break;
				default:
					break;
			}
		}

		private void DisplayFullSystemSchedulerPage()
		{
			try {
				btnNext.Visibility = Visibility.Visible;
				btnBack.Visibility = Visibility.Visible;

				//Update HelpDetails
				GetHelpMessage(HelpStatePages.FullSystemVhdPage);
				//End Update Help

				TabItemFullSystem.IsSelected = true;

				// On the first visit both buttons are disabled before the control is built. This
				// method never enables them again, even on later visits.
				if (mFullSystemSchedulerPage == null) {
					btnNext.IsEnabled = false;
					btnBack.IsEnabled = false;
					mFullSystemSchedulerPage = new CtrlFullSystemScheduler();
					// Row 1 places the control in the second row of the tab's grid.
					Grid.SetRow(mFullSystemSchedulerPage, 1);
					FullSystemGrid.Children.Add(mFullSystemSchedulerPage);
					mAppLog.LogText("DisplayFullSystemSchedulerPage: mFullSystemSchedulerPage initialized");
				}

				// While a job from the job list is being edited, the binding switches the button
				// to its Done variant. The enum is stored as an int.
				if (CtrlBackupJobList.mEdit)
				{
					MainWindowBindingSettings.Instance.IsDoneButton = (int) DoneButtonType.DoneButton;
				}
			} catch (Exception _Err) {
				mAppLog.LogError("DisplayFullSystemSchedulerPage: Exception error=" + _Err.Message);
			}
		}

		private void DisplayEncryptionPage()
		{
			try {
				btnNext.Visibility = Visibility.Visible;
				btnBack.Visibility = Visibility.Visible;

				//Update HelpDetails
				GetHelpMessage(HelpStatePages.EncryptionPage);
				//End Update Help

				TabItemEncryption.IsSelected = true;

				// Unlike the full-system scheduler page, a repeat visit calls Initialize on the
				// existing control. The first visit relies on the constructor alone.
				if (mEncryptionPage == null) {
					mEncryptionPage = new CtrlEncryption();
					Grid.SetRow(mEncryptionPage, 1);
					EncryptionGrid.Children.Add(mEncryptionPage);
					mAppLog.LogText("DisplayEncryptionPage: mEncryptionPage initialized");
				} else {
					mEncryptionPage.Initialize();
				}

				if (CtrlBackupJobList.mEdit)
				{
					MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.DoneButton;
				}
			} catch (Exception _Err) {
				mAppLog.LogError("DisplayEncryptionPage: Exception error=" + _Err.Message);
			}
		}

		private void DisplayInstallPage()
		{
			// Can we find some boot destinations?
			if (mBackupConfig.ConfigWinPE && mBackupConfig.ConfigCloningSoftware) {
				VhdRepository.Instance.LoadVhds();
			}

			// The product flags are checked in this order: express, professional, cloning with
			// WinPE, cloning, secure boot, and otherwise backup. Example: a configuration with
			// both the professional and cloning flags shows the introduction page, because
			// professional is tested first.
			if (mBackupConfig.ConfigExpressSoftware) {
				DisplayBackupJobListPage();
			} else if (mBackupConfig.ConfigProfessionalSoftware) {
				DisplayIntroductionPage();
			} else if (mBackupConfig.ConfigCloningSoftware && mBackupConfig.ConfigWinPE) {
				// A system job is created before the boot target page is shown. That page is
				// reached through DisplayUiPage, not a direct call.
				mJobs.CreateSystemJob();
				DisplayUiPage(UiPage.BootTargetPage);

				// Should we disable the back button?
				if (ArgsIsInstallation) {
					btnBack.IsEnabled = false;
				}
			} else if (mBackupConfig.ConfigCloningSoftware) {
				DisplayInstallPageForCloningSoftware();
			} else if (mBackupConfig.ConfigSecureBootSoftware) {
				DisplayInstallPageForSecureSoftware();
			} else {
				DisplayInstallPageForBackupSoftware();
			}

			// This runs after every branch. The null check covers calls made before the boot
			// target page exists. When that page is set to create a WinPE flash drive, its
			// free-space timer is disposed here.
			if (mBootTargetPage != null && mBootTargetPage.CreateWinPeFlashDrive) {
				mBootTargetPage.mFlashFreeSpaceTimer.Dispose();
			}
		}

		private void DisplayIntroductionPage()
		{
			try {
				// Update HelpDetails
				GetHelpMessage(HelpStatePages.IntroductionPage);

				// Each start-style page shown here clears IsFormattingStarted as it is entered.
				MainWindowBindingSettings.Instance.IsFormattingStarted = false;

				// Set the tap item to select
				TabItemIntroduction.IsSelected = true;

				//Create the IntroductionPage opbject
				if (mIntroductionPage == null) {
					mIntroductionPage = new CtrlIntroduction();
					IntroductionGrid.Children.Add(mIntroductionPage);
					mAppLog.LogText("DisplayInstallPage: mIntroductionPage initialized");
				}
				// The flashing title is set again on every visit, not only at creation, with '@'
				// replaced by the product name.
				mIntroductionPage.mFlashingTextBinding.FlashingText = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);
				//Show the two buttons
				btnNext.Visibility = Visibility.Visible;
				btnBack.Visibility = Visibility.Visible;
				// Back is disabled because this is the entry page of the flow, and Next stays
				// available.
				btnBack.IsEnabled = false;
				btnNext.IsEnabled = true;

				// Unlike the editing case on other pages, this page always asks for the
				// ReturnToProduct variant of the Done button.
				MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.ReturnToProduct;
				TabItemIntroduction.IsSelected = true;
			} catch (Exception _Err) {
				mAppLog.LogError("DisplayIntroductionPage: Exception error=" + _Err.Message);
			}
		}

		private void DisplayCloudResultsPage()
		{
			try {
				// Update HelpDetails
				GetHelpMessage(HelpStatePages.CloudResultsPage);

				MainWindowBindingSettings.Instance.IsFormattingStarted = false;

				// Set the tap item to select
				TabItemCloudResults.IsSelected = true;

				//Create the CloudResultsPage object
				if (mCloudResultsPage == null) {
					mCloudResultsPage = new CtrlCloudResults();
					CloudResultsGrid.Children.Add(mCloudResultsPage);
					mAppLog.LogText("DisplayInstallPage: mCloudResultsPage initialized");
				}
				// The device details are refreshed on every visit, before the title is set. Unlike
				// the introduction page, Back stays enabled here.
				mCloudResultsPage.UpdateDeviceInfo();
				mCloudResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);
				//Show the two buttons
				btnNext.Visibility = Visibility.Visible;
				btnBack.Visibility = Visibility.Visible;
				btnBack.IsEnabled = true;
				btnNext.IsEnabled = true;
				MainWindowBindingSettings.Instance.IsDoneButton = (int)DoneButtonType.ReturnToProduct;
				TabItemCloudResults.IsSelected = true;
			} catch (Exception _Err) {
				mAppLog.LogError("DisplayCloudResultsPage: Exception error=" + _Err.Message);
			}
		}

		private void DisplayInstallPageForCloningSoftware()
		{
			try {
				// Update HelpDetails
				GetHelpMessage(HelpStatePages.StartPageClone);

				MainWindowBindingSettings.Instance.IsFormattingStarted = false;

				// Set the tap item to select
				TabItem1Install.IsSelected = true;

				//Create the InstallPage opbject
				if (mInstallPage == null) {
					mInstallPage = new CtrlInstall();
					Tab1Grid.Children.Add(mInstallPage);
					mAppLog.LogText("DisplayInstallPageForCloningSoftware: mInstallPage initialized");
				}
				// The install page sets its title through the same flashing-text binding as the
				// introduction page.
				mInstallPage.mFlashingTextBinding.FlashingText = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);
				// Both buttons are hidden but left enabled. Only their visibility stops them from
				// being used on this page.
				btnNext.Visibility = Visibility.Hidden;
				btnBack.Visibility = Visibility.Hidden;

				btnBack.IsEnabled = true;
				btnNext.IsEnabled = true;
			} catch (Exception _Err) {
				mAppLog.LogError("DisplayInstallPageForCloningSoftware: Exception error=" + _Err.Message);
			}
		}

		private void DisplayInstallPageForSecureSoftware()
		{
			try {
				// Update HelpDetails
				GetHelpMessage(HelpStatePages.StartPageClone);

				MainWindowBindingSettings.Instance.IsFormattingStarted = false;

				// Set the tap item to select
				TabItem1InstallSecure.IsSelected = true;

				//Create the InstallPage opbject
				if (mInstallSecurePage == null) {
					mInstallSecurePage = new CtrlSecure();
					InstallSecureGrid.Children.Add(mInstallSecurePage);
					mAppLog.LogText("DisplayInstallPageForSecureSoftware: mInstallPage initialized");
				}
				// The title goes straight into InstallCaption.Text, not through a flashing-text
				// binding like the other start pages.
				mInstallSecurePage.InstallCaption.Text = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);

				// The secure page hides navigation on the non-Pelbedor skin. Pelbedor shows both
				// buttons, with Back disabled because this is the first page.
				if (!SkinSettingsAccess.IsAosUi) {
					btnNext.Visibility = Visibility.Hidden;
					btnBack.Visibility = Visibility.Hidden;
					btnBack.IsEnabled = true;
				} else {
					btnNext.Visibility = Visibility.Visible;
					btnBack.Visibility = Visibility.Visible;
					btnBack.IsEnabled = false;
				}

				// Next is enabled on both skins. Only its visibility differs between them.
				btnNext.IsEnabled = true;
			} catch (Exception _Err) {
				mAppLog.LogError("DisplayInstallPageForSecureSoftware: Exception error=" + _Err.Message);
			}
		}

		#endregion PageChange
	}
}
