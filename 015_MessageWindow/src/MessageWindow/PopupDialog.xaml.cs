/*
 * A modal message window, owned by the application's main window, that shows a header and a
 * message with either Yes/No buttons or a single OK button. Each button handler sets DialogResult
 * and then closes the window, so ShowDialog returns true for Yes or OK and false for No.
 */
namespace MessageWindow
{
	using System.Windows;
	using System.Windows.Controls;

	using MessageWindow;

	/// <summary>
	/// Interaction logic for PopupDialog.xaml
	/// </summary>
	public partial class PopupDialog : Window
	{
		#region Initialize Components

		public PopupDialog(string header, string caption, bool yesNo)
		{
			this.Owner = Application.Current.MainWindow;
			this.InitializeComponent();
			this.DataContext = yesNo ? true : false;
			// Yes/No mode puts Yes in column 2, and single-button mode moves it to column 3 and
			// relabels it OK.
			Grid.SetColumn(btnYes, yesNo ? 2 : 3);
			btnYes.Content = yesNo ? MessageWindow.Resources.MsgWinStrings.Button_Yes : MessageWindow.Resources.MsgWinStrings.Button_OK;
			// Hidden, unlike Collapsed, keeps the No button's grid space reserved.
			btnNo.Visibility = yesNo ? Visibility.Visible : Visibility.Hidden;
			tbHeader.Text = header;
			tbMessage.Text = caption;
		}

		#endregion

		/// <summary>
		/// Header-only form: it always shows a single OK button, and tbMessage keeps whatever text
		/// the XAML gives it.
		/// </summary>
		public PopupDialog(string header)
		{
			this.Owner = Application.Current.MainWindow;
			this.InitializeComponent();
			this.DataContext = false;
			tbHeader.Text = header;
			Grid.SetColumn(btnYes, 3);
			btnYes.Content = MessageWindow.Resources.MsgWinStrings.Button_OK;
			btnNo.Visibility = Visibility.Hidden;
		}

		#region Events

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

		#endregion

		#region Properties

		private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

		#endregion
	}
}
