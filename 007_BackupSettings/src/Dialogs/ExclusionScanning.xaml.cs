using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Windows.Threading;
using BackupSettings.Shared;
using BackupUtilities;


namespace BackupSettings.Dialogs
{
    /// <summary>
    /// I could not get this class to properly run asynchronously. I could run the scanning
    /// asynchronously but when you get to the UpdateDialog() function there is not a good solution
    /// to call it. initially it can be called immediately before the task is started like so
    /// ScanningProgress ScanProgress = new ScanningProgress(dlg.FontType);
    /// ScanProgress.DataContext = dlg;
    /// ScanProgress.Show();
    /// But then after the task is complete you cannot call functions from the UI main thread. How do you get
    /// the reference? You have to keep calling it asynchronously
    /// such as Dispatcher.Invoke( ... ScanProgress.UpdateDialog(););
    /// However clicking Cancel is still honored. The Task Termination code allows the task to exit. Problem is 
    /// once the task exits because it was canceled there is no way to terminate the UpdatetDialog() function in 
    /// the main UI thread. Disabling Cancel is also not an option after your main loop exits because then you allow
    /// the user to confirm the deletion and that's not the operation you want, tasks should be canceled unless allowed
    /// to complete to 100%.
    /// </summary>
    public partial class ExclusionScanning : Window
    {
        static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        public int FontType { get; set; }

        public ExclusionScanning(bool prompt)
        {
            InitializeComponent();
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
            {
                if (global::Shared.SkinSettingsAccess.IsAosUi)
                {
                    this.btnBack.Style = this.FindResource("AOSButtonStyle") as Style;
                    this.btnNext.Style = this.FindResource("AOSButtonStyle") as Style;
                }
            }
            FontType = MainWindowBindingSettings.Instance.FontType;
            DataContext = this;

            if (OSVersionInfo.IsWinXp32or64)
                tbDesc.FontSize = 14;

            // With no prompt, the scan starts straight from the constructor, before the window is
            // shown.
            if (prompt == false)
                Next_ClickHandler(null, null); // Simulate user clicking Go Next
        }
        /// <summary>
        /// Called from the scanner thread to show the path that is currently being scanned
        /// </summary>
        public void UpdateScanningPath(string path)
        {
            // Use sync invoke because main thread needs to wait for the UI to update so that when
            // dialog exits all controls are properly stable. We don't want to MailPath.Text null update because path
            // because scanner is in the middle of updating it and we ust then end the dialog.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
            {
                tbPaths.Text = path;
            }));
        }
        public void ConfigureScreen()
        {
            mMainWin.btnBack.IsEnabled = true;
            mMainWin.btnNext.IsEnabled = true;
        }
        private void Next_ClickHandler(object sender, RoutedEventArgs e)
        {
            btnBack.Visibility = Visibility.Hidden;
            btnNext.Visibility = Visibility.Hidden;
            tbDesc.Visibility = Visibility.Hidden;
            tbScanText.Visibility = Visibility.Visible;
            tbPaths.Visibility = Visibility.Visible;

            // There is only 1 global dialog callback
            ScanningLauncher.mCloseDialogCallback = new ScanningLauncher.CloseDialogDelegate(CloseDialog);
            ScanningLauncher.mUpdateScanningPathCallback = new ScanningLauncher.UpdateScanningPathDelegate(UpdateScanningPath);

            // The scanner runs on a foreground thread, so it keeps the process alive until the
            // scan ends.
            Thread tMain = new Thread(() => ScanningLauncher.LaunchScanner());
            tMain.Start();
        }
        /// <summary>
        /// Passes control to the main app processing
        /// </summary>
        public void CloseDialog()
        {
            // Runs on the UI thread through the dispatcher. Setting DialogResult closes this
            // dialog, so the adorner removal and page switch happen after it has closed.
            try
            {
                // Get the size
                ulong totalAvailToExclude = ScanningForDataExclusion.Inst.GetSizeOfDataAvailableToExclude();

                // The "#,#" format prints thousands separators, so 1234567 becomes "1,234,567".
                MainWindow.mAppLog.LogText("CloseDialog: Amount of data needed to exclude      =".PadRight(70) + ScanningForDataExclusion.Inst.mExclusionTotal.ToString("#,#").PadLeft(18));
                MainWindow.mAppLog.LogText("CloseDialog: Amount of data available for exclusion=".PadRight(70) + totalAvailToExclude.ToString("#,#").PadLeft(18));

                // Exit this Scanning dialog and pass control back to main app
                this.DialogResult = true;

                // Remove the transparent layer
                System.Windows.Documents.AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);

                // Show the Exclusion Reduction dialog because the Scanning dialog was replaced by the Exclusion Reduction dialog
                mMainWin.DisplayUiPage(UiPage.ReduceTransferPage);
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("CloseDialog: Exception error=" + ex.Message);
            }
        }
        private void Back_ClickHandler(object sender, RoutedEventArgs e)
        {
            // Only valid while the window is shown modally; setting DialogResult otherwise throws.
            this.DialogResult = false;
            System.Windows.Documents.AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);
        }
    }
}
