namespace MessageWindow
{
	using System.Windows;

	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// The skin is read before the main window's bindings ask the converters for colours.
		/// </summary>
		protected override void OnStartup(StartupEventArgs e)
		{
			Shared.SkinSettingsAccess.ReadSettings();
			base.OnStartup(e);
		}
	}
}
