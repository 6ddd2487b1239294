/*
 * Handles one file-system watcher event for a backup job and routes the item either to an
 * immediate backup or to a queue. The constructor stores the change type, the item record, the CDP
 * flag and the version callback. ThreadProc is the worker entry. It checks the job's exclusions,
 * sets the item's flags and size, and applies size limits. In CDP mode it backs the item up at
 * once through BackupCdpWatcherItem, or moves the existing copy on a rename. Otherwise it queues
 * the item in the schedule or pause database. In CDP mode the item is held in the transaction
 * database for the duration of the work. BackupCdpWatcherItem drives the shared backup engine
 * under a static lock. It records the result in the backup, errors or schedule database.
 */
using System;
using BackupUtilities;
using SqlItemQueue;
using static BackupServer.Form1;
using static BackupServer.BackupServer;
using WatcherChangeType = System.IO.WatcherChangeTypes;
using Alphaleonis.Win32.Filesystem;
using BackupEngine;

namespace BackupServer
{
    /// <summary>
    /// Content changed thread handler
    /// </summary>
    public class ChangedThread
    {
        /// <summary>
        /// private member variables used as input paramaters
        /// </summary>
        private WatcherChangeType mChangeType;
        /// <summary>
        /// Watcher record for the changed item; ThreadProc rewrites its Size, Dir, Path and
        /// BackupPath fields as it classifies the event.
        /// </summary>
        private SQLiteFileItem mMsg;
        /// <summary>
        /// When true the event takes the real-time path: it is registered in the transaction
        /// database and backed up at once instead of being queued.
        /// </summary>
        private bool mCdp;
        /// <summary>
        /// Passed on unchanged to the backup engine for each file copy it makes.
        /// </summary>
        private BackupObject.FileVersionDelegate mVersionCallback;

        /// <summary>
        /// Directory of the entry executable, computed once when the class is first used.
        /// </summary>
        private static string mAppPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

        /// <summary>
        /// Worker thread constructor saves class variables for thread
        /// </summary>
        /// <param name="changeType"></param>
        /// <param name="msg"></param>
        /// <param name="cdp"></param>
        /// <param name="myMethodName"></param>
        public ChangedThread(WatcherChangeType changeType, SQLiteFileItem msg, bool cdp, BackupObject.FileVersionDelegate myMethodName)
        {
            mMsg = msg;
            mChangeType = changeType;
            mCdp = cdp;
            mVersionCallback = myMethodName;
        }

