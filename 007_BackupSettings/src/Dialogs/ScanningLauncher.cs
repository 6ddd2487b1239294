using BackupSettings.Shared;
using Shared;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace BackupSettings.Dialogs
{
    public static class ScanningLauncher
    {
        public static CloseDialogDelegate mCloseDialogCallback;
        public static UpdateScanningPathDelegate mUpdateScanningPathCallback;
        public delegate void CloseDialogDelegate();
        public delegate void UpdateScanningPathDelegate(string path);

        public static void LaunchScanner()
        {
            try
            {
                // Show the wait cursor from this thread
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                {
                    // Invoked from the background thread, because OverrideCursor must be set on
                    // the UI thread.
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                }));

                // This thread is the master thread. It will primarily exit after the scanner thread exits or fails.
                // The mLock.WaitOne() blocks this master thread until the scanner thread exits, so the dialog
                // is only closed after the scan has finished.
                ScanningForDataExclusion o = ScanningForDataExclusion.Inst;
                o.mUpdateScanningPathCallback = mUpdateScanningPathCallback;
                o.CreateScanningDictionary();
                // Blocks until the scanner signals mLock. If it never signals, the cursor stays on
                // wait and the dialog never closes.
                o.mLock.WaitOne();
               

                // Just hide the wait cursorat this point because the scanner screen is closing
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    // A null callback throws inside the dispatcher and is caught below, which
                    // leaves the cursor already reset.
                    mCloseDialogCallback();
                }));
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("LaunchScanner: Exception error=" + ex.Message);
            }
        }


    }
}
