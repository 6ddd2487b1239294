using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FolderBrowser
{
    /// <summary>
    /// Message popup of the folder browser; with yesNo false only OK is shown.
    /// </summary>
    public partial class PopupBrowserDialog : Window
    {
        public PopupBrowserDialog(string header, string caption, bool yesNo)
        {
            Owner = Application.Current.MainWindow;
            InitializeComponent();

            if (!yesNo)
            {
                btnOk.SetValue(Grid.ColumnSpanProperty, 3);
                btnCancel.Visibility = Visibility.Hidden;
            }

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

        private void Window_MouseMove(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar, so a left-button drag moves it.
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
    }
}
