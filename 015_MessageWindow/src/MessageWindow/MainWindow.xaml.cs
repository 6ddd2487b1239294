namespace MessageWindow
{
	using System;
	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;

	using BackupUtilities;

	using MessageWindow.Resources;

	using Shared;

	/// <summary>
	/// Interaction logic for MainWindow.xaml: one screen per command line switch (see
	/// AppArguments). The trial screens only report the trial state; activation happens in
	/// LicenseAgreement.
	/// </summary>
	public partial class MainWindow : Window
	{
		#region Initialize Components

		public MainWindow()
		{
			this.InitializeComponent();
			// The skin converters ignore the bound value, but a binding needs a source.
			this.DataContext = mMode;
			this.Title = SkinSettingsAccess.ProductName;
			tbProduct.Text = SkinSettingsAccess.ProductName;
			mLog.LogText("MainWindow: Mode=" + mMode);

			switch (mMode)
			{
				case MessageMode.AntiVirus:
					pnlAntiVirus.Visibility = Visibility.Visible;
					// The folder BackupUtil.UpdateAntivirusExclusions excludes.
					tbAppFolder.Text = Logging.GetAppPath(true);
					break;
				case MessageMode.TrialExpired:
					pnlTrialExpired.Visibility = Visibility.Visible;
					SetCouponText(tbExpireCoupon);
					btnBuyNow.Visibility = Visibility.Visible;
					btnActivate.Visibility = Visibility.Visible;
					break;
				case MessageMode.BackupUpsell:
					SetUpsellText();
					ShowUpsellPage(0);
					break;
				case MessageMode.TrialBoot:
					pnlTrialBoot.Visibility = Visibility.Visible;
					btnRecoveryMedia.Visibility = Visibility.Visible;
					break;
				case MessageMode.SecureBoot:
					pnlSecureBoot.Visibility = Visibility.Visible;
					mSecureDrive = new SecureInternalDrive();
					chkDisableInternal.IsChecked = !BackupConfig.Instance.SecureInternalEnable;
					tbSecureDisabled.Visibility = BackupConfig.Instance.SecureInternalEnable ? Visibility.Collapsed : Visibility.Visible;
					break;
				default:
					pnlMonitor.Visibility = Visibility.Visible;
					btnShowTrayIcon.Visibility = Visibility.Visible;
					ShowWindowsHint();
					break;
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// The skin's coupon for this partner, e.g. "Use the coupon code TRIAL to get 20% off.";
		/// hidden when the skin has none.
		/// </summary>
		private static void SetCouponText(TextBlock textBlock)
		{
			if (SkinSettingsAccess.TrialCouponCode == string.Empty)
			{
				textBlock.Visibility = Visibility.Collapsed;
				return;
			}

			textBlock.Text = string.Format(MsgWinStrings.Trial_Purchase_Coupon, SkinSettingsAccess.TrialCouponCode, SkinSettingsAccess.TrialDiscount);
		}

		/// <summary>
		/// The settings program starts the upsell on installs both of the trial and of the full
		/// version (never under a site licence); the first page and the purchase footer differ.
		/// </summary>
		private void SetUpsellText()
		{
			if (SoftwareTrial.IsTrial && !SiteLicenseConfig.Instance.SiteLicenseEnabled)
			{
				tbUpsellHeader.Text = MsgWinStrings.Trial_Install_Header;
				tbUpsellDays.Text = MsgWinStrings.Trial_Tooltip_Header.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString());
				tbUpsellCap1.Text = MsgWinStrings.Trial_Install_Cap1;
				tbUpsellFeatures.Text = MsgWinStrings.Trial_Install_Features;
				lstUpsellFeatures.ItemsSource = new[] { MsgWinStrings.Trial_Install_Features1, MsgWinStrings.Trial_Install_Features2, MsgWinStrings.Trial_Install_Features3, MsgWinStrings.Trial_Install_Features4 };
				tbUpsellCap2.Text = MsgWinStrings.Trial_Install_Cap2;
				tbUpsellFooter.Text = MsgWinStrings.Trial_Purchase_Footer;
				SetCouponText(tbUpsellCoupon);
			}
			else
			{
				tbUpsellHeader.Text = MsgWinStrings.Upsell_Header;
				tbUpsellDays.Visibility = Visibility.Collapsed;
				tbUpsellCap1.Text = MsgWinStrings.Upsell_Cap1;
				tbUpsellFeatures.Text = MsgWinStrings.Upsell_Features;
				lstUpsellFeatures.ItemsSource = new[] { MsgWinStrings.Upsell_Features1, MsgWinStrings.Upsell_Features4 };
				tbUpsellCap2.Visibility = Visibility.Collapsed;
				tbUpsellFooter.Text = MsgWinStrings.Upsell_Purchase_Footer;
				tbUpsellCoupon.Visibility = Visibility.Collapsed;
			}

			lstUpsellBackup.ItemsSource = new[] { MsgWinStrings.Upsell_Backup_Features1, MsgWinStrings.Upsell_Backup_Features2, MsgWinStrings.Upsell_Backup_Features3, MsgWinStrings.Upsell_Backup_Features4 };
			lstUpgrade.ItemsSource = new[] { MsgWinStrings.Upgrade1, MsgWinStrings.Upgrade2, MsgWinStrings.Upgrade3, MsgWinStrings.Upgrade4, MsgWinStrings.Upgrade5, MsgWinStrings.Upgrade6, MsgWinStrings.Upgrade7 };
		}

		/// <summary>
		/// Pages 0 to 2; Back from the second, Next up to the last, Buy now on the last. OK closes
		/// on any page.
		/// </summary>
		private void ShowUpsellPage(int page)
		{
			mUpsellPage = page;
			pnlUpsell1.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
			pnlUpsell2.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
			pnlUpsell3.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
			btnBack.Visibility = page > 0 ? Visibility.Visible : Visibility.Collapsed;
			btnNext.Visibility = page < 2 ? Visibility.Visible : Visibility.Collapsed;
			btnBuyNow.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Where the program's shortcuts are: the Windows 7 Start menu, or search and apps on
		/// Windows 8. Other versions get no hint.
		/// </summary>
		private void ShowWindowsHint()
		{
			if (OSVersionInfo.IsWin7)
			{
				bdrWin7.Visibility = Visibility.Visible;
				tbWin7Path.Text = MsgWinStrings.Win7_StartMenu + " > " + SkinSettingsAccess.ProductName;
				lstWin7.ItemsSource = new[] { MsgWinStrings.Win7_LaunchMonitor, MsgWinStrings.Win7_RestartEngine, MsgWinStrings.Win7_RecoveryMedia, MsgWinStrings.Win7_Uninstall };
			}
			else if (OSVersionInfo.IsWin8)
			{
				tbWin8Path.Visibility = Visibility.Visible;
				tbWin8Path.Text = MsgWinStrings.Win8_Search + " > " + MsgWinStrings.Win8_Apps + " > " + SkinSettingsAccess.ProductName;
			}
		}

		#endregion

		#region Events

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			ShowUpsellPage(mUpsellPage + 1);
		}

		private void btnBack_Click(object sender, RoutedEventArgs e)
		{
			ShowUpsellPage(mUpsellPage - 1);
		}

		private void btnBuyNow_Click(object sender, RoutedEventArgs e)
		{
			if (SkinSettingsAccess.TrialActivateLink != string.Empty)
			{
				Process.Start(SkinSettingsAccess.TrialActivateLink);
			}
		}

		/// <summary>
		/// Activation runs in LicenseAgreement, as from the About box; the window closes only if
		/// the stored code afterwards is no longer a trial code.
		/// </summary>
		private void btnActivate_Click(object sender, RoutedEventArgs e)
		{
			Process process = new Process
			{
				StartInfo = { FileName = "LicenseAgreement", WindowStyle = ProcessWindowStyle.Normal, Arguments = "/ACTIVATETRIAL" }
			};

			process.Start();
			process.WaitForExit();

			SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
			mLog.LogText("btnActivate_Click: IsTrial=" + SoftwareTrial.IsTrial);

			if (!SoftwareTrial.IsTrial)
			{
				this.Close();
			}
		}

		private void btnRecoveryMedia_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("FlashDriveInstaller.exe");
		}

		/// <summary>
		/// Opens the Windows notification area icon settings, where the monitor's icon can be set
		/// to always show.
		/// </summary>
		private void btnShowTrayIcon_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("explorer.exe", "shell:::{05d7b0f4-2121-4eff-bf6b-ed3f69b894d9}");
		}

		/// <summary>
		/// Asks the server to lock (checked) or unlock the secure internal drive recorded at
		/// install; SecureInternalDrive shows the result and stores the new state when the server replies OK.
		/// </summary>
		private void chkDisableInternal_Click(object sender, RoutedEventArgs e)
		{
			mSecureDrive.EnableDriveAccess(chkDisableInternal.IsChecked == true, BackupConfig.Instance.SecureInternalId);
		}

		#endregion

		#region Data Declarations

		public static Logging mLog = new Logging(Logging.LogFile.MessageWindow);
		private static MessageMode mMode = AppArguments.GetMode(Environment.GetCommandLineArgs());
		private SecureInternalDrive mSecureDrive;
		private int mUpsellPage;

		#endregion
	}
}
