/*
 * Holds the fixed local named-pipe paths for progress, restore and service messages.
 */
namespace BackupUtilities
{
    public class PipeAccess
    {
        public static string Progress = @"\\.\pipe\ProgressPipe";
        public static string Restore = @"\\.\pipe\RestorePipe";
        public static string Service = @"\\.\pipe\ServicePipe";
    }
}
