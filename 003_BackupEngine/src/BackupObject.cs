using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using BackupUtilities.Shared;
using SqlItemQueue;

namespace BackupEngine
{
    /// <summary>
    /// The copy engine the server runs every backup through. A file goes to the backup path plus
    /// its source path without the drive root ("C:\a\b.txt" -> backupPath + "a\b.txt"); a job
    /// item's backup path is its target, the job's version folder (BackupUtil.AppendVersionFolder)
    /// plus the source drive letter. Results are HRESULTs; a cancelled run returns ERROR_CANCELLED.
    /// </summary>
    public class BackupObject
    {
        public delegate int FileVersionDelegate(string sourcePath, string backupPath);

        [Flags]
        public enum FileSystemFlag { Folder = 0x01, Rename = 0x02, Synthetic = 0x10 }

        [Flags]
        public enum FileFlag : uint { FILE_REPLACE = 0x01, FILE_VERIFY = 0x02 }

        public enum ErrorCodes { ERROR_SUCCESS = 0, POTENTIAL_HOT_FILE = unchecked((int)0x80070020) }

        /// <summary>
        /// One volume of a shadow copy set, keyed by its upper-case drive letter.
        /// </summary>
        public class ShadowDriveGuids
        {
            public Guid shadowGuid;
            public char OrigDrive;
            public string shadowPath;
        }

        public static BackupConfig mBackupConfig = BackupConfig.Instance;
        public static Logging mLog = new Logging(Logging.LogFile.Backup);
        public static BackupObject Instance = new BackupObject();

        public bool mSystemBackup;
        public uint mFilesBackedUp;
        public ulong mBytesBackedUp;
        public uint mFolderTotal;
        public uint mListFileErrors;
        public PipeServer mProgressPipe;

        private uint mSkipped, mWriteErrors;
        private string mFailedWrite;
        private ulong mSkippedSize, mErrorSize;
        private FileBackupItemManager mItemManager;
        private Task mWriteTask;

        /// <summary>
        /// Copies one file; createPath makes the target folder and addVersion reports the copy to
        /// versionCallback.
        /// </summary>
        public int BackupFile(string sourcePath, string backupPath, uint flags, bool createPath, ref ulong bytes, bool addVersion, FileVersionDelegate versionCallback)
        {
            var retv = CopyFile(sourcePath, DestPath(backupPath, sourcePath), flags, createPath, ref bytes, false);
            if (retv == 0 && addVersion) versionCallback?.Invoke(sourcePath, backupPath);
            return retv;
        }

