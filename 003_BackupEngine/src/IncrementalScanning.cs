/*
 * Estimates how many files, folders and bytes an incremental backup job will cover, and formats
 * them as "/I files folders bytes". The string method runs the overload first on the schedule
 * database and then on the error database. For system backups it then adds a fixed set of registry
 * hive, profile, database and log files. Two instance fields, mRecursiveFileTotal and
 * mListBytesBackedUp, carry counts between methods: the size callback and GetFolderSize add to
 * them, and the string method reads them after each database pass.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using BackupUtilities.Shared;

namespace BackupEngine
{
    internal class IncrementalScanning
    {
        public static Logging mLog = new Logging(Logging.LogFile.Backup);

        /// <summary>
        /// Holds the bytes gathered by the callback and folder walk on non-system jobs, or the
        /// database byte total on system jobs. It is reset at the start of each non-system database
        /// pass.
        /// </summary>
        public ulong mListBytesBackedUp;
        /// <summary>
        /// Files counted by the callback and folder walk. No shown code resets it, so it keeps
        /// growing across passes and calls.
        /// </summary>
        public uint mRecursiveFileTotal;

        public string GetIncrementalBackupTotals(Guid jobGuid)
        {
            uint fileTotal = 0, folderTotal = 0;
            ulong byteTotal = 0;
            try
            {
                uint fTotal1 = 0, fTotal2;
                ulong bTotal1 = 0, bTotal2;
                uint fldTotal1 = 0, fldTotal2;
                GetIncrementalBackupTotals(jobGuid, SqlItemQueue.SqlDatabaseType.SqlSchedule, ref fTotal1, ref bTotal1, ref fldTotal1);
                mLog.LogText("GetIncrementalBackupTotals: Scheduled totals -> files=" + fTotal1 + " bytes=" + bTotal1 + " folders=" + fldTotal1);
                // The fields are added rather than bTotal1. On a non-system job the overload
                // leaves the ref totals at 0 and counts only through the fields, and on a system
                // job it copies its byte total into mListBytesBackedUp.
                fTotal1 += mRecursiveFileTotal; folderTotal += fldTotal1; fileTotal += fTotal1; byteTotal += mListBytesBackedUp;
                // recTotal1 snapshots the file count so the error pass adds only its own files.
                // For example, 40 here and 55 after that pass gives fTotal2 an extra 15.
                fTotal2 = 0; bTotal2 = 0; fldTotal2 = 0; uint recTotal1 = mRecursiveFileTotal;
                GetIncrementalBackupTotals(jobGuid, SqlItemQueue.SqlDatabaseType.SqlErrors, ref fTotal2, ref bTotal2, ref fldTotal2);
                mLog.LogText("GetIncrementalBackupTotals: Error totals -> files=" + fTotal2 + " bytes=" + bTotal2 + " folders=" + fldTotal2);
                fTotal2 += mRecursiveFileTotal - recTotal1;
                folderTotal += fldTotal2; fileTotal += fTotal2; byteTotal += mListBytesBackedUp;
                if (BackupObject.mBackupConfig[jobGuid].Schedule.IsSystemBackup)
                {
                    fTotal1 = 0; bTotal1 = 0; fldTotal1 = 0; GetSpecialBackupFolderTotals(ref fTotal1, ref bTotal1, ref fldTotal1);
                    mLog.LogText("GetIncrementalBackupTotals: Special totals -> files=" + fTotal1 + " bytes=" + bTotal1 + " folders=" + fldTotal1);
                    folderTotal += fldTotal1; fileTotal += fTotal1; byteTotal += bTotal1;
                }
            }
            catch (Exception e) { mLog.LogText("GetIncrementalBackupTotals: Exception error=" + e.Message); }
            // An exception part way through still returns the totals summed so far.
            return "/I " + fileTotal + " " + folderTotal + " " + byteTotal;
        }

        /// <summary>
        /// Adds the files kept in a system backup and counts four folders whether or not any file
        /// matches. Per-file errors are logged and skipped. An exception from EnumerateFiles
        /// itself, such as a missing folder, leaves the method, and the caller then skips adding
        /// any of the special totals.
        /// </summary>
        public void GetSpecialBackupFolderTotals(ref uint fileTotal, ref ulong byteTotal, ref uint folderTotal)
        {
            //C:\Windows\System32\config
            var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Each pattern is a prefix match, so companion files that start with the hive name are
            // counted too.
            foreach (var spFile in Directory.EnumerateFiles(systemRoot + "\\config\\", "software*"))
            {
                try { byteTotal += (ulong)new FileInfo(spFile).Length; fileTotal++; }
                catch (Exception e) { mLog.LogText("GetSpecialBackupFolderTotals: File=" + spFile + " Exception=" + e.Message); }
            }
            foreach (var spFile in Directory.EnumerateFiles(systemRoot + "\\config\\", "system*"))
            {
                try { byteTotal += (ulong)new FileInfo(spFile).Length; fileTotal++; }
                catch (Exception e) { mLog.LogText("GetSpecialBackupFolderTotals: File=" + spFile + " Exception=" + e.Message); }
            }
            foreach (var spFile in Directory.EnumerateFiles(systemRoot + "\\config\\", "default*"))
            {
                try { byteTotal += (ulong)new FileInfo(spFile).Length; fileTotal++; }
                catch (Exception e) { mLog.LogText("GetSpecialBackupFolderTotals: File=" + spFile + " Exception=" + e.Message); }
            }
            foreach (var spFile in Directory.EnumerateFiles(systemRoot + "\\config\\", "sam*"))
            {
                try { byteTotal += (ulong)new FileInfo(spFile).Length; fileTotal++; }
                catch (Exception e) { mLog.LogText("GetSpecialBackupFolderTotals: File=" + spFile + " Exception=" + e.Message); }
            }
            //%LOCALAPPDATA%\Microsoft\Windows\UsrClass.dat*
            folderTotal++;
            foreach (var spFile in Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\Windows", "UsrClass.dat*"))
            {
                try { byteTotal += (ulong)new FileInfo(spFile).Length; fileTotal++; }
                catch (Exception e) { mLog.LogText("GetSpecialBackupFolderTotals: File=" + spFile + " Exception=" + e.Message); }
            }
            //%USERPROFILE%\ntuser.dat*
            folderTotal++;

            foreach (var spFile in Directory.EnumerateFiles(GetSpecialFolderPath.GetProfileFolder(), "ntuser.dat*"))
            {
                try { byteTotal += (ulong)new FileInfo(spFile).Length; fileTotal++; }
                catch (Exception e) { mLog.LogText("GetSpecialBackupFolderTotals: File=" + spFile + " Exception=" + e.Message); }
            }
            //%Install_Dir%\*.db3*
            folderTotal++; var pFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            foreach (var spFile in Directory.EnumerateFiles(pFolder, "*.db3"))
            {
                try { byteTotal += (ulong)new FileInfo(spFile).Length; fileTotal++; }
                catch (Exception e) { mLog.LogText("GetSpecialBackupFolderTotals: File=" + spFile + " Exception=" + e.Message); }
            }
            foreach (var spFile in Directory.EnumerateFiles(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Logs", "*.*"))
            {
                try { byteTotal += (ulong)new FileInfo(spFile).Length; fileTotal++; }
                catch (Exception e) { mLog.LogText("GetSpecialBackupFolderTotals: File=" + spFile + " Exception=" + e.Message); }
            }
            // This fourth increment covers Logs. The config folder scanned first adds no folder
            // count.
            folderTotal++;
        }

        /// <summary>
        /// Runs one database pass. A system job takes its file, byte and folder totals directly
        /// from GetFileTotalsForJob. Any other job pages through each of its items and leaves the
        /// ref totals untouched, so its results appear only in mRecursiveFileTotal and
        /// mListBytesBackedUp.
        /// </summary>
        public int GetIncrementalBackupTotals(Guid jobGuid, SqlItemQueue.SqlDatabaseType dataBase, ref uint fileTotal, ref ulong byteTotal, ref uint folderTotal)
        {
            var itemReader = new SqlItemQueue.SQLiteFiles(dataBase, BackupObject.mLog);
            try
            {
                itemReader.mCallback = GetFileSizeCallbackForIncrementalBackup;
                // The Outlook replacement runs only for the schedule database, and a failure there
                // is logged without stopping the totals.
                if (dataBase == SqlItemQueue.SqlDatabaseType.SqlSchedule) itemReader.ReplaceOutlookTempFiles(jobGuid);
            }
            catch (Exception e) { mLog.LogText("GetIncrementalBackupTotals: Outlook paths -> Exception error=" + e.Message); }

            if (!BackupObject.mBackupConfig[jobGuid].Schedule.IsSystemBackup)
            {
                try
                {
                    // Reset so that each pass's bytes are added to byteTotal only once.
                    // mRecursiveFileTotal is not reset, which is why the caller snapshots it.
                    mListBytesBackedUp = 0;
                    foreach (var item in BackupObject.mBackupConfig.GetBackupJobItems(jobGuid))
                    {
                        var qty = 500; int startIndex = 0;
                        // Paging continues while a full page of 500 comes back. For example, 1,234
                        // rows are read as 500, 500 and 234 from start indexes 0, 500 and 1000,
                        // while exactly 1,000 rows needs a third, empty page to stop.
                        while (qty == 500)
                        {
                            itemReader.GetSqlItem(jobGuid, item.mItemNum, startIndex, 500, SqlItemQueue.DatabaseAccessOptions.ReadOnly, SqlItemQueue.DatabaseQueryOrder.Ascending, ref qty);
                            startIndex += qty;
                        }
                    }
                }
                catch (Exception e) { mLog.LogText("GetIncrementalBackupTotals: Database callback -> Exception error=" + e.Message); }
                // Always 0 on this path; errors are only logged.
                return 0;
            }

            var retv = itemReader.GetFileTotalsForJob(jobGuid, ref fileTotal, ref byteTotal, ref folderTotal);
            mListBytesBackedUp = byteTotal;
            return retv;
        }
        /// <summary>
        /// Counts one database row. An existing file adds one file and its length. A missing path
        /// whose Dir is 17 is cut at the first '?' and walked by GetFolderSize, so D:\Data?x is
        /// summed as D:\Data. Because msg is passed by ref, the shortened Path is written back to
        /// the caller. Exceptions are swallowed and the result is always 0.
        /// </summary>
        public int GetFileSizeCallbackForIncrementalBackup(ref SqlItemQueue.SQLiteFileItem msg)
        {
            try
            {
                if (File.Exists(msg.Path)) { mRecursiveFileTotal++; mListBytesBackedUp += (ulong)new FileInfo(msg.Path).Length; }
                else if (msg.Dir == 17)
                { if (msg.Path.IndexOf('?') != -1) msg.Path = msg.Path.Substring(0, msg.Path.IndexOf('?')); GetFolderSize(msg.Path); }
            }
            catch (Exception) { }
            return 0;
        }
        /// <summary>
        /// Recursively adds the file counts and lengths under sourcePath to the two fields. Files
        /// and subfolders are enumerated in separate try blocks, so a failure listing files still
        /// lets the subfolders be walked.
        /// </summary>
        public int GetFolderSize(string sourcePath)
        {
            int retv = 0;
            sourcePath += "\\";
            DirectoryInfo sourceInfo = new DirectoryInfo(sourcePath);
            try
            {
                foreach (var file in sourceInfo.EnumerateFiles()) { mRecursiveFileTotal++; mListBytesBackedUp += (ulong)file.Length; }
            }
            catch (Exception e)
            { retv = Marshal.GetHRForException(e); mLog.LogError("GetFolderSize: File section -> Exception=" + e.Message + ", error=" + retv + ", for path: " + sourcePath); }

            try
            {
                foreach (var subdir in sourceInfo.EnumerateDirectories())
                {
                    // Checked before each subfolder at every level, so a cancel unwinds the whole
                    // walk. Nested return values are discarded, so only this level's code is
                    // returned.
                    if (BackupData.mBackupCancelled == 1) { retv = ErrorHandling.ERROR_CANCELLED; break; }
                    // Reparse points such as junctions and symbolic links are not followed, so a
                    // link back to an ancestor cannot cause endless recursion or double counting.
                    if ((subdir.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
                        GetFolderSize(subdir.FullName);
                }
            }
            catch (Exception e)
            { retv = Marshal.GetHRForException(e); mLog.LogError("GetFolderSize: Folder section -> Exception=" + e.Message + ", error=" + retv + ", for path: " + sourcePath); }

            // Returns 0, ERROR_CANCELLED, or the HRESULT of the later exception at this level.
            // When both blocks fail, the folder error is the one returned.
            return retv;
        }
    }
}
