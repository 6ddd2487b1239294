/*
 * Runs one long-lived writer task that drains a bounded FileQueueItem queue and hands each item to
 * the mBackupQueueFileCallback delegate, while other code fills the queue through
 * mBackupItemQueue. The writer stops on the empty-name marker, which Dequeue yields once Complete
 * is set and the queue is empty. It also stops after the callback reports a full disk or a
 * cancellation. Queue limits come from BackupConfig at construction, and optionally again at each
 * launch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BackupUtilities;

namespace BackupEngine
{
    public class FileBackupItemManager
    {
        public delegate int BackupQueueFileDelegate(FileQueueItem file);
        public BackupQueueFileDelegate mBackupQueueFileCallback;
        private Logging mLog;

        public FileBackupItemManager(Logging log)
        {
            mLog = log;
            mBackupItemQueue = new BackupItemQueue<FileQueueItem>(BackupConfig.Instance.ConfigBackupReadQueueLimit);
        }

        public BackupItemQueue<FileQueueItem> mBackupItemQueue;

        public Task LaunchWriteThread(bool readQueueSettings)
        {
            // When the read queue is disabled, no task is started and callers get null.
            if (!BackupConfig.Instance.ConfigBackupReadQueueEnabled) return null;
            if (readQueueSettings)
            {
                mBackupItemQueue.QueueSize = BackupConfig.Instance.ConfigBackupReadQueueLimit;
                BackupData.Inst.SetQueueBufferSize(BackupConfig.Instance.ConfigBackupReadQueueBufSize);
            }
            // Cleared before the task starts so that a Complete left over from an earlier run does
            // not make the new writer exit on its first empty Dequeue.
            mBackupItemQueue.Complete = false;
            return Task.Factory.StartNew(() =>
            {
                for (;;)
                {
                    try
                    {
                        var file = mBackupItemQueue.Dequeue();
                        if (file.FullSrcName == string.Empty) { mLog.LogText("LaunchWriteThread: Thread iteration -> Exit from empty path"); break; }
                        var error = 0;
                        // With no callback set, items are dequeued and dropped with error 0.
                        if (mBackupQueueFileCallback != null) error = mBackupQueueFileCallback(file);
                        // A full disk and cancellation stop the writer; setting Error makes
                        // blocked and later Enqueue calls return this code instead of waiting on
                        // a queue nobody drains.
                        if (error == ErrorHandling.ERROR_DISK_FULL || error == ErrorHandling.ERROR_CANCELLED)
                        {
                            mBackupItemQueue.Error = error; break;
                        }
                    }
                    catch (Exception e) { mLog.LogError("LaunchWriteThread: Message=" + e.Message); }
                }
                mLog.LogText("LaunchWriteThread: Thread exited: " + Thread.CurrentThread.ManagedThreadId);
                
                return;
            }, TaskCreationOptions.LongRunning);
        }
    }
}