        /// <summary>
        /// Copies a folder tree. Files that fail go to the error list, which the shadow copy pass
        /// and the next incremental run copy again, and the scan goes on; only cancel and a full
        /// disk stop it. generateTempIndex adds each copied file to the backup list.
        /// </summary>
        public int BackupFullScanRecursive(string sourcePath, string backupPath, Guid setGuid, int itemNum, bool checkExclusions, bool replace, bool generateTempIndex = false)
        {
            int retv;
            try
            {
                var dir = new DirectoryInfo(sourcePath);
                Directory.CreateDirectory(DestPath(backupPath, sourcePath));
                mFolderTotal++;
                foreach (var file in dir.EnumerateFiles())
                {
                    if (checkExclusions && IsExcluded(setGuid, file.FullName, false)) continue;
                    retv = BackupScanFile(file.FullName, file.FullName, backupPath, setGuid, itemNum, replace, false);
                    if (IsFatal(retv)) return retv;
                    if (retv == 0 && generateTempIndex)
                        new SQLiteFiles(SqlDatabaseType.SqlBackup, mLog).AccessDatabase(NewItem(file.FullName, backupPath, (ulong)file.Length, setGuid, itemNum, 0), DatabaseAccessType.DatabaseReplace, false);
                }
                foreach (var subdir in dir.EnumerateDirectories())
                {
                    // Junctions and symbolic links are not followed.
                    if ((subdir.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint ||
                        (checkExclusions && IsExcluded(setGuid, subdir.FullName, true))) continue;
                    retv = BackupFullScanRecursive(subdir.FullName, backupPath, setGuid, itemNum, checkExclusions, replace, generateTempIndex);
                    if (IsFatal(retv)) return retv;
                }
                retv = 0;
            }
            catch (Exception e)
            {
                retv = Marshal.GetHRForException(e);
                mListFileErrors++;
                mLog.LogError("BackupFullScanRecursive: Exception=" + e.Message + ", error=" + retv + ", for path: " + sourcePath);
            }
            return retv;
        }

        /// <summary>
        /// Full run: copies every item of the job.
        /// </summary>
        public int BackupFolderFullScan(Guid jobGuid, ref uint filesSkipped, ref ulong filesSkippedSize, ref uint errorTotal)
        {
            StartRun(jobGuid);
            var retv = WithWriter(() =>
            {
                foreach (var item in mBackupConfig.GetBackupJobItems(jobGuid))
                {
                    var res = BackupItem(item.mSourcePath, BackupRoot(item.mDestPath), jobGuid, item.mItemNum);
                    if (IsFatal(res)) return res;
                }
                return 0;
            });
            filesSkipped += mSkipped;
            filesSkippedSize += mSkippedSize;
            errorTotal += mListFileErrors;
            return RunResult(retv);
        }

        /// <summary>
        /// Incremental run: retries the files that failed before (retryErrors; listErrors and
        /// listErrorsSize count those that fail again), then replays the changes queued in dbType.
        /// </summary>
        public int BackupSqlList(SqlDatabaseType dbType, Guid jobGuid, bool retryErrors, ref uint filesSkipped, ref ulong filesSkippedSize,
                                 ref uint errorTotal, ref uint listErrors, ref ulong listErrorsSize)
        {
            StartRun(jobGuid);
            uint errors = 0;
            ulong errorSize = 0;
            var retv = WithWriter(() =>
            {
                var res = retryErrors ? BackupRows(SqlDatabaseType.SqlErrors, jobGuid, BackupSqlItem) : 0;
                errors = mListFileErrors;
                errorSize = mErrorSize;
                return res != 0 ? res : BackupRows(dbType, jobGuid, BackupSqlItem);
            });
            filesSkipped += mSkipped;
            filesSkippedSize += mSkippedSize;
            errorTotal += mListFileErrors;
            listErrors += errors;
            listErrorsSize += errorSize;
            return RunResult(retv);
        }

        /// <summary>
        /// Copies the files queued in dbType (the error list) through the shadow copy volumes in
        /// shadowDrives to the backup path stored with each; copySpecialFolders queues the system's
        /// special files first. Files that fail again go to the shadow error list.
        /// </summary>
        public int BackupSqlListWithShadowCopy(SqlDatabaseType dbType, Guid jobGuid, bool copySpecialFolders, ref uint fileTotal, ref ulong byteTotal,
                                               ref uint skipCount, ref uint fileErrors, ref ulong byteErrors, Hashtable shadowDrives)
        {
            if (copySpecialFolders) CheckSpecialFolders(jobGuid);
            uint files = 0, skips = 0, errors = 0;
            ulong bytes = 0, errorBytes = 0;
            var retv = WithWriter(() => BackupRows(dbType, jobGuid, msg =>
            {
                if (!File.Exists(msg.Path)) { skips++; return 0; }
                var shadow = shadowDrives?[char.ToUpper(msg.Path[0])] as ShadowDriveGuids;
                var source = string.IsNullOrEmpty(shadow?.shadowPath) ? msg.Path : shadow.shadowPath + msg.Path.Substring(3);
                var before = mBytesBackedUp;
                var res = BackupScanFile(source, msg.Path, BackupRoot(msg.BackupPath), msg.SetGuid, msg.ItemNum, true, true);
                if (res == 0) { files++; bytes += mBytesBackedUp - before; }
                else if (!IsFatal(res)) { errors++; errorBytes += msg.Size; }
                return res;
            }));
            fileTotal += files;
            byteTotal += bytes;
            skipCount += skips;
            fileErrors += errors;
            byteErrors += errorBytes;
            return RunResult(retv);
        }

        /// <summary>
        /// Queues in the error list, for the shadow copy pass, the system's special files that
        /// are always open: registry and profile hives, the program's databases and logs.
        /// </summary>
        public void CheckSpecialFolders(Guid jobGuid)
        {
            try
            {
                var config = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\config";
                var program = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                var folders = new[] { config, config, config, config, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\Windows",
                                      GetSpecialFolderPath.GetProfileFolder(), program, program + "\\Logs" };
                var patterns = new[] { "software*", "system*", "default*", "sam*", "UsrClass.dat*", "ntuser.dat*", "*.db3", "*.*" };
                var list = new SQLiteFiles(SqlDatabaseType.SqlErrors, mLog);
                for (var i = 0; i < folders.Length; i++)
                {
                    var item = FindItem(jobGuid, folders[i]);
                    if (item == null || !Directory.Exists(folders[i])) continue;
                    foreach (var file in Directory.EnumerateFiles(folders[i], patterns[i]))
                        list.AccessDatabase(NewItem(file, BackupRoot(item.mDestPath), (ulong)new FileInfo(file).Length, jobGuid, item.mItemNum, 0), DatabaseAccessType.DatabaseReplace, false);
                }
            }
            catch (Exception e) { mLog.LogError("CheckSpecialFolders: Exception=" + e.Message); }
        }

        /// <summary>
        /// Copies the OneDrive folder, which the scans leave out, into the job item that holds it.
        /// </summary>
        public void BackupOneDriveFolder(Guid jobGuid)
        {
            var oneDrive = GetSpecialFolderPath.GetSkyDriveFolder(mLog);
            var item = string.IsNullOrEmpty(oneDrive) ? null : FindItem(jobGuid, oneDrive);
            if (item != null)
                WithWriter(() => BackupFullScanRecursive(oneDrive, BackupRoot(item.mDestPath), jobGuid, item.mItemNum, false, true));
        }

        /// <summary>
        /// Rescans the folders excluded from the change watcher (WatcherList.xml), which an
        /// incremental run never hears about.
        /// </summary>
        public void BackupExcludedWatcherItems(Guid jobGuid)
        {
            try
            {
                var list = new XmlDocument();
                list.Load(Logging.GetAppPath(false) + "\\WatcherList.xml");
                WithWriter(() =>
                {
                    foreach (XmlNode node in list.DocumentElement.SelectNodes("path"))
                    {
                        var path = node.InnerText.Replace("\\*.*", "");
                        var item = FindItem(jobGuid, path);
                        if (item == null || !Directory.Exists(path)) continue;
                        var res = BackupFullScanRecursive(path, BackupRoot(item.mDestPath), jobGuid, item.mItemNum, true, true);
                        if (IsFatal(res)) return res;
                    }
                    return 0;
                });
            }
            catch (Exception e) { mLog.LogError("BackupExcludedWatcherItems: Exception=" + e.Message); }
        }

        private void StartRun(Guid jobGuid)
        {
            mSkipped = mWriteErrors = mListFileErrors = 0;
            mSkippedSize = mErrorSize = 0;
            mSystemBackup = mBackupConfig[jobGuid].Schedule.IsSystemBackup;
        }

        private int RunResult(int retv)
        {
            if (BackupData.mBackupCancelled == 1) return (int)BackupUtilities.ErrorCodes.ERROR_CANCELLED;
            // A full disk is reported as ERROR_DISK_FULL, the code the clients and the report read.
            return retv == 0 ? 0 : IsFatal(retv) ? retv & 0xFFFF : HResult(retv);
        }

        /// <summary>
        /// Runs work with the read queue's writer thread when it is enabled; copies then go
        /// through the queue and are written when the thread has drained it.
        /// </summary>
        private int WithWriter(Func<int> work)
        {
            if (mItemManager == null)
                mItemManager = new FileBackupItemManager(mLog) { mBackupQueueFileCallback = WriteQueueItem };
            mItemManager.mBackupItemQueue.Error = 0;
            mWriteTask = mItemManager.LaunchWriteThread(true);
            var retv = 0;
            try { retv = work(); }
            finally
            {
                if (mWriteTask != null)
                {
                    mItemManager.mBackupItemQueue.Complete = true;
                    mWriteTask.Wait();
                    mWriteTask = null;
                    if (retv == 0) retv = mItemManager.mBackupItemQueue.Error;
                }
                mListFileErrors += mWriteErrors;
                mWriteErrors = 0;
            }
            return retv;
        }

        /// <summary>
        /// Takes each of the job's rows out of dbType and backs it up; a row that hits cancel or a
        /// full disk is put back, and the rows after it stay.
        /// </summary>
        private int BackupRows(SqlDatabaseType dbType, Guid jobGuid, Func<SQLiteFileItem, int> backup)
        {
            var rows = new List<SQLiteFileItem>();
            var list = new SQLiteFiles(dbType, mLog);
            list.ReplaceOutlookTempFiles(jobGuid);
            list.mCallback = (ref SQLiteFileItem msg) => { rows.Add(msg); return 0; };
            for (int start = 0, qty = 500; qty == 500; start += qty)
                list.GetSqlItem(jobGuid, -1, start, 500, DatabaseAccessOptions.ReadOnly, DatabaseQueryOrder.Ascending, ref qty);
            foreach (var msg in rows)
            {
                list.AccessDatabase(msg, DatabaseAccessType.DatabaseRemove, false);
                var res = backup(msg);
                if (!IsFatal(res)) continue;
                list.AccessDatabase(msg, DatabaseAccessType.DatabaseAdd, false);
                return res;
            }
            return 0;
        }

        /// <summary>
        /// Backs up one queued change; a rename is stored as "new?old", and only the new name is
        /// copied. Copied rows are added to the backup list, which the server moves to the history.
        /// </summary>
        private int BackupSqlItem(SQLiteFileItem msg)
        {
            var path = msg.Path.Split('?')[0];
            var backupPath = BackupRoot(msg.BackupPath.Split('?')[0]);
            var res = BackupItem(path, backupPath, msg.SetGuid, msg.ItemNum);
            if (res == 0)
                new SQLiteFiles(SqlDatabaseType.SqlBackup, mLog).AccessDatabase(NewItem(path, backupPath, msg.Size, msg.SetGuid, msg.ItemNum, msg.Dir), DatabaseAccessType.DatabaseReplace, false);
            return res;
        }

        private int BackupItem(string path, string backupPath, Guid setGuid, int itemNum)
        {
            if (Directory.Exists(path)) return BackupFullScanRecursive(path, backupPath, setGuid, itemNum, true, true);
            if (!File.Exists(path) || IsExcluded(setGuid, path, false)) return 0;
            return BackupScanFile(path, path, backupPath, setGuid, itemNum, true, false);
        }

        /// <summary>
        /// Copies source (the file itself or its shadow copy) for path. A failure goes to the
        /// error list (the shadow error list in the shadow pass) and counts as skipped when the
        /// file was in use.
        /// </summary>
        private int BackupScanFile(string source, string path, string backupPath, Guid setGuid, int itemNum, bool replace, bool shadowPass)
        {
            ulong bytes = 0;
            var retv = CopyFile(source, DestPath(backupPath, path), replace ? (uint)FileFlag.FILE_REPLACE : 0, true, ref bytes, true);
            if (retv == 0 || IsFatal(retv)) return retv;
            var size = File.Exists(source) ? (ulong)new FileInfo(source).Length : 0;
            var hot = retv == (int)ErrorCodes.POTENTIAL_HOT_FILE && !shadowPass;
            new SQLiteFiles(shadowPass ? SqlDatabaseType.SqlShadowErrors : SqlDatabaseType.SqlErrors, mLog)
                .AccessDatabase(NewItem(path, backupPath, size, setGuid, itemNum, 0, retv), DatabaseAccessType.DatabaseReplace, false);
            if (hot) { mSkipped++; mSkippedSize += size; }
            else { mListFileErrors++; mErrorSize += size; }
            return retv;
        }

        private int CopyFile(string source, string destPath, uint flags, bool createPath, ref ulong bytes, bool useQueue)
        {
            try
            {
                if (IsCancelled()) return ErrorHandling.ERROR_CANCELLED;
                var replace = (flags & (uint)FileFlag.FILE_REPLACE) != 0;
                if (!replace && File.Exists(destPath)) return 0;
                if (createPath) Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                var info = new FileInfo(source);
                if (useQueue && mWriteTask != null)
                {
                    var error = QueueFile(info, destPath);
                    if (error != 0) return error;
                }
                else
                {
                    File.Copy(source, destPath, replace);
                    if (mSystemBackup) File.SetAccessControl(destPath, File.GetAccessControl(source));
                    if ((flags & (uint)FileFlag.FILE_VERIFY) != 0 && new FileInfo(destPath).Length != info.Length) return HResult(13);
                }
                bytes = (ulong)info.Length;
                mBytesBackedUp += bytes;
                mFilesBackedUp++;
                mProgressPipe?.SendMessage(new PipeServer.ProgressStruct { id = PipeServer.MessageFlag.ProgessUpdate, filename = source, bytesBackedup = mBytesBackedUp, filesBackedup = mFilesBackedUp });
                return 0;
            }
            catch (Exception e)
            {
                var hr = Marshal.GetHRForException(e);
                mLog.LogError("CopyFile: Exception=" + e.Message + ", error=" + hr + ", for path: " + source);
                // Sharing and lock violations: the file is open in another program.
                return (hr & 0xFFFF) == 32 || (hr & 0xFFFF) == 33 ? (int)ErrorCodes.POTENTIAL_HOT_FILE : hr;
            }
        }

        /// <summary>
        /// Reads a file into the read queue in buffer-sized pieces; returns the queue's error when
        /// the writer has stopped.
        /// </summary>
        private int QueueFile(FileInfo info, string destPath)
        {
            var item = new FileQueueItem
            {
                FullSrcName = info.FullName, FullDstName = destPath, FileSize = (ulong)info.Length, FileAttributes = info.Attributes,
                CreationTime = ToFileTime(info.CreationTimeUtc), LastAccessTime = ToFileTime(info.LastAccessTimeUtc), LastWriteTime = ToFileTime(info.LastWriteTimeUtc)
            };
            using (var stream = File.OpenRead(info.FullName))
            {
                for (var first = true; first || stream.Position < stream.Length; first = false)
                {
                    item.BufferPool = new byte[Math.Min(BackupData.Inst.mQueueBufferSize, stream.Length - stream.Position)];
                    item.BufferSize = stream.Read(item.BufferPool, 0, item.BufferPool.Length);
                    var last = stream.Position >= stream.Length;
                    item.PieceType = first ? (last ? FilePieceType.SmallFile : FilePieceType.FirstPiece) : (last ? FilePieceType.LastPiece : FilePieceType.MiddlePiece);
                    var error = mItemManager.mBackupItemQueue.Enqueue(item);
                    if (error != 0) return error;
                }
            }
            return 0;
        }

        /// <summary>
        /// The writer thread's callback; returns a Win32 error code.
        /// </summary>
        private int WriteQueueItem(FileQueueItem file)
        {
            try
            {
                var first = file.PieceType == FilePieceType.SmallFile || file.PieceType == FilePieceType.FirstPiece;
                // The rest of a file whose earlier piece failed is dropped.
                if (first) mFailedWrite = null;
                else if (file.FullDstName == mFailedWrite) return 0;
                using (var stream = File.Open(file.FullDstName, first ? System.IO.FileMode.Create : System.IO.FileMode.Append, System.IO.FileAccess.Write))
                    stream.Write(file.BufferPool, 0, file.BufferSize);
                if (file.PieceType == FilePieceType.SmallFile || file.PieceType == FilePieceType.LastPiece)
                {
                    File.SetTimestampsUtc(file.FullDstName, FromFileTime(file.CreationTime), FromFileTime(file.LastAccessTime), FromFileTime(file.LastWriteTime));
                    File.SetAttributes(file.FullDstName, file.FileAttributes);
                    if (mSystemBackup) File.SetAccessControl(file.FullDstName, File.GetAccessControl(file.FullSrcName));
                }
                return 0;
            }
            catch (Exception e)
            {
                mWriteErrors++;
                mFailedWrite = file.FullDstName;
                mLog.LogError("WriteQueueItem: Exception=" + e.Message + ", for path: " + file.FullDstName);
                return Marshal.GetHRForException(e) & 0xFFFF;
            }
        }

        private static string BackupRoot(string backupPath)
        {
            return backupPath.EndsWith("\\") ? backupPath : backupPath + "\\";
        }

        private static string DestPath(string backupPath, string path)
        {
            return backupPath + (path.Length > 3 ? path.Substring(3) : string.Empty);
        }

        private static BackupConfig.ItemData FindItem(Guid jobGuid, string path)
        {
            return mBackupConfig.GetBackupJobItems(jobGuid).FirstOrDefault(item => item.mSourcePath != null &&
                (path.TrimEnd('\\') + "\\").StartsWith(item.mSourcePath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsExcluded(Guid setGuid, string path, bool folder)
        {
            var job = mBackupConfig[setGuid];
            return job != null && (folder ? job.Exclusions.LookupExclusion("", path + "\\", false, true) : job.Exclusions.LookupExclusion(Path.GetFileName(path), path, false, true));
        }

        private SQLiteFileItem NewItem(string path, string backupPath, ulong size, Guid setGuid, int itemNum, int dir, int result = 0)
        {
            return new SQLiteFileItem(null, path, dir, backupPath, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString(),
                                      size, setGuid, itemNum, mSystemBackup, result);
        }

        /// <summary>
        /// Waits while the backup is paused; true once it is cancelled.
        /// </summary>
        private static bool IsCancelled()
        {
            while (BackupData.mBackupPaused == 1 && BackupData.mBackupCancelled != 1) Thread.Sleep(250);
            return BackupData.mBackupCancelled == 1;
        }

        /// <summary>
        /// Cancel and a full disk end a run (raw Win32 codes or HRESULTs).
        /// </summary>
        private static bool IsFatal(int error)
        {
            return (error & 0xFFFF) == ErrorHandling.ERROR_CANCELLED || (error & 0xFFFF) == ErrorHandling.ERROR_DISK_FULL;
        }

        private static int HResult(int error)
        {
            return error < 0 ? error : unchecked((int)0x80070000) | (error & 0xFFFF);
        }

        private static NativeMethods.FILETIME ToFileTime(DateTime utc)
        {
            var time = utc.ToFileTimeUtc();
            return new NativeMethods.FILETIME { dwLowDateTime = (uint)time, dwHighDateTime = (uint)(time >> 32) };
        }

        private static DateTime FromFileTime(NativeMethods.FILETIME time)
        {
            return DateTime.FromFileTimeUtc(((long)(uint)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime);
        }
    }
}
