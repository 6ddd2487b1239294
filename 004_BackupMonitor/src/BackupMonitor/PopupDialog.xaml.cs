using System;
using System.Windows;

namespace BackupMonitor
{
    /// <summary>
    /// Interaction logic for PopupDialog.xaml
    /// </summary>
    public partial class PopupDialog : Window
    {
        /// <summary>
        /// Yes/No pair when yesNo is true, otherwise a lone OK button.
        /// </summary>
        public PopupDialog(string header, string caption, bool yesNo)
        {
            try
            {
                // The monitor's main window may never have been shown; then the dialog has no owner.
                Owner = Application.Current.MainWindow;
            }
            catch (Exception)
            {
            }
            InitializeComponent();
            btnYes.Content = yesNo ? "Yes" : "OK";
            btnNo.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            tbHeader.Text = header;
            tbMessage.Text = caption;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
