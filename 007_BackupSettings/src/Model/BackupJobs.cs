using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using BackupSettings.DataAccess;
using BackupUtilities;

namespace BackupSettings.Model
{
    /// <summary>
    /// One backup job as the settings program edits it. It is saved with FlushJobChanges through
    /// BackupJobRepository into BackupConfig's BackupJobs.xml. The Is* options are the job's
    /// schedule options there ("systembackup", "realtimebackup", ...).
    /// </summary>
    public class BackupJobs : INotifyPropertyChanged, IEnumerable<BackupJobItem>
    {
        internal readonly List<string> mOptions = new List<string>();
        /// <summary>
        /// Created by CreateSystemJob and not saved yet.
        /// </summary>
        internal bool mIsNew;
        private string mJobName;
        private bool mIsJobSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool Option(string name)
        {
            return mOptions.Contains(name);
        }

        private void Option(string name, bool value, string property = null)
        {
            mOptions.Remove(name);
            if (value)
            {
                mOptions.Add(name);
            }
            if (property != null)
            {
                OnPropertyChanged(property);
            }
        }

        public Guid JobId { get; set; }

        public string JobName
        {
            get { return mJobName; }
            set { mJobName = value; OnPropertyChanged("JobName"); }
        }

        public string SourceSignature { get; set; } = string.Empty;
        public string TargetSignature { get; set; } = string.Empty;
        public string VhdSignature { get; set; } = string.Empty;
        public string VhdHost { get; set; } = string.Empty;
        public BackupSchedule Schedule { get; set; } = new BackupSchedule { triggers = new int[39] };
        public List<BackupJobItem> JobItems { get; set; } = new List<BackupJobItem>();

        /// <summary>
        /// BackupCreationStatus; 0 until the job has been confirmed or saved by the job browser.
        /// </summary>
        public int BackupCreationStatus { get; set; }

        /// <summary>
        /// Date of the last backup of the job, empty before the first one.
        /// </summary>
        public string LastBackupDate { get; set; } = string.Empty;

        /// <summary>
        /// A first (full) backup has run; clearing it also clears LastBackupDate, so the next
        /// backup is a full one.
        /// </summary>
        public bool IsInitialBackupComplete
        {
            get { return LastBackupDate != string.Empty; }
            set
            {
                if (!value)
                {
                    LastBackupDate = string.Empty;
                }
            }
        }

        /// <summary>
        /// The row is selected in the job list (not saved).
        /// </summary>
        public bool IsJobSelected
        {
            get { return mIsJobSelected; }
            set { mIsJobSelected = value; OnPropertyChanged("IsJobSelected"); }
        }

        public bool IsSystemBackup { get { return Option("systembackup"); } set { Option("systembackup", value); } }
        public bool IsVhdSystemBackup { get { return Option("vhdsystembackup"); } set { Option("vhdsystembackup", value); } }
        public bool IsCloudBackup { get { return Option("cloudjob"); } }
        public bool IsDataBackup { get { return !IsSystemBackup && !IsCloudBackup; } }
        public bool IsRealTimeBackup { get { return Option("realtimebackup"); } set { Option("realtimebackup", value); } }
        public bool IsShutdownOnComplete { get { return Option("shutdownoncomplete"); } set { Option("shutdownoncomplete", value, "IsShutdownOnComplete"); } }
        public bool IsUsbBoot { get { return Option("usbboot"); } set { Option("usbboot", value); } }
        public bool IsCreateBootMenu { get { return Option("createbootmenu"); } set { Option("createbootmenu", value); } }
        public bool IsBootSafeMode { get { return Option("bootsafemode"); } set { Option("bootsafemode", value); } }
        public bool IsRansomwareProtection { get { return Option("ransomwareprotection"); } set { Option("ransomwareprotection", value); } }
        public bool IsExtraDataDrive { get { return Option("extradatadrive"); } set { Option("extradatadrive", value); } }
        public bool IsBackupMonitoring { get { return Option("backupmonitoring"); } set { Option("backupmonitoring", value, "IsBackupMonitoring"); } }
        public bool IsPurgeVhds { get { return Option("purgevhds"); } set { Option("purgevhds", value); } }
        public bool IsFullSystemSchedule { get { return Option("fullsystemschedule"); } set { Option("fullsystemschedule", value); } }

        /// <summary>
        /// The target folders of the job, one per job browser tab: each item's target without its
        /// last part (the source drive letter), e.g. "E:\Backups\&lt;version&gt;" for
        /// "E:\Backups\&lt;version&gt;\C".
        /// </summary>
        public List<string> mUniqueTargets
        {
            get
            {
                List<string> targets = new List<string>();
                foreach (BackupJobItem item in JobItems)
                {
                    string target = item.TargetPath.Remove(Math.Max(item.TargetPath.LastIndexOf('\\'), 0));
                    if (target.Length < 3)
                    {
                        target += "\\";
                    }
                    if (!targets.Contains(target))
                    {
                        targets.Add(target);
                    }
                }
                return targets;
            }
        }

        public BackupJobItem this[int index]
        {
            get { return JobItems[index]; }
        }

        public IEnumerator<BackupJobItem> GetEnumerator()
        {
            return JobItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void UpdateTargeteSignature(string sourceSignature, string targetSignature)
        {
            if (sourceSignature != string.Empty)
            {
                SourceSignature = sourceSignature;
            }
            TargetSignature = targetSignature;
        }

        public void RemoveSchedule()
        {
            Schedule.triggers = new int[39];
            Schedule.triggerCount = 0;
        }

        public void FlushJobChanges()
        {
            BackupJobRepository.Instance.FlushJob(this);
        }

        /// <summary>
        /// The restore program's job: the items (a source in the backup, its target folder) are
        /// saved as the restore job that the server's RestoreData message copies back.
        /// </summary>
        public void CreateRestoreJob(List<BackupJobItem> items)
        {
            JobItems = items;
            BackupJobRepository.Instance.FlushRestoreJob(this);
        }

        /// <summary>
        /// Adds the new job to the list and, with flushJob, saves it. A job backing up to a network
        /// share gets the network target signature.
        /// </summary>
        public void AppendNewJob(bool flushJob, bool isNetworkTarget)
        {
            BackupJobRepository.Instance.AppendJob(this, isNetworkTarget);
            if (flushJob)
            {
                FlushJobChanges();
            }
        }

        public void RemoveJob()
        {
            BackupConfig.Instance.RemoveBackupJob(JobId);
        }

        /// <summary>
        /// Tells the server that the job was added, changed or removed, so it reloads the jobs and
        /// restarts the real-time watchers.
        /// </summary>
        public void ServerUpdateJob(bool isNewOrEdited, bool isRemoved = false)
        {
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.StartFileWatcher;
            MainWindow.mServicePipe.SendMessage(message);
            MainWindow.mAppLog.LogText("ServerUpdateJob: SendMessage=StartFileWatcher job=" + JobId + (isRemoved ? " removed" : string.Empty));
        }

        /// <summary>
        /// The job's monitoring was switched: the server reloads the jobs and their watchers.
        /// </summary>
        public void ServerUpdateWatcher()
        {
            ServerUpdateJob(false);
        }
    }
}
