namespace BackupEngine
{
    /// <summary>
    /// Run state shared with the server: the pause and cancel flags its messages set (1 = set),
    /// and the piece size the read queue cuts files into (set in MB, as the options store it).
    /// </summary>
    public class BackupData
    {
        public static BackupData Inst = new BackupData();
        public static volatile int mBackupCancelled;
        public static volatile int mBackupPaused;

        public int mQueueBufferSize = 20 << 20;

        public void SetQueueBufferSize(int size)
        {
            if (size > 0) mQueueBufferSize = size << 20;
        }
    }

    public static class ErrorHandling
    {
        public const int ERROR_CANCELLED = 1223;
        public const int ERROR_DISK_FULL = 112;
    }
}
