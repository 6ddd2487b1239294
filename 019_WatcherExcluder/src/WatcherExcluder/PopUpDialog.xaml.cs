/*
 * Modal message box in two forms: a full one with header and message that shows either Yes/No or a
 * single OK, and a header-only OK box. The buttons set DialogResult, so ShowDialog returns true
 * for Yes or OK and false for No.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WatcherExcluder
{
    /// <summary>
    /// Interaction logic for PopupDialog.xaml
    /// </summary>
    public partial class PopupDialog : Window
    {
        static MainWindow mMainWin = System.Windows.Application.Current.MainWindow as MainWindow;

        public PopupDialog(string header, string caption, bool yesNo)
        {
            try
            {
                // Any exception while setting Owner just leaves the dialog without an owner.
                Owner = System.Windows.Application.Current.MainWindow;
            }
            catch (Exception) { }
            InitializeComponent();
            // The alternate button style is applied only when both the cloning-software setting
            // and the AOS skin flag are true.
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
            {
                if (Shared.SkinSettingsAccess.IsAosUi)
                {
                    btnYes.Style = this.FindResource("PELBEDORButtonStyle") as Style;
                    btnNo.Style = this.FindResource("PELBEDORButtonStyle") as Style;
                }
            }
            // With yesNo true, Yes sits in column 2 beside a visible No; with false, OK moves to
            // column 3 and No is hidden but still keeps its layout space.
            this.DataContext = yesNo;
            Grid.SetColumn(btnYes, yesNo ? 2 : 3);
            btnYes.Content = yesNo ? "Yes" : "OK";
            btnNo.Visibility = yesNo ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            tbHeader.Text = header;
            tbMessage.Text = caption;
        }

        /// <summary>
        /// Header-only OK box: the message text is never set, and No is hidden.
        /// </summary>
        public PopupDialog(string header)
        {
            try
            {
                Owner = System.Windows.Application.Current.MainWindow;
            }
            catch (Exception) { }
            InitializeComponent();

            this.DataContext = false;
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
            {
                if (Shared.SkinSettingsAccess.IsAosUi)
                {
                    btnYes.Style = this.FindResource("PELBEDORButtonStyle") as Style;
                }
            }
            tbHeader.Text = header;

            Grid.SetColumn(btnYes, 3);
            btnYes.Content = "OK";
            btnNo.Visibility = System.Windows.Visibility.Hidden;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // The DialogResult set here becomes the return value of the ShowDialog call that
            // opened this dialog.
            this.DialogResult = true;
            this.Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
