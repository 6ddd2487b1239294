using System;
using System.Threading;
using System.Windows;

namespace LicenseAgreement
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Runs one instance only; a second one quits at once.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            bool doneFirst;
            using (Mutex m = new Mutex(true, "LicenseAgreement", out doneFirst))
            {
                if (!doneFirst)
                {
                    return;
                }
                App app = new App();
                app.InitializeComponent();
                app.Run(new MainWindow());
            }
        }
    }
}
