using System.Windows;

namespace RestoreData
{
    /// <summary>
    /// Interaction logic for App.xaml; MainAccessHook.MyApplication.Main creates and runs it.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string argument = e.Args.Length == 0 ? null : e.Args[0];

            MainWindow window = new MainWindow(argument);
            window.Show();
        }
    }
}
