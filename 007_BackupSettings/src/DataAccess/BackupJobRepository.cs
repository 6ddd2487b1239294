/*
 * A lazily created singleton that holds the editable job list and mirrors it to and from
 * BackupConfig. LoadBackupJobs rebuilds mJobs from the configuration, records where the system
 * jobs sit, sets the system-job flags and reattaches the current job by its id. CreateSystemJob
 * and AppendJob add jobs in memory only. FlushJob writes one job back, storing drive-letter
 * targets by their partition signature. FlushJobNames and RemoveUnusedJobs work on the
 * configuration directly, and FlushRestoreJob writes a separate restore file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;

namespace BackupSettings.DataAccess
{
    /// <summary>
    /// The jobs of BackupJobs.xml, read and written through BackupConfig: the one store of jobs.
    /// The item targets are kept there as partition signatures ("0x1234ABCD-1\Backups"), here as
    /// drive letters once ConvertJobItemsFromStringsToLetters has run.
    /// </summary>
    public class BackupJobRepository : IEnumerable<BackupJobs>
    {
        /// <summary>
        /// AppendJob stores this in place of a device signature as the TargetSignature of a job
        /// whose target is on the network.
        /// </summary>
        public const string NetworkTargetSignature = "0x87654321";

        private static BackupJobRepository mInstance;

        public ObservableCollection<BackupJobs> mJobs = new ObservableCollection<BackupJobs>();
        public BackupJobs mCurrentJob;
        public Guid mCurrentJobGuid = Guid.Empty;
        /// <summary>
        /// Both indices are -1 when no such job was read; otherwise LoadBackupJobs sets each to the
        /// position in mJobs of the last matching job, so with several matches the last one wins.
        /// </summary>
        public int mSystemJobIndex = -1;
        public int mSystemVhdJobIndex = -1;
        /// <summary>
        /// Set to the job count on each load and raised by AppendJob; nothing here lowers it.
        /// </summary>
        public int mVisibleJobCount;

        public static BackupJobRepository Instance
        {
            get { return mInstance ?? (mInstance = new BackupJobRepository()); }
        }

        public static BackupJobRepository Inst
        {
            get { return Instance; }
        }

        /// <summary>
        /// LoadBackupJobs sets these three flags together, so at most one of them is true right
        /// after a load.
        /// </summary>
        public bool OnlyCloneSystemJobsExists { get; set; }
        public bool OnlyVhdSystemJobsExists { get; set; }
        public bool BothSystemJobsExist { get; private set; }

        public bool NoSystemJobsExist
        {
            get { return !BothSystemJobsExist && !OnlyCloneSystemJobsExists && !OnlyVhdSystemJobsExists; }
        }

        /// <summary>
        /// Passes straight to the collection, which throws ArgumentOutOfRangeException for an index
        /// outside 0..Count-1.
        /// </summary>
        public BackupJobs this[int index]
        {
            get { return mJobs[index]; }
        }

        public IEnumerator<BackupJobs> GetEnumerator()
        {
            return mJobs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Rereads the jobs; the current job becomes its reloaded copy (the job of mCurrentJobGuid
        /// when there is none yet), null when it is gone. A new system job not saved yet stays.
        /// </summary>
        public void LoadBackupJobs()
        {
            BackupConfig config = BackupConfig.Instance;
            config.ReadBackupJobs();

            ObservableCollection<BackupJobs> jobs = new ObservableCollection<BackupJobs>();
            bool cloneJob = false;
            bool vhdJob = false;
            // The id is taken before mCurrentJob is cleared so the reloaded copy can be matched;
            // without a current job the saved mCurrentJobGuid is used.
            Guid currentJobId = mCurrentJob != null ? mCurrentJob.JobId : mCurrentJobGuid;
            mSystemJobIndex = -1;
            mSystemVhdJobIndex = -1;
            // A job still flagged mIsNew exists only in memory and would be lost by the reload, so
            // it is kept; any other current job is dropped and stays null unless its id turns up
            // again.
            mCurrentJob = mCurrentJob != null && mCurrentJob.mIsNew ? mCurrentJob : null;
            foreach (BackupConfig.JobData data in config.GetBackupJobs())
            {
                BackupJobs job = new BackupJobs
                {
                    JobId = data.setGuid,
                    JobName = data.JobName,
                    SourceSignature = data.sourceSigniture,
                    TargetSignature = data.targetSigniture,
                    VhdSignature = data.vhdSigniture,
                    VhdHost = data.VhdHost,
                    LastBackupDate = data.LastBackup,
                    BackupCreationStatus = data.CreationStatus
                };
                job.mOptions.AddRange(data.Schedule.Options);
                // The schedule type and name are not read from the configuration but rebuilt on
                // every load from the product name and the job id.
                job.Schedule.type = BackupConfig.JobScheduleType.EveryDay;
                job.Schedule.name = global::Shared.SkinSettingsAccess.ProductName + " - Backup Job {" + job.JobId + "}";
                job.Schedule.fullBackupMask = data.Schedule.fullBackupMask;
                // Cloned so that editing the job's triggers leaves the configuration's array
                // untouched until FlushJob copies them back.
                job.Schedule.triggers = (int[])data.Schedule.triggers.Clone();
                // Zero marks an unused slot, so a job with only the daily slot and slot 9 set gets
                // a count of 2.
                job.Schedule.triggerCount = Array.FindAll(job.Schedule.triggers, trigger => trigger != 0).Length;
                foreach (BackupConfig.ItemData item in config.GetBackupJobItems(data))
                {
                    // jobs.Count is the index this job will get in mJobs when it is added below.
                    job.JobItems.Add(BackupJobItem.CreateJobItem(item.mSourcePath, item.mDestPath, (uint)item.mItemNum, (uint)jobs.Count));
                }

                // The VHD test comes first because a VHD job can also have IsSystemBackup set
                // (CreateSystemJob sets both), and it must count only as a VHD job.
                if (job.IsVhdSystemBackup)
                {
                    vhdJob = true;
                    mSystemVhdJobIndex = jobs.Count;
                }
                else if (job.IsSystemBackup)
                {
                    cloneJob = true;
                    mSystemJobIndex = jobs.Count;
                }
                // A new unsaved job never matches here because it is not in the configuration, so
                // the job kept above stays current.
                if (job.JobId == currentJobId)
                {
                    mCurrentJob = job;
                }
                jobs.Add(job);
            }

            // The collection is replaced rather than cleared, so any code still holding the old
            // collection keeps seeing the old jobs.
            mJobs = jobs;
            mVisibleJobCount = jobs.Count;
            // For example, clone jobs with no VHD job give OnlyCloneSystemJobsExists true and the
            // other two flags false.
            BothSystemJobsExist = cloneJob && vhdJob;
            OnlyCloneSystemJobsExists = cloneJob && !vhdJob;
            OnlyVhdSystemJobsExists = vhdJob && !cloneJob;
        }

        /// <summary>
        /// Starts a new system job (a VHD one when a VHD signature is given) and makes it the
        /// current job and mCurrentJobGuid (the job the server's messages name); it is saved by its
        /// first FlushJobChanges.
        /// </summary>
        public void CreateSystemJob(string vhdSignature = null)
        {
            // mIsNew lets the job survive LoadBackupJobs until its first FlushJob clears the flag.
            BackupJobs job = new BackupJobs { JobId = Guid.NewGuid(), JobName = AppStrings.JobName_System, IsSystemBackup = true, mIsNew = true };
            job.Schedule.type = BackupConfig.JobScheduleType.EveryDay;
            job.Schedule.name = global::Shared.SkinSettingsAccess.ProductName + " - Backup Job {" + job.JobId + "}";
            if (!string.IsNullOrEmpty(vhdSignature))
            {
                job.IsVhdSystemBackup = true;
                job.VhdSignature = vhdSignature;
            }
            mCurrentJob = job;
            mCurrentJobGuid = job.JobId;
        }

        internal void AppendJob(BackupJobs job, bool isNetworkTarget)
        {
            // A network target overrides the items; otherwise the device signature comes from the
            // drive letter of the first item's target.
            if (isNetworkTarget)
            {
                job.TargetSignature = NetworkTargetSignature;
            }
            else if (job.JobItems.Count > 0 && DeviceRepository.mPartitionLookup.ContainsKey(char.ToUpper(job.JobItems[0].TargetPath[0])))
            {
                // The device of the first target: its partition signature without "-n".
                string partition = DeviceRepository.mPartitionLookup[char.ToUpper(job.JobItems[0].TargetPath[0])];
                // For a partition "0x1234ABCD-1" this keeps "0x1234ABCD". If the letter is not in
                // the lookup, TargetSignature keeps its old value.
                job.TargetSignature = partition.Substring(0, partition.LastIndexOf('-'));
            }
            mJobs.Add(job);
            mVisibleJobCount++;
        }

        /// <summary>
        /// Saves the job; item targets on a drive letter are stored by the letter's partition
        /// signature, so they survive a change of letters.
        /// </summary>
        internal void FlushJob(BackupJobs job)
        {
            BackupConfig config = BackupConfig.Instance;
            // Once the flag is cleared, the next LoadBackupJobs replaces this object with the copy
            // read back from the configuration.
            job.mIsNew = false;
            // An existing entry with this id is updated in place; otherwise a new one is created
            // under the same id.
            BackupConfig.JobData data = config[job.JobId] ?? config.NewJob(job.JobId);
            data.JobName = job.JobName;
            // Null signatures are stored as empty strings.
            data.sourceSigniture = job.SourceSignature ?? string.Empty;
            data.targetSigniture = job.TargetSignature ?? string.Empty;
            data.vhdSigniture = job.VhdSignature ?? string.Empty;
            data.VhdHost = job.VhdHost ?? string.Empty;
            data.LastBackup = job.LastBackupDate;
            data.CreationStatus = job.BackupCreationStatus;
            data.Schedule.fullBackupMask = job.Schedule.fullBackupMask;
            // A job without a trigger array is saved with 39 zero slots, which means no trigger at
            // all.
            data.Schedule.triggers = job.Schedule.triggers != null ? (int[])job.Schedule.triggers.Clone() : new int[39];
            data.Schedule.Options.Clear();
            data.Schedule.Options.AddRange(job.mOptions);
            // The option is added only when it is missing, so saving twice never duplicates it.
            if (job.IsDataBackup && !data.Schedule.Options.Contains("databackup"))
            {
                data.Schedule.Options.Add("databackup");
            }

            // The configuration's item list is cleared and refilled, so item numbers restart at 0
            // in the order of JobItems.
            List<BackupConfig.ItemData> items = config.GetBackupJobItems(data);
            items.Clear();
            foreach (BackupJobItem item in job.JobItems)
            {
                string target = item.TargetPath;
                // For example, "D:\Backups" with D mapped to "0x1234ABCD-1" becomes
                // "0x1234ABCD-1\Backups". Paths that do not start with a known letter and a colon
                // are stored unchanged.
                if (target.Length > 2 && target[1] == ':' && DeviceRepository.mPartitionLookup.ContainsKey(char.ToUpper(target[0])))
                {
                    target = DeviceRepository.mPartitionLookup[char.ToUpper(target[0])] + target.Substring(2);
                }
                items.Add(new BackupConfig.ItemData { mSourcePath = item.SourcePath, mDestPath = target, mItemNum = items.Count });
            }
            config.WriteBackupJob(data);
        }

        /// <summary>
        /// Writes RestoreJob.xml: one job whose items have a source and a target.
        /// </summary>
        internal void FlushRestoreJob(BackupJobs job)
        {
            // The file holds an itemcount element followed by one item element per job item, and
            // each call overwrites it.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement node = (System.Xml.XmlElement)doc.AppendChild(doc.CreateElement("job"));
            node.AppendChild(doc.CreateElement("itemcount")).InnerText = job.JobItems.Count.ToString();
            foreach (BackupJobItem item in job.JobItems)
            {
                System.Xml.XmlNode itemNode = node.AppendChild(doc.CreateElement("item"));
                itemNode.AppendChild(doc.CreateElement("source")).InnerText = item.SourcePath;
                itemNode.AppendChild(doc.CreateElement("target")).InnerText = item.TargetPath;
            }
            doc.Save(Logging.GetRestoreJobPath());
        }

        /// <summary>
        /// Saves the names typed into the job list.
        /// </summary>
        public void FlushJobNames()
        {
            // Only jobs that are already in the configuration and whose name changed are written;
            // unsaved new jobs are skipped.
            foreach (BackupJobs job in mJobs)
            {
                BackupConfig.JobData data = BackupConfig.Instance[job.JobId];
                if (data != null && data.JobName != job.JobName)
                {
                    data.JobName = job.JobName;
                    BackupConfig.Instance.WriteBackupJob(data);
                }
            }
        }

        /// <summary>
        /// Removes the jobs saved without an id (a null guid).
        /// </summary>
        public void RemoveUnusedJobs()
        {
            // The loop runs over a copy because RemoveBackupJob changes the configuration's job
            // list while it is walked.
            foreach (BackupConfig.JobData data in new List<BackupConfig.JobData>(BackupConfig.Instance.GetBackupJobs()))
            {
                if (data.setGuid == Guid.Empty)
                {
                    BackupConfig.Instance.RemoveBackupJob(data.setGuid);
                    MainWindow.mAppLog.LogText("RemoveUnusedJobs: Removed job=" + data.setGuid);
                }
            }
        }
    }
}