        /// <summary>
        /// Worker thread procedure
        /// </summary>
        /// <param name="o"></param>
        public void ThreadProc(Object o)
        {
            // The state argument is not read; all input comes from the constructor's fields. The
            // outer catch logs anything thrown by the exclusion lookup or the transaction add,
            // which sit outside the inner try.
            try
            {
                if (!ExcludedPath(mMsg))
                {
                    // The transaction add happens before the inner try, so a failed add returns
                    // without reaching the finally block that removes the entry.
                    if ((mCdp) && (mDbTransaction.AccessDatabase(mMsg, DatabaseAccessType.DatabaseAdd) == false))
                    {
                        return; // can't add to CdpBackupItems, since in BackupProcessing or a database error
                    }
                    try
                    {
                        // Starts as all ones; every branch below either returns or overwrites it
                        // before the size limit check.
                        mMsg.Size = (ulong)0xFFFFFFFF;
                        bool HasSkippedFile = false;

                        // Renames get the Rename flag and all other changes start at zero; the
                        // Folder flag may be ORed in next.
                        mMsg.Dir = (mChangeType == WatcherChangeType.Renamed) ? (int)BackupObject.FileSystemFlag.Rename : 0;

                        var fi = new FileInfo(mMsg.Path);
                        if (((fi.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory))
                        {
                            // A Changed event on a folder is dropped; created, deleted and renamed
                            // folders go on with size zero.
                            if (mChangeType == WatcherChangeType.Changed)
                            {
                                return;
                            }

                            mMsg.Dir |= (int)BackupObject.FileSystemFlag.Folder;
                            mMsg.Size = 0;
                        }
                        else
                        {
                            // if watcher does not find file it generates and error, that is return and do not add to cdp queue
                            if (mChangeType != WatcherChangeType.Renamed)
                            {
                                try
                                {
                                    mMsg.Size = (ulong)fi.Length;
                                }
                                catch (Exception)
                                {
                                    // FileInfo.Length threw, so the last Win32 error decides
                                    // between dropping the event and carrying on with size zero.
                                    int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                                    if (err == 0x2)
                                    {
                                        // the system cannot find the file specified
                                        return;
                                    }
                                    mMsg.Size = 0;
                                }
                            }
                            else
                            {
                                // Renamed files are not measured, so they never exceed the
                                // real-time size limit below.
                                mMsg.Size = 0;
                            }

                            // Oversized files are dropped for real-time jobs. For other jobs they
                            // are dropped if gone or above 1 GB, and otherwise flagged to bypass
                            // the real-time path and be queued. Example: with a 10 MB limit, a 20
                            // MB file in a non-real-time job sets HasSkippedFile and reaches the
                            // schedule or pause database.
                            if (mMsg.Size > (ulong)mBackupConfig.ConfigRealtimeMaxFileSize)
                            {
                                if (mBackupConfig[mMsg.SetGuid].Schedule.IsRealTimeBackup)
                                {
                                    return; // don't backup files over realtime file size
                                }
                                else
                                {
                                    if (!File.Exists(mMsg.Path))
                                    {
                                        return; // a temp file
                                    }
                                    //1GB max size for file backup
                                    decimal MaxBytes = 1024 * 1024 * 1024;
                                    if (mMsg.Size > MaxBytes)
                                    {
                                        return;
                                    }

                                    HasSkippedFile = true;
                                }
                            }
                        }
                        if (mCdp && !HasSkippedFile)
                        {
                            // The rename rules run in order and the first match wins. Each checks
                            // lowercased names for editor save patterns. A match is backed up as a
                            // new file under the new or old name instead of having its backup copy
                            // moved.
                            if (mChangeType == WatcherChangeType.Renamed)
                            {
                                if (mMsg.Path.ToLower().IndexOf("~wr") != -1)
                                {
                                    return; // don't look at file renamed to "~wr..."
                                }
                                if (mMsg.OldPath.ToLower().IndexOf("~wr") != -1)
                                {
                                    mMsg.Dir = 0; // because Directory.Exists return true for a file too
                                    BackupCdpWatcherItem(mMsg, mVersionCallback);
                                    return; // back up renamed as new file since "~wr..." same as changed
                                }
                                else if ((mMsg.Path.ToLower().IndexOf(".xls") != -1) && (Path.GetExtension(mMsg.OldPath) == ""))
                                {
                                    mMsg.Dir = 0; // because Directory.Exists return true for a file too
                                    BackupCdpWatcherItem(mMsg, mVersionCallback);
                                    return; // back up renamed as new file since .xls file saved as 
                                }
                                else if ((mMsg.OldPath.ToLower().IndexOf(".xls") != -1) && (mMsg.Path.ToLower().EndsWith(".tmp")))
                                {
                                    mMsg.Dir = 0; // because Directory.Exists return true for a file too
                                    mMsg.Path = mMsg.OldPath;
                                    BackupCdpWatcherItem(mMsg, mVersionCallback);
                                    return; // back up .xls file since .xls file saved as .tmp
                                }
                                else if ((mMsg.Path.ToLower().IndexOf(".ppt") != -1) && (mMsg.OldPath.ToLower().EndsWith(".tmp")))
                                {
                                    mMsg.Dir = 0; // because Directory.Exists return true for a file too
                                    BackupCdpWatcherItem(mMsg, mVersionCallback);
                                    return; // back up .ppt file since .ppt file saved as .tmp
                                }
                                else if (((mMsg.Path.ToLower().EndsWith(".tmp")) && (mMsg.OldPath.ToLower().IndexOf(".ppt") != -1)))
                                {
                                    return; // don't back up .tmp file that was renamed to .ppt/x file
                                }

                                // Other renames move the existing backup copy. Substring(2) drops
                                // the drive letter and colon, so C:\docs\a.txt becomes \docs\a.txt
                                // under BackupPath.
                                Directory.Move(mMsg.BackupPath + mMsg.OldPath.Substring(2), mMsg.BackupPath + mMsg.Path.Substring(2));
                                // The replaced record stores the old source path in BackupPath,
                                // with the current time as its backup date.
                                mMsg.BackupPath = mMsg.OldPath;
                                mMsg.BackupDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
                                mDbBackup.AccessDatabase(mMsg, DatabaseAccessType.DatabaseReplace);
                                return;
                            }

                            // Non-rename events in CDP mode, for files and folders alike, are
                            // backed up immediately.
                            BackupCdpWatcherItem(mMsg, mVersionCallback);

                            return;
                        }

                        // Only the queued path applies these filters: names under five characters,
                        // any .tmp or .log occurrence, and names beginning with ~$ are skipped.
                        // Example: C:\docs\~$report.docx contains \~$ and is ignored.
                        string fileLowcase = mMsg.Path.ToLower();
                        if (fileLowcase.Length < 5 || fileLowcase.LastIndexOf(".tmp") != -1 || fileLowcase.LastIndexOf(".log") != -1 || fileLowcase.IndexOf("\\~$") != -1)
                        {
                            return; // Ignore these files
                        }

                        // The path is already lowercased, so a temp or logs folder at any depth
                        // matches regardless of case.
                        if (fileLowcase.Contains("\\temp\\") || fileLowcase.Contains("\\logs\\"))
                        {
                            return;
                        }

                        if (mChangeType == WatcherChangeType.Renamed)
                        {
                            // Oldpath and newpath onto the same record
                            string oldbackuppath = mMsg.BackupPath;
                            // Both fields become pairs joined by '?', and Substring(3) drops the
                            // drive root. Example: BackupPath X:\bk\, Path C:\n.txt and OldPath
                            // C:\o.txt give BackupPath X:\bk\?X:\bk\n.txt and Path
                            // C:\n.txt?X:\bk\o.txt.
                            mMsg.BackupPath = mMsg.BackupPath + "?" + mMsg.BackupPath + mMsg.Path.Substring(3);
                            mMsg.Path = mMsg.Path + "?" + oldbackuppath + mMsg.OldPath.Substring(3);
                        }

                        try
                        {
                            // While a backup runs, new items go to the pause database instead of
                            // the schedule database.
                            if (!mBackupInProgress)
                            {
                                mDbSchedule.AccessDatabase(mMsg, DatabaseAccessType.DatabaseAdd);
                            }
                            else
                            {
                                mDbPause.AccessDatabase(mMsg, DatabaseAccessType.DatabaseAdd);
                            }
                        }
                        catch (Exception e)
                        {
                            mServerLog.LogError("Exception: Error accessing database=" + e.Message);
                            // On a database failure the watcher is stopped, the same database that
                            // was written to is reset, and the watcher is started again. The item
                            // itself is not added again.
                            mStopWatcherCallback?.Invoke();
                            if (!mBackupInProgress)
                            {
                                mDbSchedule.ResetDatabase(mServerLog);
                            }
                            else
                            {
                                mDbPause.ResetDatabase(mServerLog);
                            }
                            mStartWatcherCallback?.Invoke();
                        }

                        if (Logging.IsDetailedLogging)
                        {
                            // Item numbers are logged one-based.
                            mServerLog.LogText("SCHEDULED: Job#" + mMsg.SetGuid + " Item#" + (mMsg.ItemNum + 1) + " " + mChangeType + " " + mMsg.Path + " " + mMsg.OldPath);
                        }
                    }
                    catch (Exception e)
                    {
                        mServerLog.LogError("Exception: Included path error=" + e.Message);
                    }
                    finally
                    {
                        // Runs on each exit from the inner try, including the early returns, so
                        // the transaction entry added above is removed.
                        if (mCdp)
                        {
                            mDbTransaction.AccessDatabase(mMsg, DatabaseAccessType.DatabaseRemove);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mServerLog.LogError("Exception: ThreadProc -> " + e.Message);
            }
        }

        /// <summary>
        /// Handles real-time backups by backing up the item immediately, then queing it to the CompleteBackupItems queue.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="myMethodName"></param>
        private static object CdpLock = new object();
        /// <summary>
        /// The lock is held for the whole body because the method sets shared engine fields such as
        /// mSystemBackup and mBytesBackedUp before calling the engine. Exceptions are logged with
        /// the path and not rethrown.
        /// </summary>
        public static void BackupCdpWatcherItem(SQLiteFileItem msg, BackupObject.FileVersionDelegate myMethodName)
        {
            int backupResult = 0;
            try
            {
                lock (CdpLock)
                {
                    // Backup paths containing @~$ or @~# are rewritten to @~% before any existence
                    // check or copy.
                    if (msg.BackupPath.Contains("@~$"))
                    {
                        msg.BackupPath = msg.BackupPath.Replace("@~$", "@~%");
                    }
                    if (msg.BackupPath.Contains("@~#"))
                    {
                        msg.BackupPath = msg.BackupPath.Replace("@~#", "@~%");
                    }

                    // Items already present at the backup location are skipped. A Dir of exactly 0
                    // is checked as a file and exactly 1 as a folder; other values skip the check.
                    if (msg.Dir == 0)
                    {
                        if (File.Exists(msg.BackupPath + msg.Path.Substring(3)))
                        {   // if already backed up, simply return this code is also in VerifyFilename File.Move
                            return;
                        }
                    }
                    else if (msg.Dir == 1)
                    {
                        if (Directory.Exists(msg.BackupPath + msg.Path.Substring(3)))
                        {   // if already backed up, simply return this code is also in VerifyFilename File.Move
                            return;
                        }
                    }

                    // A Dir of 0 copies a single file; any other value runs a recursive scan of
                    // the path.
                    if (msg.Dir == 0)
                    {
                        ulong bytes = 0;
                        // Set on the shared engine for this call only, which is why it must stay
                        // inside the lock.
                        mBackupEngine.mSystemBackup = msg.CopyPermissions;
                        backupResult = mBackupEngine.BackupFile(msg.Path, msg.BackupPath, (uint)(BackupObject.FileFlag.FILE_REPLACE | BackupObject.FileFlag.FILE_VERIFY), true, ref bytes, true, myMethodName);
                        msg.Size = bytes;
                        if (Logging.IsDetailedLogging)
                        {
                            mServerLog.LogText("REALTIME:  Job#" + msg.SetGuid + " Item#" + (msg.ItemNum + 1) + " " + msg.Path + " " + msg.OldPath);
                        }
                        // A possibly in-use file gets one retry after 250 ms. The retry's result
                        // replaces the first and is logged either way.
                        if (backupResult == (int)BackupObject.ErrorCodes.POTENTIAL_HOT_FILE)
                        {
                            System.Threading.Thread.Sleep(250);
                            backupResult = mBackupEngine.BackupFile(msg.Path, msg.BackupPath, (uint)(BackupObject.FileFlag.FILE_REPLACE | BackupObject.FileFlag.FILE_VERIFY), true, ref bytes, true, myMethodName);
                            mServerLog.LogText("BackupCdpWatcherItem: Retry " + ((backupResult == (int)BackupObject.ErrorCodes.ERROR_SUCCESS) ? "Succeeded" : "Failed") + " Path=" + msg.Path);
                        }
                    }
                    else
                    {
                        // Waits five seconds before scanning the folder. mBytesBackedUp is zeroed
                        // so msg.Size counts only this scan.
                        System.Threading.Thread.Sleep(5000);
                        mBackupEngine.mBytesBackedUp = 0;
                        backupResult = mBackupEngine.BackupFullScanRecursive(msg.Path, msg.BackupPath, msg.SetGuid, msg.ItemNum, true, true, generateTempIndex: true);
                        msg.Size = mBackupEngine.mBytesBackedUp;
                        msg.Dir |= (int)BackupObject.FileSystemFlag.Synthetic;
                    }
                    msg.BackupDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();

                    // On failure the error code is stored on the record. A disconnected device
                    // turns CDP off for every item of the job and requeues the record for
                    // scheduled backup. Other errors go to the errors database. Success replaces
                    // the record in the backup database.
                    if (backupResult != (int)BackupObject.ErrorCodes.ERROR_SUCCESS)
                    {
                        mServerLog.LogText("BackupCdpWatcherItem: Error=0x" + backupResult.ToString("X8") + " Job#" + msg.SetGuid + " Item#" + (msg.ItemNum + 1) + " " + msg.Path);
                        msg.Result = backupResult;
                        if (BackupUtil.GetErrorCode(backupResult) == BackupUtil.Win32ErrorCode.ERROR_DEVICE_NOT_CONNECTED)
                        {
                            TurnCdpOffForDisconnectedJob(msg.SetGuid);
                            mDbSchedule.AccessDatabase(msg, DatabaseAccessType.DatabaseAdd);
                        }
                        else
                        {
                            mDbErrors.AccessDatabase(msg, DatabaseAccessType.DatabaseAdd);
                        }
                    }
                    else
                    {
                        mDbBackup.AccessDatabase(msg, DatabaseAccessType.DatabaseReplace, true);
                    }
                }
            }
            catch (Exception e)
            {
                mServerLog.LogError("BackupCdpWatcherItem: Exception error=" + e.Message + " Path=" + msg.Path);
            }
        }

        private static void TurnCdpOffForDisconnectedJob(Guid setGuid)
        {
            try
            {
                // Looks up the job in the form's watcher table and clears the CDP flag on each
                // item's watcher, so later events for the job take the queued path. A job missing
                // from the table surfaces as an exception, which is only logged.
                SetData sd = (SetData)Form1.Instance.fw.mWatcherJobHash[setGuid];
                for (int i = 0; i < sd.ItemArray.Length; i++)
                {
                    sd.ItemArray[i].watcher.mCdp = false;
                }
            }
            catch (Exception e)
            {
                mServerLog.LogError("Exception: TurnCdpOffForDisconnectedJob error=" + e.Message);
            }
        }

        /// <summary>
        /// Check for exclusions manually since, the watcher doesn't do this by default.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool ExcludedPath(SQLiteFileItem msg)
        {
            try
            {
                // Returns true when the job's exclusions match the file name or full path. After
                // an exception it logs and tries once more. A job the configuration no longer
                // yields counts as excluded. A second exception falls through to false, so the
                // item is processed.
                return mBackupConfig[msg.SetGuid].Exclusions.LookupExclusion(Path.GetFileName(msg.Path), msg.Path, true, true);
            }
            catch (Exception e)
            {
                try
                {
                    mServerLog.LogError("Exception: ExcludedPath RETRY -> " + e.Message);
                    if (mBackupConfig[msg.SetGuid] == null)
                    {
                        return true; // Job no longer exists, simply move along
                    }
                    return mBackupConfig[msg.SetGuid].Exclusions.LookupExclusion(Path.GetFileName(msg.Path), msg.Path, true, true);
                }
                catch (Exception e2)
                {
                    mServerLog.LogError("Exception: ExcludedPath -> " + e2.Message);
                }
            }
            return false;
        }

    }
}
