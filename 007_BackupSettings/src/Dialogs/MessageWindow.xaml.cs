/*
 * Simple window that shows one message string in the main window's dark header text style.
 */
using System.Windows;
using System.Windows.Controls;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        #region Variables
        static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        #endregion

        #region Constructors
        public MessageWindow(string message)
        {
            InitializeComponent();
            // mMainWin is read when the class is first used, so the application's main window must
            // already be a MainWindow.
            mMainWin.FormatText(ref tbMessage, MainWindow.UiType.HeaderDark);
            tbMessage.Text = message;
        }
        #endregion
    }
}
