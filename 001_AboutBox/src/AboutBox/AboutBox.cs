/*
 * Builds and runs the About window: the constructor reads the skin settings and the backup
 * configuration, then sizes the window, picks button styles and captions, shows the trial state,
 * fills the acknowledgment text, loads the EULA file into the rich text box, and sets the data
 * contexts that the XAML bindings read. Event handlers drag the window, exit the process, start
 * trial activation or open web links, launch a helper program, switch the verbose-log flag in the
 * settings XML, and toggle the window between two heights. LanguageTextBlockSetter picks a font
 * code from the current culture, and OemColorConverter turns a binding parameter into a brush
 * taken from the skin's color map. The constructor's steps depend on order, because later branches
 * overwrite sizes and visibility set earlier.
 */
namespace AboutBox
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Documents;
    using System.Windows.Navigation;
    using System.Diagnostics;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Globalization;
    using System.Windows.Data;
    using BackupUtilities;
    using System.IO;
    using Alphaleonis.Win32.Filesystem;
    using System.Xml;
    using Shared;
    using File = Alphaleonis.Win32.Filesystem.File;
    using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

    /// <summary>
    /// MainWindow class.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Private Members

        /// <summary>MainWindow instance singleton.</summary>
        public static MainWindow Inst = null;

        /// <summary>
        /// Collapsed and expanded window heights; the constructor lowers or replaces both, and
        /// tbAcknowledgements_Click switches Height between whatever values they hold at that time.
        /// </summary>
        private double MinimumHeight = 430;
        private double MaximumHeight = 540;

        public bool mCodeEntered = false;

        /// <summary>
        /// Captured once for the class; every configuration flag read below comes from this one
        /// instance.
        /// </summary>
        private static BackupConfig mBackupConfig = BackupConfig.Instance;

        private static Logging mSetupLog
                        = new Logging(Logging.LogFile.Setup);

        #endregion

        #region ShowSysInfo Property

        /// <summary>
        /// Set in the constructor to the inverse of ConfigWinPE, so it is true on every build
        /// except WinPE.
        /// </summary>
        public bool ShowSysInfo
        {
            get { return (bool)GetValue(ShowSysInfoProperty); }
            set { this.SetValue(ShowSysInfoProperty, value); }
        }

        /// <summary>
        /// Registered with a default of false, so a binding sees false until the constructor
        /// assigns a value.
        /// </summary>
        public static readonly DependencyProperty ShowSysInfoProperty =
            DependencyProperty.Register("ShowSysInfo", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));


        #endregion

        #region ShowEula Property

        /// <summary>
        /// False only when ConfigSystemAnalyzer is set; the constructor sets it in every other
        /// case.
        /// </summary>
        public bool ShowEula
        {
            get { return (bool)GetValue(ShowEulaProperty); }
            set { this.SetValue(ShowEulaProperty, value); }
        }

        public static readonly DependencyProperty ShowEulaProperty =
            DependencyProperty.Register("ShowRegistration", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));


        #endregion

        #region ShowFade Property

        public bool ShowFade
        {
            get { return (bool)GetValue(ShowFadeProperty); }
            set { this.SetValue(ShowFadeProperty, value); }
        }

        public static readonly DependencyProperty ShowFadeProperty =
            DependencyProperty.Register("ShowFade", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));


        #endregion


        #region Constuctor

        /// <summary>
        /// Constuctor
        /// </summary>
        public MainWindow()
        {
            // Points the static reference at the window constructed most recently.
            Inst = this;

            InitializeComponent();

            // Must run before the IsAosUi, IsCbsUi, ProductName and resourceMap reads below,
            // because they all depend on the loaded skin settings.
            SkinSettingsAccess.ReadSettings();

            Height = MinimumHeight;
            
            if (mBackupConfig.ConfigCloningSoftware
                && SkinSettingsAccess.IsAosUi)
            {
                // Takes 43 from the current height and from both limits to make up for shrinking
                // Row4 to 6, for example 430 to 387 and 540 to 497.
                Height -= 43;
                MaximumHeight -= 43;
                MinimumHeight -= 43;
                Row4.Height = new GridLength(6);
                this.btnInfo.Style = this.FindResource("AOSButtonStyle") as Style;
                this.btnRegister.Style = this.FindResource("AOSButtonStyle") as Style;
                this.btnExit.Style = this.FindResource("AOSButtonStyle") as Style;
            }

            this.tbVersionHdr.Text = SkinSettingsAccess.IsCbsUi ? "Version:" : "Version:";


            // The "@" is replaced with the remaining day count, so 12 days gives "Trial: 12 Days
            // Remaining"; an expired trial shows the resource string instead.
            string trial = "Trial: @ Days Remaining";
            if (SoftwareTrial.IsTrial)
            {
                tbTrial.Text = SoftwareTrial.IsTrialExpired ? AboutBox.Resources.AboutBoxStrings.Trial_Expired
                                                                      : trial.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString());
            } else {
                tbTrial.Visibility = Visibility.Collapsed;
            }

            btnInfo.Visibility = (mBackupConfig.ConfigWinPE)
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            gridLicense.DataContext = this;
            // The system-analyzer layout runs after the cloning-software adjustment and replaces
            // both heights outright (237 and 345), and it is the only branch that also locks
            // MinHeight and MaxHeight.
            if (mBackupConfig.ConfigSystemAnalyzer)
            {
                ShowEula = false;
                MinimumHeight = 237;
                MaximumHeight = 345;
                Height = MinimumHeight;
                MinHeight = MinimumHeight;
                MaxHeight = MaximumHeight;
            }
            else
            {
                ShowEula = true;
            }
            // The relative path is resolved against the process working directory; the image's
            // bindings receive 2 when SiteInfo.ini is there and 1 when it is not.
            imgLicense.DataContext = (File.Exists("SiteInfo.ini")) ? 2 : 1;

            string acknowledgments = string.Empty;

            if (mBackupConfig.ConfigWinPE)
            {
                btnRegister.Visibility = Visibility.Collapsed;
            }

            // The branches below set only the button's Content, except the last, so a button
            // collapsed for WinPE above stays collapsed. A trial without a site license offers
            // activation, a non-executive edition offers an upgrade, and the executive edition
            // hides the button.
            if (SoftwareTrial.IsTrial && !SiteLicenseConfig.Instance.SiteLicenseEnabled)
            {
                btnRegister.Content = AboutBox.Resources.AboutBoxStrings.Trial_Activate;
            }
            else if (!mBackupConfig.ConfigExecutiveSoftware)
            {
                btnRegister.Content = AboutBox.Resources.AboutBoxStrings.Upgrade_Version;
            }
            else
            {
                btnRegister.Visibility = Visibility.Collapsed;
            }

            if (! SiteLicenseConfig.Instance.SiteLicenseEnabled)
            {
                imgLicense.Visibility = Visibility.Hidden;
                // Lets the text box use the space left by the hidden license image; with the
                // cloning-software row height of 6 this gives 111.
                richTextBox1.Height = 105 + Row4.Height.Value;
            }
            

            // Only the AOS skin gets the "Powered by" heading and two extra lines at the start of
            // the acknowledgments; other skins instead pull the acknowledgment block up by 12
            // units.
            if (SkinSettingsAccess.IsAosUi)
            {
                this.tbAcknowledgementsCBS1.Text = (SkinSettingsAccess.IsCbsUi)
                            ? SkinSettingsAccess.ProductName + " is Powered by:"
                            : SkinSettingsAccess.ProductFullName + " is Powered by:";

                acknowledgments += @"@ 2020 Northwind Utility Works, LLC" + "\r\n";
                acknowledgments += @"https://www.recovery-vendor.example" + "\r\n\r\n";
            }
            else
            {
                this.tbAcknowledgements.Margin = new Thickness(0, -12, 0, 0);
            }

            acknowledgments += @"AlphaVSS provided by" + "\r\n";
            acknowledgments += @"Copyright (c) 2008-2011 Martin Keller" + "\r\n\r\n";
            acknowledgments += @"AlphaFS provided by" + "\r\n";
            acknowledgments += @"Copyright (c) 2008-2012 Martin Keller, Oleg Simonov" + "\r\n\r\n";
            acknowledgments += @"SQLite provided by" + "\r\n";
            acknowledgments += @"Copyright (c) 2003-2004, Finisar Corporation, All rights reserved." + "\r\n\r\n";
            acknowledgments += @"Task Scheduler Managed Wrapper" + "\r\n";
            acknowledgments += @"Copyright (c) 2003-2010 Thomas Reed" + "\r\n\r\n";
            acknowledgments += @"hardcodet.net NotifyIcon for WPF" + "\r\n";
            acknowledgments += @"Copyright (c) 2009 Lukas Brand, http://www.notifyicon-author.example";

            tbAcknowledgements.Text = acknowledgments;

            this.tbCopyright.Text = SkinSettingsAccess.resourceMap["StringAboutBoxCopyright"];

            this.linkCompanyWebsite.NavigateUri = new Uri(SkinSettingsAccess.resourceMap["StringAboutBoxCompanyWebsite"]);
            this.tbCompanyWebsiteTxt.Text = SkinSettingsAccess.resourceMap["StringAboutBoxCompanyWebsite"];
            this.tbCompany.Text = SkinSettingsAccess.ProductPublisher;

            // tbVersion, gridLicense and imgLicense have their own DataContext set as local
            // values, so the window-level context assigned below does not replace theirs.
            tbVersion.DataContext = mBackupConfig;

            ShowSysInfo = !mBackupConfig.ConfigWinPE;

            LanguageTextBlockSetter languageTextBlockSetter
                            = new LanguageTextBlockSetter();

            // Elements without a DataContext of their own inherit this object, which exposes
            // FontType to the bindings.
            this.DataContext = languageTextBlockSetter;

            // The file extension here and the load format below both depend on ConfigWinPE and
            // must stay in step: ".txt" is loaded as plain text and ".rtf" as RTF.
            string embeddedFileExtension = (mBackupConfig.ConfigWinPE) ? ".txt" : ".rtf";

            // The AOS skin reads the EULA from the ja-JP subfolder of the application path; other
            // skins read it from the application folder itself.
            string eulaFilePath = SkinSettingsAccess.IsAosUi
                                        ? Logging.GetAppPath(true)
                                                + @"\ja-JP\" 
                                                + @"Eula" + embeddedFileExtension
                                        : Logging.GetAppPath(true)
                                                + @"\" 
                                                + @"Eula" + embeddedFileExtension;

            mSetupLog.LogError("MainWindow: Eula file path=" + eulaFilePath);

            // If the file is missing, the rich text box keeps whatever content the XAML gave it,
            // and nothing is logged beyond the path.
            if (File.Exists(eulaFilePath))
            {
                try
                {
                    mSetupLog.LogError("MainWindow: Eula file size="
                        + new FileInfo(eulaFilePath).Length.ToString("n0"));

                    // The range covers the whole document, so Load replaces all existing content
                    // instead of inserting into it.
                    System.Windows.Documents.TextRange range = new System.Windows.Documents.TextRange(
                    richTextBox1.Document.ContentStart, richTextBox1.Document.ContentEnd);

                    FileStream fStream = new FileStream(eulaFilePath, FileMode.Open, FileAccess.Read);

                    if (mBackupConfig.ConfigWinPE)
                    {
                        range.Load(fStream, DataFormats.Text);
                    }
                    else
                    {
                        range.Load(fStream, DataFormats.Rtf);
                    }
                    fStream.Close();

                    // A new range is taken because the content changed after loading; it applies
                    // Segoe UI over every loaded run, replacing any fonts set in the RTF.
                    new TextRange(richTextBox1.Document.ContentStart,
                                  richTextBox1.Document.ContentEnd).ApplyPropertyValue
                                                        (TextElement.FontFamilyProperty, "Segoe UI");
                }
                catch (Exception exError)
                {
                    // Any failure while reading the size, opening the file or parsing it is only
                    // logged; the window still opens with whatever the text box holds.
                    mSetupLog.LogError("MainWindow: Exception error=" + exError.Message);
                }
            }

        } // method

        #endregion


        #region Event Code

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the user move the window by holding the left mouse button anywhere on
            // it.
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process at once with code 0 instead of only closing the window.
            Environment.Exit(0);
        }

        private void btnWeb_Click(object sender, RoutedEventArgs e)
        {
            // In trial mode the activation program runs and the UI thread blocks in WaitForExit
            // until it ends. Outside trial mode the button only opens the skin's web link.
            if (SoftwareTrial.IsTrial)
            {
                Process process = new Process
                {
                    StartInfo = { FileName = "LicenseAgreement",
                                  WindowStyle = ProcessWindowStyle.Normal,
                                  Arguments = "/ACTIVATETRIAL"}
                };
                
                process.Start();
                process.WaitForExit();

                // Refreshes TrialCode before IsTrial is read again below; the check for a
                // completed activation relies on this order.
                SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;

                if (!SoftwareTrial.IsTrial)
                {
                    tbTrial.Visibility = Visibility.Collapsed;
                    btnRegister.Visibility = Visibility.Collapsed;
                    // Hiding both the trial text and the button after activation stops the user
                    // from starting activation a second time in this window.
                    MessageBox.Show("Your software is now activated!",
                                    SkinSettingsAccess.ProductName,
                                    MessageBoxButton.OK);
                }

            } else {
                Process.Start(SkinSettingsAccess.resourceMap["StringAboutBoxWebLink"]);
            }
        }


        private void btnSysInfo_Click(object sender, RoutedEventArgs e)
        {
            // Started without waiting, so the About window stays responsive while the helper runs.
            ProcessStartInfo si = new ProcessStartInfo
                        {
                            FileName = "MessageWindow.exe",
                            Arguments = "/AntiVirus"
                        };

            Process.Start(si);

            return;
        }



        private void tbAcknowledgements_Click(object sender, RoutedEventArgs e)
        {
            Height = (Math.Round(Height) == MinimumHeight) ? MaximumHeight : MinimumHeight;
        }

        private void btnLogging_Click(object sender, RoutedEventArgs e)
        {
            bool TurnLogOn = false;

            // Yes turns verbose logging on and No turns it off; either answer is written to the
            // file.
            if (MessageBox.Show(AboutBox.Resources.AboutBoxStrings.About_Logging, SkinSettingsAccess.ProductName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                TurnLogOn = true;
            }

            // When the settings file is missing, the choice is discarded without any message.
            if (File.Exists(Logging.GetSoftwareSettingsPath()))
            {
                XmlDocument xmlSoftwareSettings = null;
                try
                {
                    xmlSoftwareSettings = new XmlDocument();
                    xmlSoftwareSettings.Load(Logging.GetSoftwareSettingsPath());
                    // If the root has no "verboselog" child, the indexer returns null and the
                    // resulting exception is caught and logged.
                    xmlSoftwareSettings.DocumentElement["verboselog"].InnerText = ((TurnLogOn) ? "1" : "0");
                }
                catch (Exception ex)
                {
                    mSetupLog.LogError("btnLogging_Click: Exception error=" + ex.Message);
                }
                finally
                {
                    // The save runs whenever an XmlDocument object was created, whether or not the
                    // load and edit above succeeded.
                    if (xmlSoftwareSettings != null)
                    {
                        xmlSoftwareSettings.Save(Logging.GetSoftwareSettingsPath());
                    }
                }
            }

        }

        private void linkCompanyWebsite_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link through the shell's default handler; setting Handled keeps the
            // hyperlink from navigating by itself as well.
            Process.Start(e.Uri.ToString());
            e.Handled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion

    } // class


    /// <summary>
    /// Chooses a font code from the current culture's LCID and exposes it through FontType for the
    /// window's bindings.
    /// </summary>
    public class LanguageTextBlockSetter
    {

        #region Constructor

        public LanguageTextBlockSetter()
        {
            // Matches the numeric LCID against DialogLanguage values; any culture not listed,
            // including regional variants with other LCIDs, falls to the default branch.
            switch (CultureInfo.CurrentCulture.LCID)
            {
                case (int)DialogLanguage.English :
                {
                    // English on Windows XP, 32-bit or 64-bit, gets the Office_Outlook font code;
                    // English on later systems gets Segoe_UI.
                    if (OSVersionInfo.IsWinXp32or64)
                    {
                        FontType = (int)LanguageFont.Office_Outlook;
                    }
                    else
                    {
                        FontType = (int)LanguageFont.Segoe_UI;
                    }

                    break;
                }
                case (int)DialogLanguage.Japanese :
                    {
                        FontType = (int)LanguageFont.NotoSansJP;
                        break;
                    }
                default:
                    {
                        FontType = (int)LanguageFont.Segoe_UI;
                        break;
                    }
            }
        }

        #endregion


        #region Setter Properites

        /// <summary>
        /// Holds a LanguageFont value cast to int; the constructor assigns it on every path.
        /// </summary>
        public int FontType { get; set; }

        #endregion

    }

} // namespace

