/*
 * Relays timer Elapsed events to one static, parameterless status callback, ignoring the timer's
 * source and event arguments.
 */
using BackupUtilities;
using System;
using System.Timers;

namespace BackupMonitor
{
    public class BackupProgressMonitorTimer
    {
        public delegate void BackupStatusDelegate();
        public static BackupStatusDelegate mBackupStatusCallback = null;

        public static void BackupStatusCallback(Object source, ElapsedEventArgs e)
        {
            // While unassigned, the handler is a no-op.
            if (mBackupStatusCallback != null)
                mBackupStatusCallback();
        }
    }
}
