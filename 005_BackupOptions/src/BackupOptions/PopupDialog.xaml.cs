using System.Windows;
using System.Windows.Controls;
using BackupOptions.Resources;

namespace BackupOptions
{
	/// <summary>
	/// Themed pop-up of the options panel, also used by the monitor: a Yes/No pair when yesNo is
	/// true, or a lone Exit button otherwise.
	/// </summary>
	public partial class PopupDialog : Window
	{
		public PopupDialog(string header, string caption, bool yesNo)
		{
			this.Owner = Application.Current.MainWindow;
			this.InitializeComponent();
			this.DataContext = yesNo;
			Grid.SetColumn(btnYes, yesNo ? 2 : 3);
			btnYes.Content = yesNo ? BackupOptionsStrings.Button_Yes : BackupOptionsStrings.Button_Exit;
			btnNo.Visibility = yesNo ? Visibility.Visible : Visibility.Hidden;
			tbHeader.Text = header;
			tbMessage.Text = caption;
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
	}
}
