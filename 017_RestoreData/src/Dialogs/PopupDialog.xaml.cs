/*
 * Shows a modal message window owned by the main window, with a header and an optional message,
 * and returns true from OK or false from Cancel through DialogResult. The three-argument
 * constructor can collapse the dialog to a single wide OK button, while the header-only
 * constructor leaves the buttons and message as the XAML defines them.
 */
using BackupUtilities;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;



namespace RestoreData.Dialogs
{
    /// <summary>
    /// PopupDialog.xaml
    /// </summary>
    public partial class PopupDialog : Window
    {
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public PopupDialog(string header , string caption , bool yesNo)
        {
            this.Owner = Application.Current.MainWindow;
            InitializeComponent();
            
            // Hidden rather than Collapsed keeps Cancel's layout slot, and OK spans all three grid
            // columns so it fills the row.
            if (yesNo == false){
                btnOk.SetValue(Grid.ColumnSpanProperty, 3);
                btnCancel.Visibility = System.Windows.Visibility.Hidden;
            }
            tbHeader.Text = header;
            tbMessage.Text = caption;
        }


        public PopupDialog(string header)
        {
            this.Owner = Application.Current.MainWindow;
            InitializeComponent();
            tbHeader.Text = header;
        }


        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }


        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }


        private void Window_MouseMove(object sender, MouseButtonEventArgs e)
        {
            // Lets the user move the window by dragging anywhere on it.
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }
    }
}
