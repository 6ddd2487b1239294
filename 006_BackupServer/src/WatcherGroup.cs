/*
 * Keeps one file-system watcher per item of every local backup job and turns each change event
 * into work on the thread pool. StartWatcher and StopWatcher share mLock and the Guid-keyed
 * mWatcherJobHash. StartWatcher first stops and disposes the old watchers, then rebuilds the table
 * job by job. OnChanged builds an SQLiteFileItem from the event. It passes that item to a
 * ChangedThread, together with a callback that records a version in the job's SQLiteFileVersions.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using BackupUtilities;
using SqlItemQueue;

namespace BackupServer
{
    /// <summary>
    /// The watchers of one backup job, one per job item.
    /// </summary>
    public class SetData
    {
        public struct WatchItem
        {
            public TurboWatcher watcher;
        }

        public WatchItem[] ItemArray;
    }

    /// <summary>
    /// Watches every item of every local backup job and hands each change to a ChangedThread on
    /// the thread pool.
    /// </summary>
    public class WatcherGroup
    {
        /// <summary>
        /// Job Guid to SetData.
        /// </summary>
        public Hashtable mWatcherJobHash = new Hashtable();

        /// <summary>
        /// Serializes StartWatcher and StopWatcher so one cannot rebuild the table while the other
        /// clears it.
        /// </summary>
        private readonly object mLock = new object();

        /// <summary>
        /// Stops any running watchers, merges the changes queued while a backup ran back into the
        /// schedule queue, then starts one watcher per job item.
        /// </summary>
        public bool StartWatcher()
        {
            lock (mLock)
            {
                // StopWatcher takes mLock again, and a C# lock is re-entrant on the same thread,
                // so this does not deadlock.
                StopWatcher();
                try
                {
                    // The job file names targets by partition signature; queued rows need the letters.
                    new DeviceList(false, BackupServer.mServerLog).ConvertBackupJobItemsFromStringsToLetters();
                    foreach (BackupConfig.JobData job in Form1.mBackupConfig.GetBackupJobs())
                    {
                        // This runs before the cloud check, so cloud jobs have their rows
                        // transferred even though they get no watchers.
                        Form1.mDbPause.TransferDatebaseItems(job.setGuid, SqlDatabaseType.SqlSchedule);
                        if (job.Schedule.IsCloudJob)
                        {
                            continue;
                        }

                        var items = Form1.mBackupConfig.GetBackupJobItems(job);
                        SetData sd = new SetData();
                        sd.ItemArray = new SetData.WatchItem[items.Count];
                        // One versions database per job, shared by all of that job's watchers and
                        // by the callbacks their events queue.
                        SQLiteFileVersions versions = new SQLiteFileVersions(BackupServer.ShortJobId(job.setGuid), false, BackupServer.mServerLog);

                        for (int i = 0; i < items.Count; i++)
                        {
                            TurboWatcher w = new TurboWatcher();
                            w.mSetGuid = job.setGuid;
                            w.mItemNum = items[i].mItemNum;
                            w.mSourcePath = items[i].mSourcePath;
                            w.mDestPath = items[i].mDestPath;
                            w.mCdp = job.Schedule.IsRealTimeBackup;
                            w.mCopyPermissions = job.Schedule.IsSystemBackup;
                            w.mFileVersionDb = versions;
                            sd.ItemArray[i].watcher = w;
                            // An item whose path cannot be watched is logged and stays in
                            // ItemArray without raising events; the job's other items still watch.
                            try
                            {
                                w.Path = w.mSourcePath;
                                w.IncludeSubdirectories = true;
                                w.Changed += OnChanged;
                                w.Created += OnChanged;
                                w.Renamed += OnChanged;
                                w.EnableRaisingEvents = true;
                            }
                            catch (Exception e)
                            {
                                BackupServer.mServerLog.LogError("StartWatcher: " + w.mSourcePath + " exception error=" + e.Message);
                            }
                        }
                        // The indexer replaces any entry under the same Guid, so only the last
                        // duplicate job keeps its watchers.
                        mWatcherJobHash[job.setGuid] = sd;
                    }
                }
                catch (Exception e)
                {
                    // Jobs stored before the exception stay in the table and keep watching.
                    BackupServer.mServerLog.LogError("StartWatcher: Exception error=" + e.Message);
                    return false;
                }
            }
            return true;
        }

        public bool StopWatcher()
        {
            lock (mLock)
            {
                foreach (SetData sd in mWatcherJobHash.Values)
                {
                    // WatchItem is a struct, so the loop gets a copy, but the watcher field is a
                    // reference, so the real watcher is stopped.
                    foreach (SetData.WatchItem item in sd.ItemArray)
                    {
                        item.watcher.EnableRaisingEvents = false;
                        item.watcher.Dispose();
                    }
                }
                mWatcherJobHash.Clear();
            }
            return true;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            TurboWatcher w = (TurboWatcher)sender;
            // For a rename the old path comes first and the new path second; other events pass the
            // same path twice.
            SQLiteFileItem msg = new SQLiteFileItem((e as RenamedEventArgs)?.OldFullPath ?? e.FullPath, e.FullPath, 0, w.mDestPath,
                string.Empty, 0, w.mSetGuid, w.mItemNum, w.mCopyPermissions, 0);
            // The callback returns 0 when AccessVersions adds the version and 1 otherwise.
            ChangedThread changed = new ChangedThread(e.ChangeType, msg, w.mCdp,
                (source, backup) => w.mFileVersionDb.AccessVersions(source, backup, DatabaseAccessType.DatabaseAdd) ? 0 : 1);
            // The handler returns at once, so changes to one file may be processed in parallel and
            // out of order.
            ThreadPool.QueueUserWorkItem(changed.ThreadProc);
        }
    }
}
