using System;
using MainAccessHook;
using System.Windows;
using System.Windows.Markup;
using System.Threading;
// Program.cs to load application
// 
// The threading and usage of the mutex, forces a single application
// instance to be loaded only.

namespace MainAccessHook
{
    /// <summary>
    /// Entry point that keeps a single instance through a named mutex held for the app's whole
    /// lifetime.
    /// </summary>
    public class MyApplication
    {
        public static int ExitCode = 1;

        /// **** This is the MAIN entry point of the app
        /// 
        [STAThread]
        public static void Main(string[] args)
        {
            bool createdNew = true;
            // initiallyOwned true: createdNew tells whether this process owns the mutex; the using
            // block holds it until app.Run returns.
            using (Mutex mutex = new Mutex(true, "FlashDriveInstaller", out createdNew))
            {
                // Runs before the instance check so that log settings are loaded even when this
                // second instance exits at once.
                FlashDriveInstaller.MainWindow.LoadAppArguments();   // need to do this, so we can get Log directory setting

                if ( !createdNew )
                {
                    // Exits with code 1 without running the app or disposing the mutex.
                    Environment.Exit(1);   // already running
                }

                try
                {
                    FlashDriveInstaller.App app = new FlashDriveInstaller.App();
                    app.InitializeComponent();
                    app.Run();
                }
                catch (Exception ex)
                {
                    // The log may not exist yet if the failure came before the main window set it
                    // up.
                    if (FlashDriveInstaller.MainWindow.mAppLog != null)
                    {
                        FlashDriveInstaller.MainWindow.mAppLog.LogError("MyApplication.Main: Exception error=" + ex.Message);
                    }
                    Environment.Exit(1);
                }   
            }

            // ExitCode defaults to 1; the app code can change it before shutdown to report
            // success.
            Environment.Exit(ExitCode);
        }
    }
}
