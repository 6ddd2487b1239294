/*
 * Starts the app as a single instance: a named mutex, owned on creation, detects a second copy,
 * which exits at once. Any exception that escapes the app's run is logged.
 */
using System;
using System.Threading;

namespace MainAccessHook
{
    public class MyApplication
    {
        [System.STAThread]
        public static void Main(string[] args)
        {
            Mutex mutex;
            bool aIsNewInstance = true;
            const string mutexName = "WatcherExcluder";

            using (mutex = new Mutex(true, mutexName, out aIsNewInstance))
            {
                // Only one instance may run at a time
                if (!aIsNewInstance)
                {
                    Environment.Exit(1);
                }

                try
                {
                    WatcherExcluder.App app = new WatcherExcluder.App();
                    app.InitializeComponent();
                    app.Run();
                }
                catch (Exception ex) { new BackupUtilities.Logging(BackupUtilities.Logging.LogFile.MainApp).LogError("MyApplication.Main: Exception error=" + ex.Message); }
            }

            // Exit code 1 is used on the normal path too, after the using block has released the
            // mutex.
            Environment.Exit(1);
        }
    }
}
