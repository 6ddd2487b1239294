/*
 * Dialog that shows a VHD path and asks whether to also delete the file. The caller builds it with
 * the message and two flags, shows it, then reads mDeleteVhd after DialogResult comes back true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Interaction logic for DetachVhd.xaml
    /// </summary>
    public partial class DetachVhd : Window
    {
        #region Variables
        /// <summary>
        /// Set only by the OK handler and never reset, so it stays false unless OK is clicked with
        /// the toggle checked.
        /// </summary>
        public bool mDeleteVhd = false;
        static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        #endregion

        #region Constructors
        public DetachVhd(string message, bool forceDelete, bool vhdDisconnected)
        {
            InitializeComponent();

            // Forced delete pre-checks the toggle, shows the delete panel and hides stackDeleteVhd
            // and the detach text.
            if (forceDelete)
            {
                tsDeleteVhd.IsChecked = true;
                dockDeleteVhd.Visibility = Visibility.Visible;
                stackDeleteVhd.Visibility = Visibility.Hidden;
                tbDetachMsg.Visibility = Visibility.Hidden;
            }
            // The resource warning uses "@" as a placeholder for the product name.
            if (vhdDisconnected)
                tbWarning.Text = BackupSettings.Resources.AppStrings.Vhd_DeleteWarning2.Replace("@", global::Shared.SkinSettingsAccess.ProductName);

            tbxVhdPath.Text = message;
        }
        #endregion

        # region Misc
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Begin dragging the window
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats null as unchecked.
            if(tsDeleteVhd.IsChecked == true)
                mDeleteVhd = true;

            DialogResult = true;
        }

        private void tsDeleteVhd_Click(object sender, RoutedEventArgs e)
        {
            dockDeleteVhd.Visibility = tsDeleteVhd.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        }
        
        #endregion
    }
}
