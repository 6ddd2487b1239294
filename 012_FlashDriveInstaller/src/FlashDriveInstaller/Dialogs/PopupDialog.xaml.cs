/*
 * Shows a modal message with a header and a text, either as a Yes/No question or with a single OK
 * button; after ShowDialog the caller reads the answer from DialogResult. The yes button doubles
 * as OK: with yesNo false it moves to column 3, takes the OK text, and the No button is hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FlashDriveInstaller.Dialogs
{
    /// <summary>
    /// Interaction logic for PopupDialog.xaml
    /// </summary>
    public partial class PopupDialog : Window
    {
        public PopupDialog(string header, string caption, bool yesNo)
        {
            try
            {
                // Setting Owner throws if the main window has not been shown yet, or if it is this
                // window itself. The dialog then simply has no owner.
                Owner = Application.Current.MainWindow;
            }
            catch (Exception)
            {

            }
            InitializeComponent();
            // The AOS button style replaces the XAML one only when the backup configuration sets
            // cloning software and the skin is the AOS one.
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
            {
                if (global::Shared.SkinSettingsAccess.IsAosUi)
                {
                    this.btnYes.Style = this.FindResource("AOSButtonStyle") as Style;
                    this.btnNo.Style = this.FindResource("AOSButtonStyle") as Style;
                }
            }
            // The yesNo flag is the data context, so the XAML can bind to it.
            DataContext = yesNo;
            Grid.SetColumn(this.btnYes, yesNo ? 2 : 3);
            btnYes.Content = yesNo ? BackupSettings.Resources.AppStrings.Button_Yes : BackupSettings.Resources.AppStrings.Button_OK;
            // Hidden, not Collapsed, keeps the No button's space so the grid columns do not shift.
            btnNo.Visibility = yesNo ? Visibility.Visible : Visibility.Hidden;
            tbHeader.Text = header;
            tbMessage.Text = caption;
        }

        #region Button Handlers
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns true to the caller.
            DialogResult = true;
            Close();
        }
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns false to the caller.
            DialogResult = false;
            Close();
        }
        #endregion
    }
}
