using System.Windows;

namespace BackupStatistics
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Closing the window ends Run (shutdown on last window close), and Main then exits.
            MainWindow window = new MainWindow();
            window.Show();
        }
    }
}
