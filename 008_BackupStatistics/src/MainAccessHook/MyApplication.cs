using BackupStatistics;
using BackupUtilities;
using System;
using System.Threading;
using System.Windows;

/// <summary>
/// Main Application entrance
/// </summary>
namespace MainAccessHook {
    /// <summary>
    /// Main application class
    /// </summary>
    public class MyApplication {
        // ---------------------------------------------------
        // -- MAIN PART
        // ---------------------------------------------------
        /// <summary>
        /// Main application entrance
        /// </summary>
        /// <param name="args">input arguments</param>
        [STAThread]
        public static void Main( string[] args ) {
            // Only allow a single instance of the application to run
            bool createdNew = true;
            // The named mutex is held for the whole run; createdNew is false when another process
            // already owns it, so that second copy exits before building any window.
            using( var mutex = new Mutex( true, "BackupStatitics", out createdNew ) ) {
                if( !createdNew ) {
                    Environment.Exit( 1 ); // exit
                }

                try {
                    // Create and run the main application
                    App app = new App();
                    app.InitializeComponent();
                    app.Run();

                } catch( Exception e ) {
                    // The log may not exist yet if startup failed early; the message box is still
                    // shown then.
                    if( MainWindow.mLog != null ) {
                        MainWindow.mLog.LogError( "MyApplication.Main: Exception error=" + e.Message );
                        MainWindow.mLog.LogError( "MyApplication.Main: Exception error=" + e.StackTrace );
                        if( e.InnerException != null )
                            MainWindow.mLog.LogText( "MyApplication.Main: InnerException error=" + e.InnerException.Message );
                    }
                    MessageBox.Show( "Backup app failed. Please check the log (BackupStatistics.log) for more details." );

                } finally {
                    // Runs on normal close and on failure alike, so the licence helper window
                    // never outlives the viewer.
                    BackupUtil.KillProcessIfRunning( "LicenseAgreement" );
                    // Exit code is 1 even after a normal close, and the process ends here, so the
                    // exit below is reached only if this one fails to end it.
                    Environment.Exit( 1 );
                }
            }
            Environment.Exit( 1 );
        }
    }
}
