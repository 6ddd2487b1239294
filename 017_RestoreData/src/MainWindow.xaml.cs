/*
 * Hosts the main WPF window and its message handling. The constructor stops the process at once on
 * an expired trial; otherwise it sets up configuration, logging, the job and device repositories
 * and two pipe clients, then loads the XAML with the window itself as DataContext. Skin-dependent
 * helpers choose margins, brushes, grid widths, button styles and the help file from
 * SkinSettingsAccess.IsAosUi. MessageReceived switches on a message's first byte and decodes the
 * payload with GetServerMessage where needed. It then passes the result through the dispatcher to
 * the control held in DirectorySelectorController.mCurrentControl, while static members reach the
 * window through Instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Threading;

using BackupSettings.DataAccess;
using BackupSettings.Model;
using RestoreData.Resources;
using RestoreData.TreeBrowser;
using RestoreData.TreeBrowser.Controllers;
using RestoreData.TreeBrowser.Views;

using BackupUtilities;
using Shared;
using MessageType = PipeServer.MessageFlag;

namespace RestoreData
{
    public partial class MainWindow : Window
    {
        #region enums

        /// <summary>
        /// Selects the header and message that GetHelpMessage writes. StartPageClone and
        /// VhdManagerPage have no case there, so requesting them leaves the current help text
        /// unchanged.
        /// </summary>
        public enum HelpStatePages
        {
            IntroductionPage,
            StartPageClone,
            StartPageBackup,
            TargetDevicePage,
            FlashDrivePage,
            VhdManagerPage,
            LaunchOptionsPage,
            SchedulerPage,
            ReduceTransferPage,
            FormatConfigPage,
            CloudResultsPage,
            ConfirmationPage,
            FormatInProcessPage,
            TransferInProgress,
            TransferComplete,
            BackupJobManager,
            EncryptionPage
        };

        /// <summary>
        /// Selects a formatting choice in FormatText, FormatGrid and GetButtonStyle. Each method
        /// acts only on the values it has a case for under the active skin; for any other value it
        /// leaves the target unchanged or returns null.
        /// </summary>
        public enum UiType
        {
            None,
            Next,
            Back,
            Help,
            GridHelp, 
            GridDevCap,
            TrnMain,
            TrnFlyover,
            MainCaption,
            SmallCaption,
            Header,
            HeaderDark,
            Normal,
            NormalSmall,
            NormalVerySmall,
            NormalTiny,
            NormalLarge
        };
        #endregion

        #region data members

        /// <summary>
        /// Shared configuration singleton. The help text reads it, and the auto-unlock pipe reply
        /// writes BitLockerAutoUnlock on it.
        /// </summary>
        public BackupConfig mBackupConfig;
        public Logging mAppLog;
        /// <summary>
        /// Two pipe clients, one created with Service access and one with Restore access. The
        /// constructor wires both of them to the same MessageReceived handler.
        /// </summary>
        public PipeClient mServicePipe;
        public PipeClient mClientPipe;
        /// <summary>
        /// Singleton job repository; the constructor treats an mSystemJobIndex of -1 as meaning
        /// there is no system job.
        /// </summary>
        public BackupJobRepository mJobs;
        BackupJobs mJob;
        /// <summary>
        /// The constructor replaces this repository more than once, while the DeviceChange handler
        /// and BrowserUpdateDriveList reload its _devices list in place.
        /// </summary>
        public DeviceRepository devices;
        /// <summary>
        /// Target and source device pointers taken from the repository. The DeviceChange handler
        /// refreshes mDevice, but BrowserUpdateDriveList does not.
        /// </summary>
        public Devices mDevice;
        public Devices mSourceDevice;

        public bool mIsEdit = true;
        /// <summary>
        /// An ObservableCollection raises collection-change notifications, so a bound items control
        /// follows additions and removals.
        /// </summary>
        public ObservableCollection<JobTargetItem> JobTabs = new ObservableCollection<JobTargetItem>();
        /// <summary>
        /// Set to false as the last step of the constructor.
        /// </summary>
        public bool mReset;

        /// <summary>
        /// GetHelpMessage writes into these two fields, so they must hold TextBlocks before help is
        /// requested. If one is null, that method stops at its first write and swallows the
        /// exception.
        /// </summary>
        public TextBlock mHelpMessage;
        public TextBlock mHelpMessageHeader;

        public bool mAutolaunchInitialState;
        public bool mRealtimeInitialState;
        public bool mShutdownInitialState;

        /// <summary>
        /// Each field registers a bool dependency property owned by MainWindow, named after the CLR
        /// property below and defaulting to false. DataContext is the window itself, so XAML can
        /// bind to these properties by name.
        /// </summary>
        public readonly DependencyProperty IsTrialSoftwareProperty =
            DependencyProperty.Register("IsTrialSoftware", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

        public readonly DependencyProperty IsTargetRemovableProperty =
            DependencyProperty.Register("IsTargetRemovable", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

        public readonly DependencyProperty IsBackupItemsCheckedProperty =
            DependencyProperty.Register("IsBackupItemsChecked", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

        public readonly DependencyProperty IsSourceItemsCheckedProperty =
            DependencyProperty.Register("IsSourceItemsChecked", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

        public readonly DependencyProperty IsTrialSoftwareBrowserProperty =
            DependencyProperty.Register("IsTrialSoftwareBrowser", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

        public int mTabCounter = 0;

        /// <summary>
        /// Backing value for Result; btnCancel_Click sets it to zero.
        /// </summary>
        private int _returnCode = 0;
        /// <summary>
        /// The constructor sets this field, and Instance exposes it to the static GetHelpMessage
        /// and to the dispatcher delegates in MessageReceived. If more than one window is
        /// constructed, it refers to the newest one.
        /// </summary>
        private static MainWindow Inst = null;

        #endregion

        #region member methods
        /// <summary>
        /// Every step after the trial check runs only on a trial that has not expired. If the
        /// job-target lookup or the current-job read fails, the error is logged and the window is
        /// still built.
        /// </summary>
        public MainWindow(string args)
        {
            // On an expired trial, MessageWindow.exe is started from the application folder with
            // /TrialExpired, and the process exits with code 1. Nothing below runs and no window
            // appears.
            if (SoftwareTrial.IsTrialExpired)
            {
                Process p = new Process();
                p.StartInfo.FileName = Logging.GetAppPath(false) + "\\MessageWindow.exe";
                p.StartInfo.Arguments = "/TrialExpired";
                p.Start();
                Environment.Exit(1);
                return;
            }

            BackupUtil.SetProcessBackupPrivileges();

            Inst = this;

            mBackupConfig = BackupConfig.Instance;
            mAppLog = new Logging(Logging.LogFile.RestoreData); 
            mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.RestoreData);
            mClientPipe = new PipeClient(PipeAccess.Restore, Logging.LogFile.RestoreData);
            mJobs = BackupJobRepository.Instance;
            mJob = null;

            // mDevice and mSourceDevice come from this first repository. The repository built a
            // few lines below replaces mDevice only when the system-job branch runs, and it never
            // replaces mSourceDevice.
            devices = new DeviceRepository(mAppLog);
            mDevice = devices.mTargetDevicePtr;
            mSourceDevice = devices.mSourceDevicePtr;

            // Both pipes share one handler, so only the flag in a message's first byte decides how
            // it is handled, never which pipe delivered it.
            mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);
            mClientPipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);

            if (Logging.IsDetailedLogging)
            {
                mAppLog.LogVersion();
            }

            // Runs before GetTitle reads SkinSettingsAccess.ProductName further down.
            SkinSettingsAccess.ReadSettings();

            devices = new DeviceRepository(mAppLog);
            // Jobs are loaded before devices.ConvertJobItemsFromStringsToLetters runs. The
            // DeviceChange handler and BrowserUpdateDriveList use the same order.
            mJobs.LoadBackupJobs();
            devices.ConvertJobItemsFromStringsToLetters();
            mAppLog.LogText("MainWindow: Load Backup Jobs OK");

            // With no target device but a system job present, the job's target signature is
            // applied, then the repository is rebuilt so that mTargetDevicePtr reflects it. Its
            // logger is shared by every repository, so it gets this window's.
            if (mDevice == null && mJobs.mSystemJobIndex != -1)
            {
                try
                {
                    // If the system job index falls outside mJobs, this throws. The catch logs the
                    // error, mDevice stays null and the window still opens.
                    String target = mJobs.mJobs[mJobs.mSystemJobIndex].TargetSignature;
                    devices.FlushSelectionDevice(string.Empty, target);
                    devices = new DeviceRepository(mAppLog);
                    mDevice = devices.mTargetDevicePtr;
                }
                catch (Exception excep)
                {
                    mAppLog.LogError("MainWindow: Load backup drive exception error=" + excep.Message);
                }
            }

            // The views' controllers register with the mediator's first (and only) list.
            new Mediator().AddInstance();

            InitializeComponent();

            // Bindings in the XAML resolve against this window, including the dependency
            // properties declared above.
            this.DataContext = this;

            // The title depends on the trial state and remaining days, but it is computed only
            // once here and does not change while the window stays open.
            Title = GetTitle();

            try
            {
                // Reads the current job after the jobs were loaded above. An exception is logged
                // and leaves mJob at the null assigned earlier.
                mJob = BackupJobRepository.Instance.mCurrentJob;
            }
            catch (System.Exception excep)
            {
                mAppLog.LogError("MainWindow: Exception error=" + excep.Message);
            }

            mReset = false;
        }

        /// <summary>
        /// Maximizes the window only after its content has rendered once.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// On a trial, every @ in the header string is replaced by the remaining day count. For
        /// example, with 12 days left, a header "x @ y" gives the title "ProductName: x 12 y".
        /// Outside a trial the title is just ProductName.
        /// </summary>
        public String GetTitle()
        {
            if (IsTrialSoftware)
                return SkinSettingsAccess.ProductName + ": " +
                AppStrings.Trial_Tooltip_Header.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString());
            return SkinSettingsAccess.ProductName;
        }

        /// <summary>
        /// The getter reads SoftwareTrial.IsTrial on every call and ignores the dependency
        /// property, while the setter writes only the dependency property. A value set here
        /// therefore reaches bindings on IsTrialSoftwareProperty but never this getter.
        /// </summary>
        public bool IsTrialSoftware
        {
            get { return SoftwareTrial.IsTrial; }
            set { SetValue(IsTrialSoftwareProperty, value); }
        }

        public bool IsTargetRemovable
        {
            get { return (bool)GetValue(IsTargetRemovableProperty); }
            set { SetValue(IsTargetRemovableProperty, value); }
        }

        public bool IsBackupItemsChecked
        {
            get { return (bool)GetValue(IsBackupItemsCheckedProperty); }
            set { SetValue(IsBackupItemsCheckedProperty, value); }
        }

        public bool IsSourceItemsChecked
        {
            get { return (bool)GetValue(IsSourceItemsCheckedProperty); }
            set { SetValue(IsSourceItemsCheckedProperty, value); }
        }

        public bool IsTrialSoftwareBrowser
        {
            get { return (bool)GetValue(IsTrialSoftwareBrowserProperty); }
            set { SetValue(IsTrialSoftwareBrowserProperty, value); }
        }

        /// <summary>
        /// Copies the trial flag into its dependency property for bindings, then picks the initial
        /// target device and source item.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IsTrialSoftwareBrowser = SoftwareTrial.IsTrial;

            SetInitialBackupTarget();
        }

        /// <summary>
        /// Picks the second selector entry when there is more than one, otherwise the first. For
        /// example, a count of 3 gives index 1, and a count of 1 or 0 gives index 0. Both
        /// notifications go through the mediator to whatever colleagues registered those names. Any
        /// exception is swallowed so that loading continues.
        /// </summary>
        private void SetInitialBackupTarget()
        {
            try
            {
                int index = TargetSelectorController.mSelectorCount > 1 ? 1 : 0;
                Mediator.NotifyColleagues("selectTargetDevice", index);
                Mediator.NotifyColleagues("setSourceItem", 0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only Next and Back change anything; every other UiType leaves the margin unchanged.
        /// Under the Aos skin, Next gets a 20 right margin and Back a 20 left margin. Under the
        /// other skin, both just shift up by 3.
        /// </summary>
        public void FormatText(ref TextBlock text, UiType type)
        {
            if (SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {
                    case UiType.Next:
                        text.Margin = new Thickness(0, -3, 20, 0);
                        break;
                    case UiType.Back:
                        text.Margin = new Thickness(20, -3, 0, 0);
                        break;
                }
            }
            else
            {
                switch (type)
                {
                    case UiType.Next:
                        text.Margin = new Thickness(0, -3, 0, 0);
                        break;
                    case UiType.Back:
                        text.Margin = new Thickness(0, -3, 0, 0);
                        break;
                }
            }
        }

        /// <summary>
        /// Each call sets font size, margin, alignment and new stroke and fill brushes by skin.
        /// Under the non-Aos skin, Next, Back and Header have no case and leave the text unchanged.
        /// Types with no case under either skin are ignored.
        /// </summary>
        public void FormatText(ref BackupSettings.OutlinedTextBlock text, UiType type)
        {
            if (SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {
                    case UiType.Next:
                        text.Margin = new Thickness(0, 0, 0, 5);
                        break;
                    case UiType.Back:
                        text.Margin = new Thickness(0, 0, 0, 5);
                        break;
                    case UiType.MainCaption:
                        text.FontSize = 28;
                        text.Margin = new Thickness(0, 15, 0, 0);
                        text.Stroke = new SolidColorBrush(Colors.Black);
                        text.Fill = new SolidColorBrush(Colors.Black);
                        text.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        break;
                    case UiType.SmallCaption:
                        text.FontSize = 23;
                        text.Margin = new Thickness(0, 13, 0, 0);
                        text.Stroke = new SolidColorBrush(Colors.Black);
                        text.Fill = new SolidColorBrush(Colors.Black);
                        text.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        break;
                    case UiType.Header:
                        text.Stroke = new SolidColorBrush(Colors.White);
                        text.Fill = new SolidColorBrush(Colors.White);
                        text.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        break;
                    case UiType.HeaderDark:
                        text.Stroke = new SolidColorBrush(Colors.White);
                        text.Fill = new SolidColorBrush(Colors.Black);
                        break;
                }
            }
            else
            {
                switch (type)
                {
                    case UiType.MainCaption:
                        text.FontSize = 20;
                        // BrushConverter parses the #RRGGBB string into a new brush on each call.
                        // The cast succeeds because such a string converts to a SolidColorBrush.
                        text.Stroke = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE66D");
                        text.Fill = new SolidColorBrush(Colors.White);
                        text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        text.Margin = new Thickness(25, 5, 0, 0);
                        break;
                    case UiType.SmallCaption:
                        text.FontSize = 18;
                        text.Stroke = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE66D");
                        text.Fill = new SolidColorBrush(Colors.White);
                        text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        text.Margin = new Thickness(25, 5, 0, 0);
                        break;
                    case UiType.HeaderDark:
                        text.Stroke = (SolidColorBrush)new BrushConverter().ConvertFrom("#000000");
                        text.StrokeThickness = 0.3;
                        text.Fill = new SolidColorBrush(Colors.White);
                        break;
                }
            }
        }

        /// <summary>
        /// GridHelp indexes column definitions 1, 7 and 9, so the grid needs at least ten columns
        /// or the indexer throws. The Aos skin sets widths 191, 88 and 88; the other skin sets 101,
        /// 43 and 43. GridDevCap only changes horizontal alignment.
        /// </summary>
        public void FormatGrid(ref Grid grid, UiType type)
        {
            if (SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {
                    case UiType.GridHelp:
                        grid.ColumnDefinitions[1].Width = new GridLength(191);
                        grid.ColumnDefinitions[7].Width = new GridLength(88);
                        grid.ColumnDefinitions[9].Width = new GridLength(88);
                        break;
                    case UiType.GridDevCap:
                        grid.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        break;
                }
            }
            else
            {
                switch (type)
                {
                    case UiType.GridHelp:
                        grid.ColumnDefinitions[1].Width = new GridLength(101);
                        grid.ColumnDefinitions[7].Width = new GridLength(43);
                        grid.ColumnDefinitions[9].Width = new GridLength(43);
                        break;
                    case UiType.GridDevCap:
                        grid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        break;
                }
            }
        }

        /// <summary>
        /// Under the Aos skin, each of ten button types maps to its own resource key. Under the
        /// other skin, eight types share GlassButton2 and Help and TrnFlyover use GlassButton. Any
        /// other type falls through to null. FindResource throws if a key is not found, and "as
        /// Style" yields null if the resource is not a Style.
        /// </summary>
        public Style GetButtonStyle(UiType type)
        {
            if (SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {
                    case UiType.Next:
                        return FindResource("NormalButtonNext") as Style;
                    case UiType.Back:
                        return FindResource("NormalButtonBack") as Style;
                    case UiType.Help:
                        return FindResource("NormalHelp") as Style;
                    case UiType.TrnMain:
                        return FindResource("NormalMainTrn") as Style;
                    case UiType.TrnFlyover:
                        return FindResource("NormalMainTrnFlyover") as Style;
                    case UiType.Normal:
                        return FindResource("NormalButton") as Style;
                    case UiType.NormalSmall:
                        return FindResource("NormalButtonSmall") as Style;
                    case UiType.NormalVerySmall:
                        return FindResource("NormalButtonVerySmall") as Style;
                    case UiType.NormalTiny:
                        return FindResource("NormalButtonTiny") as Style;
                    case UiType.NormalLarge:
                        return FindResource("NormalButtonLarge") as Style;
                }
            }
            else
            {
                switch (type)
                {
                    case UiType.Next:
                    case UiType.Back:
                    case UiType.TrnMain:
                    case UiType.Normal:
                    case UiType.NormalSmall:
                    case UiType.NormalVerySmall:
                    case UiType.NormalTiny:
                    case UiType.NormalLarge:
                        return FindResource("GlassButton2") as Style;
                    case UiType.Help:
                    case UiType.TrnFlyover:
                        return FindResource("GlassButton") as Style;
                }
            }

            // should not get here

            return null;
        }

        /// <summary>
        /// Builds the help file path by joining the application path and the file name with a
        /// backslash: Help.chm under the Aos skin, otherwise Help.pdf.
        /// </summary>
        public static string GetHelpPath()
        {
            string result = SkinSettingsAccess.IsAosUi ? "Help.chm" : "Help.pdf";
            return Logging.GetAppPath(true) + @"\" + result;
        }

        /// <summary>
        /// Writes a header and a message for the page into the TextBlocks held by Instance,
        /// replacing @ with the product name where a string uses it. Any exception is swallowed,
        /// including one from a null Instance or from unset help TextBlocks, and the text already
        /// shown stays.
        /// </summary>
        public static void GetHelpMessage(HelpStatePages help)
        {
            try
            {
                switch (help)
                {
                    case HelpStatePages.IntroductionPage:
                        Instance.mHelpMessage.Text =
                            "Cloud backup protects your documents and data,\r\n" +
                            "but can not protect you from hard drive crashes,\r\n" +
                            "or if your operating system becomes corrupt.\r\n\r\n" +
                            "To create a bootable backup of your system and\r\n" +
                            "applications, click Next and select your backup drive.";
                        Instance.mHelpMessageHeader.Text = "Cloud Complementing Backup";
                        break;
                    case HelpStatePages.StartPageBackup:
                        Instance.mHelpMessage.Text = AppStrings.Help_1_InitPage2_Backup;
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_1_InitPage1.Replace("@", SkinSettingsAccess.ProductName);
                        break;
                    case HelpStatePages.TargetDevicePage:
                        Instance.mHelpMessage.Text = AppStrings.Help_2_TargetPage2.Replace("@", SkinSettingsAccess.ProductName);
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_2_TargetPage1;
                        break;
                    case HelpStatePages.FlashDrivePage:
                        Instance.mHelpMessage.Text = AppStrings.Help_12_FlashDrivePage2;
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_12_FlashDrivePage1;
                        break;
                    case HelpStatePages.FormatConfigPage:
                        Instance.mHelpMessage.Text = AppStrings.Help_3_ConfigPage2;
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_3_ConfigPage1;
                        break;
                    case HelpStatePages.CloudResultsPage:
                        Instance.mHelpMessage.Text =
                            "Congratulations, your system backup will fit\r\n" +
                            "on the selected target drive!";
                        Instance.mHelpMessageHeader.Text = "Cloud Complementing Backup";
                        break;
                    case HelpStatePages.ConfirmationPage:
                        // The @ in the confirmation text becomes the lower-cased transfer word
                        // when ConfigCloningSoftware is set, and the lower-cased backup word
                        // otherwise.
                        Instance.mHelpMessage.Text = Instance.mBackupConfig.ConfigCloningSoftware ?
                            AppStrings.Help_4_ConfirmPage2.Replace("@", AppStrings.App_Transfer.ToLower()) :
                            AppStrings.Help_4_ConfirmPage2.Replace("@", AppStrings.App_Backup.ToLower());
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_4_ConfirmPage1;
                        break;
                    case HelpStatePages.EncryptionPage:
                        // The Windows 7 key message is used only when the system is Windows 7 and
                        // the Aos skin is active; in every other case the main encryption tooltip
                        // text is used.
                        Instance.mHelpMessage.Text =
                            OSVersionInfo.IsWin7 && SkinSettingsAccess.IsAosUi ?
                            AppStrings.Encrypt_Msg_Key_Win7 : AppStrings.Encrypt_ToolTipMain;
                        Instance.mHelpMessageHeader.Text = AppStrings.Encrypt_ToolTipMainHelp;
                        break;
                    case HelpStatePages.FormatInProcessPage:
                        Instance.mHelpMessage.Text = AppStrings.Help_5_FormatPage2;
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_5_FormatPage1;
                        break;
                    case HelpStatePages.TransferInProgress:
                        Instance.mHelpMessage.Text = AppStrings.Help_6_TransferPage2.Replace("@", SkinSettingsAccess.ProductName);
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_6_TransferPage1;
                        break;
                    case HelpStatePages.TransferComplete:
                        Instance.mHelpMessage.Text = AppStrings.Help_7_ResultsPage2.Replace("@", SkinSettingsAccess.ProductName);
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_7_ResultsPage1;
                        break;
                    case HelpStatePages.LaunchOptionsPage:
                        Instance.mHelpMessage.Text = AppStrings.Help_8_OptionsPage2;
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_8_OptionsPage1;
                        break;
                    case HelpStatePages.SchedulerPage:
                        Instance.mHelpMessage.Text = AppStrings.Help_9_SchedulerPage2;
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_9_SchedulerPage1;
                        break;
                    case HelpStatePages.ReduceTransferPage:
                        Instance.mHelpMessage.Text = AppStrings.Help_10_ReduceTransferPage2;
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_10_ReduceTransferPage1;
                        break;
                    case HelpStatePages.BackupJobManager:
                        // Builds one message of button descriptions separated by line breaks. The
                        // Edit Schedule line is left out when ConfigSurvivalSoftware is set.
                        Instance.mHelpMessage.Text = AppStrings.Help_13_JobManagerPage2 +
                            "\r\n\r\n" +
                            AppStrings.Button_AddJob + " - " + AppStrings.Help_TT_JobManager_AddJob + "\r\n" +
                            AppStrings.Button_EditJob + " - " + AppStrings.Help_TT_JobManager_EditJob +
                            (BackupConfig.Instance.ConfigSurvivalSoftware ? "" : "\r\n" + AppStrings.Button_EditSchedule + " - " + AppStrings.Help_TT_JobManager_EditSchedule) +
                            "\r\n" + AppStrings.Button_RemoveJob + " - " + AppStrings.Help_TT_JobManager_RemoveJob +
                            "\r\n\r\n" + AppStrings.Button_LaunchBackup + " - " + AppStrings.Help_TT_JobManager_LaunchBackup;
                        Instance.mHelpMessageHeader.Text = AppStrings.Help_13_JobManagerPage1;
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Setting DialogResult to false needs a window opened with ShowDialog; WPF then closes the
        /// window.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = -0;
            DialogResult = false;
        }

        /// <summary>
        /// Handles each message by its first byte, the flag; any flag without a branch here is
        /// ignored. Most branches log the flag and queue UI work with BeginInvoke at
        /// ApplicationIdle, so this method returns without waiting. DeviceChange instead uses a
        /// blocking Invoke. A null or empty array throws on message[0], and the outer catch logs
        /// it. Exceptions inside BeginInvoke delegates are raised later on the dispatcher, outside
        /// this try.
        /// </summary>
        public void MessageReceived(byte[] message)
        {
            try
            {
                if (message[0] == (byte)MessageType.ScanningRestoreDone)
                {
                    mAppLog.LogText("MessageReceived=ScanningRestoreDone");

                    // ApplicationIdle defers the UI update until the dispatcher has no
                    // higher-priority work. The pipe client reuses its buffer for the next
                    // message, so the totals are read here, before the delegate runs.
                    PipeServer.MessageStruct ms = GetServerMessage(message);
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            // The delegate runs only when the dispatcher is idle, so the progress
                            // control is checked at that moment rather than when the message
                            // arrived.
                            if (DirectorySelectorController.mProgressControl != null)
                            {
                                DirectorySelectorController.mProgressControl.UpdateRestoreTotals(ms.message);
                            }
                        });
                }
                else if (message[0] == (byte)MessageType.RestoreProgress)
                {
                    mAppLog.LogText("MessageReceived=RestoreProgess");

                    // A copy, as the pipe client reads the next message into the same buffer.
                    byte[] progress = (byte[])message.Clone();
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            if (DirectorySelectorController.mProgressControl != null)
                                DirectorySelectorController.mProgressControl.UpdateProgress(progress);
                        });
                }
                else if (message[0] == (byte)MessageType.RestoreDataDone)
                {
                    mAppLog.LogText("MessageReceived=RestoreDataDone");

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            // The progress control clears all its checked items when it is
                            // present; if it is null, this step is skipped.
                            if (DirectorySelectorController.mProgressControl != null)
                                DirectorySelectorController.mProgressControl.UncheckAllItems();
                            // The temporary cloud file is opened only while the current control
                            // is still a StatusFile.
                            if (StatusFile.mWaitingForCloud && DirectorySelectorController.mCurrentControl is StatusFile)
                                ((StatusFile)DirectorySelectorController.mCurrentControl).OpenTempCloudFile();
                        });
                }
                else if (message[0] == (byte)MessageType.DeleteCloudDataDone)
                {
                    mAppLog.LogText("MessageReceived=DeleteCloudDataDone");

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            // Only a StatusFile or StatusFolder reacts; other control types, or
                            // null, are ignored.
                            if (DirectorySelectorController.mCurrentControl is StatusFile)
                                ((StatusFile)DirectorySelectorController.mCurrentControl).DeleteFile(true);
                            else if (DirectorySelectorController.mCurrentControl is StatusFolder)
                                ((StatusFolder)DirectorySelectorController.mCurrentControl).DeleteFolder(true);
                        });
                    }
                else if (message[0] == (byte)MessageType.AttachVhdDone)
                {
                    mAppLog.LogText("MessageReceived=AttachVhdDone");

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            // Only a StatusVhd reacts; another control type, or null, is ignored.
                            if (DirectorySelectorController.mCurrentControl is StatusVhd)
                            {
                                ((StatusVhd)DirectorySelectorController.mCurrentControl).ActionComplete(true);
                            }
                        });
                }
                else if (message[0] == (byte)MessageType.DetachVhdDone)
                {
                    mAppLog.LogText("MessageReceived=DetachVhdDone");

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            // Detach calls the same ActionComplete as attach, passing false where
                            // attach passes true.
                            if (DirectorySelectorController.mCurrentControl is StatusVhd)
                            {
                                ((StatusVhd)DirectorySelectorController.mCurrentControl).ActionComplete(false);
                            }
                        });
                }
                else if (message[0] == (byte)MessageType.EncryptGetDeviceStatusDone)
                {
                    try
                    {
                        mAppLog.LogText("MessageReceived=EncryptGetDeviceStatusDone");

                        PipeServer.MessageStruct ms = GetServerMessage(message);
                        // The first space-separated token is parsed as the lock status, and the
                        // last token is passed to HandleLockEvent. For example, "3 a b" gives
                        // status 3 and passes "b". With no space, IndexOf returns -1 and Substring
                        // throws; a non-numeric first token throws FormatException. The catch
                        // below logs both cases.
                        BackupConfig.BitLockerStatus lockStatus = (BackupConfig.BitLockerStatus)int.Parse(ms.message.Substring(0, ms.message.IndexOf(' ')));

                        System.Windows.Application.Current.Dispatcher.BeginInvoke(
                            DispatcherPriority.ApplicationIdle,
                            (ThreadStart)delegate()
                            {
                                if (DirectorySelectorController.mCurrentControl is StatusDrive)
                                    ((StatusDrive)DirectorySelectorController.mCurrentControl).HandleLockEvent(
                                        lockStatus == BackupConfig.BitLockerStatus.Unlocked, true, ms.message.Substring(ms.message.LastIndexOf(' ') + 1));
                            });
                    }
                    catch (System.Exception excep)
                    {
                        mAppLog.LogText("MessageReceived: EncryptGetDeviceStatusDone" + excep.Message);
                    }
                }
                else if (message[0] == (byte)MessageType.EncryptLockVolumesDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptLockVolumesDone");

                    PipeServer.MessageStruct ms = GetServerMessage(message);
                    // Only the exact string "1" counts as success for locking.
                    bool status = ms.message == "1";

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            if (DirectorySelectorController.mCurrentControl is StatusDrive)
                                ((StatusDrive)DirectorySelectorController.mCurrentControl).HandleLockEvent(status, false, string.Empty);
                        });
                }
                else if (message[0] == (byte)MessageType.EncryptUnlockVolumesDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptUnlockVolumesDone");

                    PipeServer.MessageStruct ms = GetServerMessage(message);
                    // For unlocking, only the exact string "0" gives a true status.
                    bool status = ms.message == "0";

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            // Takes the first colleague registered under "setTargetDriveItem" and
                            // casts it to TargetSelectorController. If the key is missing or the
                            // cast fails, the exception is logged, and the lock handling and drive
                            // list update below still run.
                            try
                            {
                                ((TargetSelectorController)Mediator.mCurrentList["setTargetDriveItem"][0]).ScanVolumesForUnlockedDrives();
                            }
                            catch (System.Exception excep)
                            {
                                mAppLog.LogText("MessageReceived: EncryptUnlockVolumesDone" + excep.Message);
                            }

                            if ((DirectorySelectorController.mCurrentControl != null) && 
                                (DirectorySelectorController.mCurrentControl as StatusDrive != null))
                                ((StatusDrive)DirectorySelectorController.mCurrentControl).HandleLockEvent(status, false, string.Empty);

                            // Reloads jobs and devices and notifies the mediator, even when the
                            // volume scan above failed.
                            MainWindow.Instance.BrowserUpdateDriveList();
                        });
                }
                else if (message[0] == (byte)MessageType.EncryptChangePasswordDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptChangePasswordDone");

                    PipeServer.MessageStruct ms = GetServerMessage(message);

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            if (DirectorySelectorController.mCurrentControl is StatusDrive)
                                ((StatusDrive)DirectorySelectorController.mCurrentControl).HandlePasswordChangeEvent(ms.message.Equals("1"));
                        });
                }
                else if (message[0] == (byte)MessageType.EncryptToggleAutoUnlockDone)
                {
                    mAppLog.LogText("MessageReceived=EncryptToggleAutoUnlockDone");

                    PipeServer.MessageStruct ms = GetServerMessage(message);

                    // Contains makes any payload with a 1 in it count as enabled, so "10" also
                    // gives true. Unlike the other branches, the configuration is set directly,
                    // without going through the dispatcher.
                    mBackupConfig.BitLockerAutoUnlock = ms.message.Contains("1");
                }
                else if (message[0] == (byte)MessageType.CreateStartupBootMenuDone)
                {
                    mAppLog.LogText("MessageReceived=CreateStartupBootMenuDone");

                    GetServerMessage(message);

                    // The result of GetServerMessage is discarded, but the call still throws when
                    // the message is shorter than the structure, and the outer catch then skips
                    // the update. The flag is the raw byte at offset 2: error is false only when
                    // that byte equals the character '0'.
                    bool error = message[2] == '0' ? false : true;

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            // Each else binds to the type test just before it. A StatusSystem gets
                            // StartMenuCreated(error), a StatusVhd gets StartMenuCreated(error,
                            // false), and any other control is ignored.
                            if (DirectorySelectorController.mCurrentControl != null)
                                if (DirectorySelectorController.mCurrentControl is StatusSystem)
                                    ((StatusSystem)DirectorySelectorController.mCurrentControl).StartMenuCreated(error);
                                else if (DirectorySelectorController.mCurrentControl is StatusVhd)
                                    ((StatusVhd)DirectorySelectorController.mCurrentControl).StartMenuCreated(error, false);
                        });
                }
                else if (message[0] == (byte)MessageType.RemoveStartupBootMenuDone)
                {
                    mAppLog.LogText("MessageReceived=RemoveStartupBootMenuDone");

                    GetServerMessage(message);

                    // Decoded the same way as the create reply. A StatusVhd receives true as its
                    // second argument here, where the create reply passes false.
                    bool error = message[2] == '0' ? false : true;

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            if (DirectorySelectorController.mCurrentControl != null)
                                if (DirectorySelectorController.mCurrentControl is StatusSystem)
                                    ((StatusSystem)DirectorySelectorController.mCurrentControl).StartMenuCreated(error);
                                else if (DirectorySelectorController.mCurrentControl is StatusVhd)
                                    ((StatusVhd)DirectorySelectorController.mCurrentControl).StartMenuCreated(error, true);
                        });
                }
                else if (message[0] == (byte)MessageType.TargetStatusDone)
                {
                    mAppLog.LogText("MessageReceived=TargetStatusDone");

                    GetServerMessage(message);

                    // Same offset-2 decoding as the boot menu replies. The first matching control
                    // type in the order StatusSystem, StatusVhdJob, StatusData receives
                    // OfflineCompleted.
                    bool error = message[2] == '0' ? false : true;

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (ThreadStart)delegate()
                        {
                            if (DirectorySelectorController.mCurrentControl != null)
                                if (DirectorySelectorController.mCurrentControl is StatusSystem)
                                    ((StatusSystem)DirectorySelectorController.mCurrentControl).OfflineCompleted(error);
                                else if (DirectorySelectorController.mCurrentControl is StatusVhdJob)
                                    ((StatusVhdJob)DirectorySelectorController.mCurrentControl).OfflineCompleted(error);
                                else if (DirectorySelectorController.mCurrentControl is StatusData)
                                    ((StatusData)DirectorySelectorController.mCurrentControl).OfflineCompleted(error);
                        });
                }
                else if (message[0] == (byte)MessageType.DeviceChange)
                {
                    mAppLog.LogText("MessageReceived=DeviceChange");

                    // Invoke blocks the caller until the delegate has run on the UI thread, and
                    // Send is the highest dispatcher priority. An exception from the delegate
                    // comes back out of Invoke and reaches the outer catch.
                    System.Windows.Application.Current.Dispatcher.Invoke(
                        DispatcherPriority.Send,
                        (ThreadStart)delegate()
                        {
                            int index = int.MaxValue;
                            string savedSig = string.Empty;

                            try
                            {
                                BackupJobRepository.Instance.LoadBackupJobs();
                            }
                            catch (System.Exception excep)
                            {
                                mAppLog.LogText("MessageReceived: DeviceChange LoadBackupJobs exeption error=" + excep.Message);
                                // This return leaves only the delegate. The second Invoke below
                                // still runs BrowserUpdateDriveList.
                                return;
                            }

                            Dictionary<string,Devices> savedDevices = null;

                            try
                            {
                                // Copies the signature lookup before the reload, so the loop below
                                // compares the new device list against the signatures known before
                                // the change. If this step throws first, savedDevices stays null.
                                savedDevices = new Dictionary<string,Devices>(devices.mDeviceSigLookup);
                                devices._devices.Clear();
                                devices._devices = devices.LoadDevices(false, false, false);
                                devices.ConvertJobItemsFromStringsToLetters();
                                mDevice = devices.mTargetDevicePtr;
                            }
                            catch (System.Exception excep)
                            {
                                mAppLog.LogText("MessageReceived: DeviceChange LoadDevices exeption error=" + excep.Message);
                            }

                            int index2 = int.MaxValue;

                            try
                            {
                                // index2 ends as the index of the last device whose signature was
                                // not known before. For example, with old signatures {A, B} and
                                // new devices [A, C, B, D], it ends at 3. A null savedDevices
                                // makes ContainsKey throw, and the catch logs it.
                                for (int i = 0; i < devices._devices.Count; i++)
                                {
                                    if (!savedDevices.ContainsKey(devices._devices[i].DeviceSignature))
                                        index2 = i;
                                }
                            }
                            catch (System.Exception excep)
                            {
                                mAppLog.LogText("MessageReceived: DeviceChange LoadDevices exeption error=" + excep.Message);
                            }

                            if (devices.mConnectedCount > 0)
                            {
                                try
                                {
                                    // ContainsKey throws on a null key, so savedSig must stay
                                    // non-null here.
                                    if (!devices.mDeviceSigLookup.ContainsKey(savedSig))
                                    {
                                        index = int.MaxValue;
                                        savedSig = string.Empty;
                                    }
                                    if (index == int.MaxValue || !devices.mDeviceSigLookup.ContainsKey(savedSig))
                                    { }
                                }
                                catch (System.Exception excep)
                                {
                                    mAppLog.LogText("MessageReceived: DeviceChange select target device section exeption error=" + excep.Message);
                                }
                            }
                        });

                    // Runs on the UI thread after the first synchronous Invoke returns, and reloads
                    // jobs and devices a second time with different LoadDevices flags.
                    System.Windows.Application.Current.Dispatcher.Invoke(
                        DispatcherPriority.Send,
                        (ThreadStart)delegate()
                        {
                            Instance.BrowserUpdateDriveList();
                        });
                }
            }
            catch (System.Exception excep)
            {
                mAppLog.LogError("MessageReceived: Exception error=" + excep.Message);
            }
        }

        /// <summary>
        /// Reloads jobs, then reloads devices with the flags (false, true, true), then converts job
        /// items, and finally tells mediator colleagues registered for "externalDeviceConnected".
        /// The list is not cleared first and mDevice is not refreshed. Errors are logged, and later
        /// steps are skipped once one fails.
        /// </summary>
        public void BrowserUpdateDriveList()
        {
            try
            {
                BackupJobRepository.Instance.LoadBackupJobs();
                devices._devices = devices.LoadDevices(false, true, true);
                devices.ConvertJobItemsFromStringsToLetters();

                // notify controllers to their jobs
                Mediator.NotifyColleagues("externalDeviceConnected", null);
            }
            catch (System.Exception excep)
            {
                mAppLog.LogError("BrowserUpdateDriveList: Exception error=" + excep.Message);
            }
        }

        /// <summary>
        /// Copies the first Marshal.SizeOf bytes of the message into unmanaged memory and reads
        /// them back as a MessageStruct. The message must be at least that long, or Marshal.Copy
        /// throws. The unmanaged block is freed before the structure is returned.
        /// </summary>
        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            int length = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            IntPtr ptr = Marshal.AllocHGlobal(length);
            Marshal.Copy(message, 0, ptr, length);
            PipeServer.MessageStruct ms =
                (PipeServer.MessageStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.MessageStruct));
            Marshal.FreeHGlobal(ptr);

            return ms;
        }

        /// <summary>
        /// Return code of the window, zero unless something sets it.
        /// </summary>
        public int Result
        {
            get { return _returnCode; }
            set { _returnCode = value; }
        }

        /// <summary>
        /// The window that was constructed most recently, or null before any constructor has run.
        /// </summary>
        public static MainWindow Instance
        {
           get { return Inst; }
        }

        #endregion
    }

      
}
