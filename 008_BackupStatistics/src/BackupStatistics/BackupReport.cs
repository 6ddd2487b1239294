using System;
using BackupStatistics.Resources;
using BackupUtilities;
using SqlItemQueue;

namespace BackupStatistics
{
    /// <summary>
    /// One line of the results list: a report row the server adds after every run, with the job
    /// name and target read from the backup jobs.
    /// </summary>
    public class BackupReport
    {
        public SQLiteReportItem Item { get; private set; }
        public string Job { get; private set; }
        public string To { get; private set; }

        public string Date { get { return Item.StartDate; } }
        // The server stores 1 for full runs and 0 for incremental ones.
        public string Type { get { return Item.BackupType == 0 ? StatStrings.BackupType_Incremental : StatStrings.BackupType_System; } }
        public string Result { get { return ResultText(Item.BackupStatus); } }
        public uint Files { get { return Item.FileTotal; } }
        public string Bytes { get { return Item.ByteTotal.ToFileSize(); } }

        public BackupReport(SQLiteReportItem item, BackupConfig config)
        {
            Item = item;

            // A deleted job keeps its reports; they are shown under the data job name with no
            // target.
            BackupConfig.JobData job = config[item.SetGuid];
            if (job != null && !string.IsNullOrEmpty(job.JobName))
                Job = job.JobName;
            else
                Job = (job != null && (job.Schedule.IsSystemBackup || job.Schedule.IsVhdSystemBackup)) ? StatStrings.JobName_System : StatStrings.JobName_Data;

            To = string.Empty;
            foreach (BackupConfig.ItemData target in config.GetBackupJobItems(item.SetGuid))
            {
                To = target.mDestPath == string.Empty ? string.Empty : System.IO.Path.GetPathRoot(target.mDestPath);
                break;
            }
        }

        /// <summary>
        /// The text for a run's result code, as the settings program shows it after a run.
        /// </summary>
        public static string ResultText(int status)
        {
            switch ((ErrorCodes)status)
            {
                case ErrorCodes.ERROR_SUCCESS:
                    return StatStrings.BackupResult_Success;
                case ErrorCodes.ERROR_CANCELLED:
                    return StatStrings.BackupResult_Cancel;
                case ErrorCodes.ERROR_DISK_FULL:
                    return StatStrings.BackupResult_DriveFull;
                case ErrorCodes.ERROR_DEVICE_NOT_CONNECTED:
                    return StatStrings.BackupResult_Disconnected;
                case ErrorCodes.ERROR_SHADOWCOPY:
                    return StatStrings.BackupResult_ShadowCopy;
                case ErrorCodes.ERROR_BAD_ENVIRONMENT:
                    return StatStrings.BackupResult_Inaccessible;
                case ErrorCodes.ERROR_MEDIA_UNAVAILABLE:
                    return StatStrings.BackupResult_Unavailable;
                // The server's code for a run that copied nothing but had list or shadow copy errors.
                case ErrorCodes.NO_FILES_BACKED_UP_ERROR:
                    return StatStrings.BackupResult_Incomplete;
                default:
                    return StatStrings.BackupResult_Fail;
            }
        }
    }
}
