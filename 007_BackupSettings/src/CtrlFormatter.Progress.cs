/*
 * Turns progress messages that arrive as raw bytes from the service pipe into UI updates.
 * UpdateProgress waits on mProgressLock and resets it, unmarshals a ProgressStruct, clamps its
 * percent to 100 and stores it with the progress type in shared fields. When the percent is
 * nonzero and differs from mCurrentProgress, it starts a BackgroundWorker on the UI thread wired
 * to the bw_ handlers, leaving the lock reset. Otherwise it sets the lock again and sends
 * ProgessUpdateResponse itself. UpdateEncryptionProgress reads a text percentage from the bytes
 * and shows it in FormatterCaption.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media.Animation;


namespace BackupSettings
{
    public partial class CtrlFormatter : UserControl
    {
        static private BackupUtilities.BackupConfig mBackupConfig = BackupUtilities.BackupConfig.Instance;
        static public CtrlFormatter mInstance = null;
        /// <summary>
        /// Evaluated once at type initialization; the as cast leaves this null if the application's
        /// main window is not a MainWindow.
        /// </summary>
        static public MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        private static ulong mTotalGridSize = 560;      // Total pixels of the grid reprsenting max bytes
        private static Timer mDefaultConfigTimer = null;
        private static ulong[,] mMinPartSizeLookup = new ulong[17, 2];
        static public bool mIsSourceDiskReady = false;
        static ProgressBar mCurrentBar = null;
        static private Timer mTimer = null;

        static public bool mIsSiteInfoEncryptionSet = false;


        public void UpdateProgress(byte[] message)
        {
            try
            {
                // Wait for lock
                if (mProgressLock.WaitOne(-1))
                {
                    // WaitOne(-1) waits without a timeout, and resetting right after makes the
                    // next UpdateProgress call block until the lock is set again.
                    mProgressLock.Reset();

                    // Get the service message
                    PipeServer.ProgressStruct Progress;
                    // Only the struct's size is copied, so a message shorter than that makes
                    // Marshal.Copy throw, and the catch below handles it.
                    int size = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
                    IntPtr ptr = Marshal.AllocHGlobal(size);
                    Marshal.Copy(message, 0, ptr, size);
                    Progress = (PipeServer.ProgressStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.ProgressStruct));
                    Marshal.FreeHGlobal(ptr);

                    // Set mNewProgess variable
                    mNewProgress = Progress.percent;
                    // Caps the stored percent, so a reported 130 becomes 100; the log line below
                    // still shows the raw value.
                    if (mNewProgress > 100)
                    {
                        mNewProgress = 100;
                    }
                    mProgressType = Progress.value;

                    // Has the progress changed?
                    if ((mNewProgress != 0) && (mNewProgress != mCurrentProgress))
                    {
                        // Start the background worker on the UI thread
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(delegate 
                        {
                            // Create a Background worker
                            BackgroundWorker mWorker = new BackgroundWorker()
                            {
                                WorkerReportsProgress = true,
                                WorkerSupportsCancellation = false
                            };

                            // Assign Handlers
                            mWorker.DoWork += new DoWorkEventHandler(bw_DoWork);
                            // Each accepted update gets a new worker with these handlers, run from
                            // inside the Dispatcher callback.
                            mWorker.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                            mWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

                            // Start the Actual Work
                            mWorker.RunWorkerAsync();

                        }), null);
                    }
                    else
                    {
                        // ignore update
                        mProgressLock.Set();

                        // Create service response
                        PipeServer.MessageStruct response = default(PipeServer.MessageStruct);
                        // Reached for a zero or unchanged percent: the lock is set above, and the
                        // service still receives a ProgessUpdateResponse for the skipped update.
                        response.id = PipeServer.MessageFlag.ProgessUpdateResponse;

                        // Send service response
                        MainWindow.mServicePipe.SendMessage(response);
                        MainWindow.mAppLog.LogText("SendMessage=ProgessUpdateResponse, no update");
                    }

                    MainWindow.mAppLog.LogText("ProgressFormatter: UpdateProgress -> value=" + Progress.value + ", percent=" + Progress.percent);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the message reuses the bw_RunWorkerCompleted
                // prefix.
                string mLogMsg = "bw_RunWorkerCompleted: Exception Error=" + ex.Message;
                MainWindow.mAppLog.LogError(mLogMsg);
            }
        }

        public void UpdateEncryptionProgress(byte[] message)
        {
            try
            {
                // Get progress string
                int size = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
                IntPtr ptr = Marshal.AllocHGlobal(size);
                Marshal.Copy(message, 0, ptr, size);
                // Reads a null-terminated string from the copied bytes, bounded by the
                // ProgressStruct size rather than the message length.
                string mPrgString = Marshal.PtrToStringAuto(ptr);
                Marshal.FreeHGlobal(ptr);

                // Drops the first character, and an empty string throws here into the catch.
                mPrgString = mPrgString.Substring(1);
                // Invoke runs the caption update on the UI thread and waits for it, because
                // FormatterCaption is a UI element.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
                {
                    // For a string of 42 the caption becomes the Encrypt_InProgress text followed
                    // by " - 42%".
                    FormatterCaption.Text = BackupSettings.Resources.AppStrings.Encrypt_InProgress + " - " + mPrgString + "%";
                }));

                MainWindow.mAppLog.LogText("ProgressFormatter: UpdateEncryptionProgress -> percent=" + mPrgString + "%");
            }
            catch (Exception ex)
            {
                string mLogMsg = "bw_RunWorkerCompleted: Exception Error=" + ex.Message;
                MainWindow.mAppLog.LogError(mLogMsg);
            }
        }
    }
}
