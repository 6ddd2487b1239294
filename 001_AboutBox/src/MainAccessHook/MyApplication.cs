namespace MainAccessHook {
    using System;
    using AboutBox;
    using System.Threading;
    using Alphaleonis.Win32.Filesystem;

    /// <summary>
    /// Entry Class
    /// </summary>
    public class MyApplication {

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [STAThread()]
        public static void Main(string[] args) {
            // doneFirst is true only when this process created the named mutex, so it is the sole
            // running instance.
            bool doneFirst;
            using (Mutex m = new Mutex(true, "AboutBox", out doneFirst))
            {
                // A second instance quits at once with code 1 and shows no window.
                if (!doneFirst)
                {
                    Environment.Exit(1);
                }
                try
                {
                    AboutBox.App app = new AboutBox.App();
                    app.InitializeComponent();
                    app.Run();
                }
                catch (Exception ex)
                {
                    new BackupUtilities.Logging(BackupUtilities.Logging.LogFile.Setup).LogError("MyApplication.Main: Exception error=" + ex.Message);
                }
            }
            // Exit code 1 is returned after a normal close and after a logged startup exception
            // alike.
            Environment.Exit(1);

        }
    }
}