namespace Shared
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;

    #region Converter Classes

    /// <summary>
    /// OemColorConverter class
    /// </summary>
    [ValueConversion(typeof(String), typeof(String))]
    public class OemColorConverter : IValueConverter
    {

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public OemColorConverter()
        {
        }

        #endregion

        #region IValueConverter Members

        /// <summary>
        /// The bound value is ignored; only the parameter selects the color. "Primary1" through
        /// "Primary5" map to "ColorPrimary1" through "ColorPrimary5", every other listed name is
        /// used as its own key, and a null or unknown parameter falls back to "ColorPrimary1".
        /// BrushConverter parses strings such as "#FF0000" into a brush, and a parameter that is
        /// not a string throws InvalidCastException at the cast.
        /// </summary>
        public object Convert(
                object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = string.Empty;
            switch ((string)parameter)
            {
                case "Primary1":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
                case "Primary2":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorPrimary2"]);
                case "Primary3":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorPrimary3"]);
                case "Primary4":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorPrimary4"]);
                case "Primary5":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorPrimary5"]);
                case "ColorButtonForeground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonForeground"]);
                case "ColorButtonBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonBackground"]);
                case "ColorButtonBorder":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonBorder"]);
                case "ColorButtonOverBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonOverBackground"]);
                case "ColorButtonOverForeground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonOverForeground"]);
                case "ColorButtonAltBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonAltBackground"]);
                case "ColorButtonAltForeground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonAltForeground"]);
                case "ColorButtonAlt2Border":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonAlt2Border"]);
                case "ColorPopupBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorPopupBackground"]);
                case "ColorButtonRoundForeground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonRoundForeground"]);
                case "ColorButtonRoundBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorButtonRoundBackground"]);
                case "ColorRestoreBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorRestoreBackground"]);
                case "ColorRestoreViewBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorRestoreViewBackground"]);
                case "ColorRestoreHighlight":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorRestoreHighlight"]);
                case "ColorDataBrowserBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorDataBrowserBackground"]);
                case "ColorMainBorder":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorMainBorder"]);
                case "ColorLicenseLogoBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorLicenseLogoBackground"]);
                case "ColorCompanyForeground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorCompanyForeground"]);
                case "ColorFormatterSourceCaption":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorFormatterSourceCaption"]);
                case "ColorFormatterTargetCaption":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorFormatterTargetCaption"]);
                case "ColorLauncherBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorLauncherBackground"]);
                case "ColorLogoBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorLogoBackground"]);
                case "ColorMainBackground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorMainBackground"]);
                case "ColorTrialForeground":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorTrialForeground"]);
                case "ColorMessageBorder":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorMessageBorder"]);
                case "ColorTransferFlyover":
                    return new BrushConverter().ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorTransferFlyover"]);
                default:

                    return new System.Windows.Media.BrushConverter().
                                        ConvertFromString(text = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
            }
        }

        /// <summary>
        /// The conversion is one-way, so any binding that tries to write back through this
        /// converter throws.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }

    #endregion

} // namespace
