/*
 * Reusable popup with a header and a message whose buttons depend on the constructor used: Yes and
 * No, a single OK, or no buttons at all. Each constructor sets the main window as owner and
 * applies the alternate button style when the cloning and AOS UI settings are both on. The click
 * handlers close it with DialogResult true for Yes or OK and false for No.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Interaction logic for PopupDialog.xaml
    /// </summary>
    public partial class PopupDialog : Window
    {
        static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        #region Constructors
        /// <summary>
        /// With yesNo true both buttons show, Yes in column 2; with false the single button moves
        /// to column 3, reads OK, and No is hidden.
        /// </summary>
        public PopupDialog(string header, string caption, bool yesNo)
        {
            // Any exception from setting the owner is ignored so the dialog still builds; the
            // other constructors do not guard this.
            try
            {
                Owner = Application.Current.MainWindow;
            }
            catch (Exception)
            {

            }
            InitializeComponent();
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
            {
                if (global::Shared.SkinSettingsAccess.IsAosUi)
                {
                    this.btnYes.Style = this.FindResource("AOSButtonStyle") as Style;
                    this.btnNo.Style = this.FindResource("AOSButtonStyle") as Style;
                }
            }
            // The bare bool becomes the data context, so XAML bindings see yesNo itself.
            DataContext = yesNo;
            Grid.SetColumn(this.btnYes, yesNo ? 2 : 3);
            btnYes.Content = yesNo ? BackupSettings.Resources.AppStrings.Button_Yes : BackupSettings.Resources.AppStrings.Button_OK;
            btnNo.Visibility = yesNo ? Visibility.Visible : Visibility.Hidden;
            tbHeader.Text = header;
            tbMessage.Text = caption;
        }
        /// <summary>
        /// Header-only form: a single OK button and a formatted but empty message.
        /// </summary>
        public PopupDialog(string header)
        {
            Owner = Application.Current.MainWindow;
            InitializeComponent();
            DataContext = false;
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
            {
                if (global::Shared.SkinSettingsAccess.IsAosUi)
                {
                    this.btnYes.Style = this.FindResource("AOSButtonStyle") as Style;
                }
            }
            mMainWin.FormatText(ref tbMessage, MainWindow.UiType.HeaderDark);
            tbHeader.Text = header;
            Grid.SetColumn(this.btnYes, 3);
            btnYes.Content = BackupSettings.Resources.AppStrings.Button_OK;
            btnNo.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Both buttons are hidden here, so neither click handler can set DialogResult.
        /// </summary>
        public PopupDialog(string header, string caption)
        {
            Owner = Application.Current.MainWindow;
            InitializeComponent();
            DataContext = false;
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
            {
                if (global::Shared.SkinSettingsAccess.IsAosUi)
                {
                    this.btnYes.Style = this.FindResource("AOSButtonStyle") as Style;
                }
            }
            mMainWin.FormatText(ref tbMessage, MainWindow.UiType.HeaderDark);
            tbHeader.Text = header;
            tbMessage.Text = caption;
            tbMessage.TextAlignment = TextAlignment.Center;
            // Centring the logo and message suits this button-free layout.
            stackLogo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            btnYes.Visibility = Visibility.Hidden;
            btnNo.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Button Handlers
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
        #endregion
    }
}
