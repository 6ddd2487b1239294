using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// The log and service pipe that the job and VHD model shared from 007 reads from its window;
    /// here they are the restore window's.
    /// </summary>
    internal static class MainWindow
    {
        public static Logging mAppLog { get { return RestoreData.MainWindow.Instance.mAppLog; } }
        public static PipeClient mServicePipe { get { return RestoreData.MainWindow.Instance.mServicePipe; } }
    }
}
