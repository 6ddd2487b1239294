using System.Windows;

namespace ScheduleLauncher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The constructor reads the switches and does the job; the switches that need no
            // window hide it there, and the pages hide and show it themselves.
            MainWindow window = new MainWindow();
            if (window.Visibility != Visibility.Hidden)
            {
                window.Show();
            }
        }
    }
}
