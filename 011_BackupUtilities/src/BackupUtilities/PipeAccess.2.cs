/*
 * Holds the named-pipe paths for the progress, restore and service channels as static strings.
 */
using System;

namespace BackupUtilities
{
    public class PipeAccess
    {
        public PipeAccess()
        {
        }

        public static string Progress = @"\\.\pipe\ProgressPipe";
        public static string Restore = @"\\.\pipe\RestorePipe";
        public static string Service = @"\\.\pipe\ServicePipe";
    }
}
