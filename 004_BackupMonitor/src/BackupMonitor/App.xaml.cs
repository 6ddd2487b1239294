using System.Windows;

namespace BackupMonitor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The monitor lives in the tray: MainWindow is created hidden and shown only from the tray
        /// icon. The app ends only through its explicit Shutdown or Kill calls.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Shared.SkinSettingsAccess.ReadSettings();
            MainWindow = new MainWindow();
        }
    }
}
