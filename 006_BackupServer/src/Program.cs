/*
 * Starts the server as a single instance: the command-line flags are read, a named mutex stops a
 * second copy unless /RESTART was given, and Form1 runs the message loop. Any exception escaping
 * the loop is written to the server log.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using BackupUtilities;

namespace BackupServer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool doRestart = false;
            foreach (string s in args)
            {
                if(s=="/RESTART" )
                {
                    doRestart = true;
                }
                // "/uninstaller" (from the uninstaller) starts only the pipes, then waits for the
                // Uninstall message.
                if (s == "/uninstaller")
                {
                    BackupServer.mUninstaller = true;
                }
            }
            bool UIMutex;
            // UIMutex is true only when this call created the mutex, meaning no other process
            // holds the name.
            using (Mutex mutex = new Mutex(true, "BackupServer", out UIMutex))
            {
                // /RESTART skips the check, so a restarted process can start while the previous
                // one still holds the mutex.
                if (!doRestart && (!UIMutex))
                {
                    Environment.Exit(1); //Another instance is already running, exit this one
                    return;
                }

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                }
                catch (Exception e)
                {
                    Logging log = new Logging(Logging.LogFile.Server);
                    log.LogError("Main: Exception error=" + e.Message);
                    log.LogError("Main: Exception error=" + e.StackTrace);
                    if (e.InnerException != null)
                    {
                        log.LogText("Main: InnerException error=" + e.InnerException.Message);
                    }
                }
            }
        }
    }
}
