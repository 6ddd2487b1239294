using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using BackupUtilities;

namespace BackupSettings
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        //-----------------------------------------------------------------------------
        // Context of this application
        protected override void OnStartup(StartupEventArgs e)
        {
            BackupSettings.MainWindow.LoadAppArguments();

#if DEBUG
            Logging.IsDebuggingActive = true;
#endif

            CultureInfo newCulture = null;

            if (newCulture != null)
            {
                Thread.CurrentThread.CurrentCulture = newCulture;
                Thread.CurrentThread.CurrentUICulture = newCulture;
            }

            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                                                               new FrameworkPropertyMetadata(
                                                                   XmlLanguage.GetLanguage(CultureInfo.
                                                                       CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);

            string argument = e.Args.Length == 0 ? null : e.Args[0];

            /////////////////////////////////////////////////////////////////
            // Handle command line arguments of file names to open
            MainWindow window = new MainWindow(argument);
            window.Show();
        }
    }
}
