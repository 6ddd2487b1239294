/*
 * Starts the WPF application. It sets the default Language of every FrameworkElement to the
 * current culture's IETF tag, then creates and shows MainWindow with the first command-line
 * argument or null.
 */
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Globalization;

namespace FlashDriveInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Set Window Content Language - Up= English, Left to right
            FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(
                            System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
            // The language override is done before any window is built, so the main window and its
            // content use that language.
            base.OnStartup(e);

            // Create main appliction window
            MainWindow mainWindow;
            // Only the first argument is passed, so "app.exe X Y" gives MainWindow "X".
            if (e.Args.Length == 0)
            {
                mainWindow = new MainWindow(null);
            }
            else
            {
                mainWindow = new MainWindow(e.Args[0]);
            }
            mainWindow.Show();
        }
    }
}
