/*
 * Keeps file records (path, backup path, folder flag, date, size, job GUID, item number, result)
 * in a message_queue table inside one SQLite file per SqlDatabaseType, with each file's path taken
 * from Logging. Each public operation builds a connection string from mDbPath, takes the
 * process-wide mutex for the instance's database type, opens a connection, runs its SQL directly
 * or through the private Do* helpers on that connection, and releases the mutex in a finally
 * block. CreateTables builds the table and its indexes in a file that lacks them. GetSqlItem walks
 * rows and hands each one to the mCallback delegate, which the caller must set first.
 * TransferDatebaseItems moves a job's rows from one database to another while holding both locks.
 */
using System;
using BackupUtilities;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Threading;
using Finisar.SQLite;
using System.Runtime.InteropServices;
using Alphaleonis.Win32.Filesystem;

namespace SqlItemQueue
{
    /// <summary>
    /// Most methods catch and log exceptions and then return a default or a status code; only
    /// CreateTables rethrows. The readers use SELECT * and take columns by position, in the order
    /// CreateTables defines: id, path, backuppath, dir, backupdate, size, setguid, itemnum, result.
    /// </summary>
    public class SQLiteFiles : SQLiteDatabase
    {
        // callback handler to allow the de-queueing of msg from DB
        public delegate int MessageCallback(ref SQLiteFileItem msg);    // get item from database
        /// <summary>
        /// Must be set before GetSqlItem is called: while it is null, GetSqlItem returns 0 at once
        /// and reads no row. The callback gets the item by ref, so it may change it, and a
        /// DatabaseUpdate pass writes back whatever the item holds when the callback returns.
        /// </summary>
        public SQLiteFiles.MessageCallback mCallback;                   // get item from database

        // results returned by the callback that stop the enumeration
        const int ErrorCancelled = 1223;
        /// <summary>
        /// GetSqlItem returns whichever of these two values stopped the walk, or 0. Any other
        /// nonzero callback result is ignored and the walk goes on.
        /// </summary>
        const int ErrorDiskFull = 112;

        /// <summary>
        /// One unnamed mutex per database type, static so every instance in the process shares it.
        /// The thread that takes a Mutex must also release it, and that thread may take it again
        /// without blocking. SqlHistoryCdp has no mutex of its own.
        /// </summary>
        static Mutex mLockBackup = new Mutex();
        static Mutex mLockSchedule = new Mutex();
        static Mutex mLockHistory = new Mutex();
        static Mutex mLockTranaction = new Mutex();
        static Mutex mLockErrors = new Mutex();
        static Mutex mLockShadowErrors = new Mutex();
        static Mutex mLockCloudErrors = new Mutex();
        static Mutex mLockPause = new Mutex();

        /// <summary>
        /// Maps a single database type to its file path and leaves mDbPath untouched. A value with
        /// no case, such as SqlAllFiles or a combination of flags, yields null. Only the
        /// destination of a transfer is resolved through this method.
        /// </summary>
        static string GetDatabasePath(SqlDatabaseType type)
        {
            string path = null;

            switch (type)
            {
                case SqlDatabaseType.SqlBackup:
                    path = Logging.GetBackupDatabasePath();
                    break;
                case SqlDatabaseType.SqlSchedule:
                    path = Logging.GetScheduledDatabasePath();
                    break;
                case SqlDatabaseType.SqlHistory:
                    path = Logging.GetHistoryDatabasePath();
                    break;
                case SqlDatabaseType.SqlHistoryCdp:
                    path = Logging.GetHistoryCdpDatabasePath();
                    break;
                case SqlDatabaseType.SqlTransaction:
                    path = Logging.GetTransDatabasePath();
                    break;
                case SqlDatabaseType.SqlErrors:
                    path = Logging.GetErrorDatabasePath();
                    break;
                case SqlDatabaseType.SqlShadowErrors:
                    path = Logging.GetShadowErrorsDatabasePath();
                    break;
                case SqlDatabaseType.SqlCloudErrors:
                    path = Logging.GetCloudErrorsDatabasePath();
                    break;
                case SqlDatabaseType.SqlPause:
                    path = Logging.GetPauseDatabasePath();
                    break;
            }

            return path;
        }

        // constructors
        public SQLiteFiles(bool reset, Logging log)
        {
            mLog = log;

            // Visits all nine database files in turn and points mDbPath at each one. With reset
            // true, each file is deleted first, so every file is rebuilt empty; otherwise only
            // files not yet on disk get their table and indexes. CreateTables locks by
            // mDatabaseType, which this constructor does not set, so every pass takes the same
            // lock whatever file it builds. After the loop, mDbPath stays on the history CDP file.
            for (int i = 0; i < 9; i++ )
            {
                if (i == 0)
                {
                    mDbPath = Logging.GetBackupDatabasePath();
                }
                else if (i == 1)
                {
                    mDbPath = Logging.GetScheduledDatabasePath();
                }
                else if (i == 2)
                {
                    mDbPath = Logging.GetTransDatabasePath();
                }
                else if (i == 3)
                {
                    mDbPath = Logging.GetErrorDatabasePath();
                }
                else if (i == 4)
                {
                    mDbPath = Logging.GetShadowErrorsDatabasePath();
                }
                else if (i == 5)
                {
                    mDbPath = Logging.GetCloudErrorsDatabasePath();
                }
                else if (i == 6)
                {
                    mDbPath = Logging.GetPauseDatabasePath();
                }
                else if (i == 7)
                {
                    mDbPath = Logging.GetHistoryDatabasePath();
                }
                else
                {
                    mDbPath = Logging.GetHistoryCdpDatabasePath();
                }

                if (reset)
                {
                    File.Delete(mDbPath);
                }

                if (!File.Exists(mDbPath))
                {
                    CreateTables(true);
                }
            }
        }

        /// <summary>
        /// Binds the instance to one database: mDatabaseType picks the lock and mDbPath picks the
        /// file. Unlike the other constructor, it neither checks for nor creates the file or its
        /// table.
        /// </summary>
        public SQLiteFiles(SqlDatabaseType type, Logging log)
        {
            mDatabaseType = type;
            mLog = log;

            switch (type)
            {
                case SqlDatabaseType.SqlBackup:
                    mDbPath = Logging.GetBackupDatabasePath();
                    break;
                case SqlDatabaseType.SqlSchedule:
                    mDbPath = Logging.GetScheduledDatabasePath();
                    break;
                case SqlDatabaseType.SqlHistory:
                    mDbPath = Logging.GetHistoryDatabasePath();
                    break;
                case SqlDatabaseType.SqlHistoryCdp:
                    mDbPath = Logging.GetHistoryCdpDatabasePath();
                    break;
                case SqlDatabaseType.SqlTransaction:
                    mDbPath = Logging.GetTransDatabasePath();
                    break;
                case SqlDatabaseType.SqlErrors:
                    mDbPath = Logging.GetErrorDatabasePath();
                    break;
                case SqlDatabaseType.SqlShadowErrors:
                    mDbPath = Logging.GetShadowErrorsDatabasePath();
                    break;
                case SqlDatabaseType.SqlCloudErrors:
                    mDbPath = Logging.GetCloudErrorsDatabasePath();
                    break;
                case SqlDatabaseType.SqlPause:
                    mDbPath = Logging.GetPauseDatabasePath();
                    break;
                // The combined transaction-and-schedule value, and the default case for any other
                // value, leave mDbPath as it was. mDatabaseType still keeps the value passed in.
                case SqlDatabaseType.SqlTransaction | SqlDatabaseType.SqlSchedule:
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Deletes this instance's database file and rebuilds it empty through CreateTables.
        /// Success and failure are both written through LogError. Any exception is logged and not
        /// rethrown, so the caller gets no sign that the reset failed.
        /// </summary>
        public void ResetDatabase(Logging log)
        {
            mLog = log;

            try
            {
                File.Delete(mDbPath);

                // Checked after the delete: if the file is still there, the table is not rebuilt
                // and only an error line is logged.
                if (!File.Exists(mDbPath))
                {
                    CreateTables(true);
                    mLog.LogError("ResetDatabase: database successfully reset: " + mDbPath);
                }
                else
                {
                    mLog.LogError("ResetDatabase: Error removing corrupted database");
                }
            }
            catch (Exception e)
            {
                mLog.LogError("ResetDatabase: Exception error while attempting to reset databse file:" + mDbPath +
                    " -> Exeption error=" + e.Message);
            }
        }

        /// <summary>
        /// Returns the id (column 0) of the row that matches path, job and item number exactly, or
        /// -1 when no row does. If several rows match, the last one the reader returns wins. The
        /// method runs on the caller's connection and takes no lock of its own, so callers hold the
        /// database mutex around it.
        /// </summary>
        int DoFind(SQLiteConnection conn, string path, Guid setguid, int itemnum)
        {
            int id = -1;

            using(SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = "SELECT * FROM message_queue WHERE path = @path AND setguid = @setguid AND itemnum = @itemnum";

                command.Parameters.Add("@path", path);
                command.Parameters.Add("@setguid", setguid);
                command.Parameters.Add("@itemnum", itemnum);

                IDataReader reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // Column 0 is the autoincrement id, which is always positive, so -1 cannot be
                    // mistaken for a real row.
                    id = reader.GetInt32(0);
                }
            }

            return (id);
        }

        /// <summary>
        /// Despite the variable name, the result is a row count, or -1 if the query throws. It
        /// counts rows whose path begins with the given prefix and whose id is above startingId.
        /// Example: path "C:\Data" with startingId 10 counts rows 11 onward under C:\Data, and it
        /// also counts C:\Database, because the match is a plain prefix.
        /// </summary>
        public int FindFiles(string path, Guid setguid, int itemnum, int startingId)
        {
            int id = -1;
            // Synchronous=Off lets SQLite go on without waiting for writes to reach the disk.
            // Every method here opens its connection with the same settings.
            string connectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");

            try
            {
                // The lock is taken before the connection opens and is released in the finally
                // block, even when the query throws.
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        // SQLite LIKE ignores ASCII case and treats any % or _ inside path as a
                        // wildcard, so the prefix test is loose in both ways.
                        command.CommandText = "SELECT COUNT(*) FROM message_queue WHERE (path LIKE @path || '%') AND (id > @id)";

                        command.Parameters.Add("@id", startingId);

                        command.Parameters.Add("@path", path);
                        command.Parameters.Add("@setguid", setguid);
                        command.Parameters.Add("@itemnum", itemnum);

                        IDataReader reader = command.ExecuteReader();

                        reader.Read();
                         
                        // COUNT(*) always yields exactly one row, so a single Read without a check
                        // is enough here.
                        id = reader.GetInt32(0);
                    }
                }

                // database disposed automatically here...
            }
            catch (Exception e)
            {
                mLog.LogError("FindFiles: Exception error=" + e.Message);
            }
            finally
            {
                UnlockDatabase();
            }

            return (id);
        }

        /// <summary>
        /// Deletes at most one row: the row whose id the same lookup as DoFind returns. When
        /// nothing matches, id stays -1, and the DELETE finds no row because rows here are inserted
        /// without an explicit id and get positive autoincrement ids. Returns the id it looked up,
        /// or -1 if there was none.
        /// </summary>
        int DoRemove(SQLiteConnection conn, string path, Guid setguid, int itemnum)
        {
            int id = -1;

            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = "SELECT * FROM message_queue WHERE path = @path AND setguid = @setguid AND itemnum = @itemnum";

                command.Parameters.Add("@path", path);
                command.Parameters.Add("@setguid", setguid);
                command.Parameters.Add("@itemnum", itemnum);

                IDataReader reader = command.ExecuteReader();

                while (reader.Read())
                {
                    id = reader.GetInt32(0);
                }
            }

            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = "DELETE FROM message_queue where id = @id";

                command.Parameters.Add("@id", id);

                command.ExecuteNonQuery();
            }

            return (id);
        }

        /// <summary>
        /// Overwrites every column except id in row rowid with msg's fields. A rowid that names no
        /// row, such as the 0 passed by the short AccessDatabase overload, changes nothing and
        /// raises no error.
        /// </summary>
        void DoUpdate(SQLiteConnection conn, SQLiteFileItem msg, int rowid)
        {
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = "UPDATE message_queue SET path=@path, backuppath=@backuppath, dir=@dir, backupdate=@backupdate, size=@size, setguid=@setguid, itemnum=@itemnum, result=@result where id = @id";

                command.Parameters.Add("@path", msg.Path);
                command.Parameters.Add("@backuppath", msg.BackupPath);
                command.Parameters.Add("@dir", msg.Dir);
                command.Parameters.Add("@backupdate", msg.BackupDate);
                command.Parameters.Add("@size", msg.Size);
                command.Parameters.Add("@setguid", msg.SetGuid);
                command.Parameters.Add("@itemnum", msg.ItemNum);
                command.Parameters.Add("@result", msg.Result);
                command.Parameters.Add("@id", rowid);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Appends a row and leaves id to the autoincrement column. No uniqueness is enforced, so
        /// the same path, job and item number are inserted twice unless the caller checks or
        /// removes the existing row first.
        /// </summary>
        void DoEnqueue(SQLiteConnection conn, SQLiteFileItem msg)
        {
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = "INSERT INTO message_queue (path, backuppath, dir, backupdate, size, setguid, itemnum, result) values (@path, @backuppath, @dir, @backupdate, @size, @setguid, @itemnum, @result)";

                command.Parameters.Add("@path", msg.Path);
                command.Parameters.Add("@backuppath", msg.BackupPath);
                command.Parameters.Add("@dir", msg.Dir);
                command.Parameters.Add("@backupdate", msg.BackupDate);
                command.Parameters.Add("@size", msg.Size);
                command.Parameters.Add("@setguid", msg.SetGuid);
                command.Parameters.Add("@itemnum", msg.ItemNum);
                command.Parameters.Add("@result", msg.Result);

                command.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Fills the three totals for one job from a single aggregate query. It returns 0, or the
        /// HRESULT of the exception after logging it; on failure the ref values keep what the
        /// caller passed in. fileTotal counts every row of the job, folders included. Example: two
        /// file rows of sizes 100 and 250 plus one folder row of size 0 give 3, 350 and 1.
        /// </summary>
        public int GetFileTotalsForJob(Guid setguid,  ref UInt32 fileTotal, ref UInt64 byteTotal, ref UInt32 folderTotal)
        {
            int status = 0;
            int id = 0;
            string connectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");

            try
            {
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    using (SQLiteCommand selectCommand = conn.CreateCommand())
                    {
                        // SUM(dir) counts folders only if dir holds 1 for folders and 0 for files;
                        // on a job with no rows the sums are read as 0.
                        selectCommand.CommandText = "SELECT COUNT(*), COALESCE(SUM(size), 0), COALESCE(SUM(dir), 0) FROM message_queue WHERE setguid = @setguid";
                        selectCommand.Parameters.Add("@setguid", setguid);

                        IDataReader reader = selectCommand.ExecuteReader();

                        while (reader.Read())
                        {
                            fileTotal = (uint) reader.GetInt32(0);
                            byteTotal = (ulong) reader.GetInt64(1);
                            folderTotal = (uint) reader.GetInt32(2);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetFileTotalsForJob - Unable to transfer record id= " + id + " - Exception: " + e.Message);
                status = Marshal.GetHRForException(e);
            }
            finally
            {
                UnlockDatabase();
            }

            return (status);
        }

        /// <summary>
        /// Counts a job's rows whose path starts with the same first character as path, which
        /// groups drive-letter paths by volume: with path "D:\x", the rows under D:\ are counted.
        /// The comparison is case-sensitive, so "d:" rows do not match "D:". Returns 0, or the
        /// HRESULT of a logged exception, in which case fileTotal is left unchanged.
        /// </summary>
        public int GetFileTotalsForJobVolume(string path, Guid setguid, ref UInt32 fileTotal)
        {
            int status = 0;
            int id = 0;
            string connectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");

            try
            {
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    using (SQLiteCommand selectCommand = conn.CreateCommand())
                    {
                        selectCommand.CommandText = "SELECT COUNT(*) FROM message_queue WHERE setguid = @setguid AND substr(path,1,1) = substr(@path,1,1)";
                        selectCommand.Parameters.Add("@path", path);
                        selectCommand.Parameters.Add("@setguid", setguid);

                        IDataReader reader = selectCommand.ExecuteReader();

                        while (reader.Read())
                        {
                            fileTotal = (uint)reader.GetInt32(0);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetFileTotalsForJobVolume - Unable to transfer record id= " + id + " - Exception: " + e.Message);
                status = Marshal.GetHRForException(e);
            }
            finally
            {
                UnlockDatabase();
            }

            return (status);
        }

        /// <summary>
        /// Moves every row of a job from this database to transferToDatabase and returns 0, or the
        /// HRESULT of a logged exception. A row already in the destination with the same path, job
        /// and item number is not copied again, so repeating the transfer after a failure does not
        /// duplicate rows.
        /// </summary>
        public int TransferDatebaseItems(Guid setguid, SqlDatabaseType transferToDatabase)
        {
            int status = 0;
            int id = 0;
            SQLiteFileItem msg = null;
            int transferCnt = 0;
            string connectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");
            string transferConnectionString = String.Format("Data Source={0};Version=3;Synchronous={1}",
                GetDatabasePath(transferToDatabase), "Off");

            try
            {
                // The source lock is taken before the destination lock and released after it in
                // the finally block. A destination of SqlHistoryCdp, or of any value LockDatabase
                // does not list, takes no lock.
                LockDatabase();

                // lock DB transfer database...

                LockDatabase(transferToDatabase);

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    using (SQLiteConnection sc = Connect(transferConnectionString, false))
                    {
                        using (SQLiteCommand selectCommand = conn.CreateCommand())
                        {
                            // Every row of the job is copied, and the delete below then removes
                            // every row of the job from the source.
                            selectCommand.CommandText = "SELECT * FROM message_queue WHERE setguid = @setguid ORDER BY id desc";
                            selectCommand.Parameters.Add("@setguid", setguid);

                            IDataReader reader = selectCommand.ExecuteReader();

                            // Rows are read newest first and their columns are taken by position,
                            // so they depend on the column order CreateTables builds.
                            while (reader.Read())
                            {
                                msg = new SQLiteFileItem();

                                id = reader.GetInt32(0);
                                msg.Path = reader.GetString(1);
                                msg.BackupPath = reader.GetString(2);
                                msg.Dir = reader.GetInt32(3);
                                msg.BackupDate = reader.GetString(4);
                                msg.Size = (ulong)reader.GetInt64(5);
                                // setguid is stored as text and parsed back into a Guid. A value
                                // that cannot be parsed throws, which ends the copy and skips the
                                // delete below, so rows already copied stay in both databases.
                                msg.SetGuid = new Guid(reader.GetString(6));
                                msg.ItemNum = reader.GetInt32(7);
                                msg.Result = reader.GetInt32(8);

                                if (DoFind(sc, msg.Path, msg.SetGuid, msg.ItemNum) == -1)
                                {
                                    DoEnqueue(sc, msg);
                                }

                                transferCnt++;
                            }
                        }
                    }

                    {
                        using (SQLiteCommand deleteCommand = conn.CreateCommand())
                        {
                            // Reached only when the copy loop ends without an exception, so source
                            // rows are deleted only after each one was either copied or found in
                            // the destination.
                            deleteCommand.CommandText = "DELETE FROM message_queue WHERE setguid = @setguid";
                            deleteCommand.Parameters.Add("@setguid", setguid);

                            deleteCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("TransferDatebaseItems - Unable to transfer record id= " + id + " - Exception: " + e.Message);
                status = Marshal.GetHRForException(e);
            }
            finally
            {
                UnlockDatabase(transferToDatabase);
                UnlockDatabase();
            }

            return (status);
        }
        // get the result if we are querying the status of a transfer command
        public int GetSqlItem(Guid setguid, int itemnum, int itemstart, int itemcount, 
            DatabaseAccessOptions opt, DatabaseQueryOrder orderBy, ref int fileCount)
        {
            // With no callback, nothing is read and fileCount is left as the caller passed it.
            if (mCallback == null)
            {
                return 0;
            }

            SQLiteFileItem msg = null;
            int id = 0;
            int ret = 0;
            fileCount = 0;
            string connectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");

            try
            {
                // opt decides what happens to each row after the callback. ReadOnly only reads and
                // takes no lock; DatabaseUpdate writes the callback's changes back to the row;
                // DatabasePurge deletes the row. The return is 0, or ErrorCancelled or
                // ErrorDiskFull when the callback stops the walk. Exceptions are logged and do not
                // show in the return value.
                if (opt != DatabaseAccessOptions.ReadOnly)
                {
                    LockDatabase();
                }

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    using (SQLiteCommand selectCommand = conn.CreateCommand())
                    {
                        string oBy = (orderBy == DatabaseQueryOrder.Descending) ? "desc" : "asc";

                        // Guid.Empty selects rows from every job whatever itemnum is. Otherwise,
                        // itemnum -1 selects every item of the job and any other value selects
                        // that item only. itemstart and itemcount are written into the SQL text
                        // rather than passed as parameters.
                        if (setguid == System.Guid.Empty)
                        {
                            // SQLite reads LIMIT a,b as "skip a rows, then return up to b", so
                            // itemstart 100 with itemcount 50 yields the 101st to 150th rows in id
                            // order. A negative itemcount means no limit.
                            selectCommand.CommandText = "SELECT * FROM message_queue ORDER BY id " + oBy + " LIMIT " + itemstart + "," + itemcount;
                        }
                        else if (itemnum == -1)
                        {
                            selectCommand.CommandText = "SELECT * FROM message_queue WHERE setguid = @setguid ORDER BY id " +
                                oBy + " LIMIT " + itemstart + "," + itemcount;
                            selectCommand.Parameters.Add("@setguid", setguid);
                        }
                        else
                        {
                            selectCommand.CommandText = "SELECT * FROM message_queue WHERE setguid = @setguid AND itemnum = @itemnum ORDER BY id " +
                                oBy + " LIMIT " + itemstart + "," + itemcount;
                            selectCommand.Parameters.Add("@setguid", setguid);
                            selectCommand.Parameters.Add("@itemnum", itemnum);
                        }

                        IDataReader reader = selectCommand.ExecuteReader();

                        while (reader.Read())
                        {
                            msg = new SQLiteFileItem();

                            id = reader.GetInt32(0);
                            msg.Path = reader.GetString(1);
                            msg.BackupPath = reader.GetString(2);
                            msg.Dir = reader.GetInt32(3);
                            msg.BackupDate = reader.GetString(4);
                            msg.Size = (ulong)reader.GetInt64(5);
                            msg.SetGuid = new Guid(reader.GetString(6));
                            msg.ItemNum = reader.GetInt32(7);
                            msg.Result = reader.GetInt32(8);

                            {
                                // The callback sees each row before it is updated or purged, and
                                // through ref it may even replace msg entirely. The update below
                                // stores whatever msg holds when the callback returns.
                                int rretval = mCallback(ref msg);
                                if (rretval != 0)
                                {
                                    // These breaks skip the update or purge, and the count, for
                                    // the row that stopped the walk, so fileCount counts only the
                                    // rows that were fully handled.
                                    if (rretval == ErrorCancelled)
                                    {
                                        ret = ErrorCancelled;
                                        break;
                                    }

                                    if (rretval == ErrorDiskFull)
                                    {
                                        ret = ErrorDiskFull;
                                        break;
                                    }
                                }
                            }

                            if (opt == DatabaseAccessOptions.DatabaseUpdate)
                            {
                                // The row is written back under the id read from it, not under
                                // anything in msg, so the callback cannot send the update to a
                                // different row.
                                DoUpdate(conn, msg, id);
                            }
                            else if (opt == DatabaseAccessOptions.DatabasePurge)
                            {
                                using (SQLiteCommand deleteCommand = conn.CreateCommand())
                                {
                                    deleteCommand.CommandText = "DELETE FROM message_queue where id = @id";

                                    deleteCommand.Parameters.Add("@id", id);

                                    deleteCommand.ExecuteNonQuery();
                                }
                            }

                            fileCount++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetSqlItem - Unable to retrieve record id= " + id + " - Exception: " + e.Message);
            }
            finally
            {
                if (opt != DatabaseAccessOptions.ReadOnly)
                {
                    UnlockDatabase();
                }
            }

            return (ret);
        }

        /// <summary>
        /// Deletes a job's rows from each database named by the flags in dbFilesToPurge, taking
        /// each database's own lock in turn. An exception in one database is logged and the loop
        /// moves on to the next. Example: SqlBackup | SqlErrors purges the job from those two files
        /// only. The method rewrites mDbPath, which afterwards points at the last database handled,
        /// while the instance's own lock still follows mDatabaseType.
        /// </summary>
        public void PurgeSqlItemsInJob(Guid setguid, SqlDatabaseType dbFilesToPurge)
        {
            foreach (SqlDatabaseType type in Enum.GetValues(typeof(SqlDatabaseType)))
            {
                // SqlAllFiles is skipped; every other enum value whose bits are all set in
                // dbFilesToPurge is purged.
                if ((type != SqlDatabaseType.SqlAllFiles) && ((dbFilesToPurge & type) == type))
                {
                    switch (type)
                    {
                        case SqlDatabaseType.SqlBackup:
                            mDbPath = Logging.GetBackupDatabasePath();
                            break;
                        case SqlDatabaseType.SqlSchedule:
                            mDbPath = Logging.GetScheduledDatabasePath();
                            break;
                        case SqlDatabaseType.SqlHistory:
                            mDbPath = Logging.GetHistoryDatabasePath();
                            break;
                        case SqlDatabaseType.SqlHistoryCdp:
                            mDbPath = Logging.GetHistoryCdpDatabasePath();
                            break;
                        case SqlDatabaseType.SqlTransaction:
                            mDbPath = Logging.GetTransDatabasePath();
                            break;
                        case SqlDatabaseType.SqlErrors:
                            mDbPath = Logging.GetErrorDatabasePath();
                            break;
                        case SqlDatabaseType.SqlShadowErrors:
                            mDbPath = Logging.GetShadowErrorsDatabasePath();
                            break;
                        case SqlDatabaseType.SqlCloudErrors:
                            mDbPath = Logging.GetCloudErrorsDatabasePath();
                            break;
                        case SqlDatabaseType.SqlPause:
                            mDbPath = Logging.GetPauseDatabasePath();
                            break;
                    }

                    string connectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");

                    try
                    {
                        // The lock taken is that of the database being purged.
                        LockDatabase(type);

                        using (SQLiteConnection conn = Connect(connectionString, false))
                        {
                            using (SQLiteCommand command = conn.CreateCommand())
                            {
                                command.CommandText = "DELETE FROM message_queue WHERE setguid = @setguid";

                                command.Parameters.Add("@setguid", setguid);

                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        mLog.LogError("PurgeSqlItemsInJob: Exception=" + e.Message);
                    }
                    finally
                    {
                        UnlockDatabase(type);
                    }
                }
            }
        }

        /// <summary>
        /// Calls the full overload with a rowid of 0 that is then discarded. A Find result is
        /// therefore lost, and an Update targets row 0, which no autoincrement row uses, so it
        /// changes nothing.
        /// </summary>
        public bool AccessDatabase(SQLiteFileItem msg, DatabaseAccessType type, bool rename = false)
        {
            int rowid = 0;

            return (AccessDatabase(msg, type, ref rowid, rename));
        }

        /// <summary>
        /// Performs one add, replace, remove, update or find under the instance's lock. Returns
        /// true after an Add, after a Replace that inserted, and after every Find whether or not
        /// the row exists. Remove, Update, a Replace that found the path already present, and any
        /// logged exception return false. For Find, rowid receives the row's id, or 0 when the row
        /// is absent.
        /// </summary>
        public bool AccessDatabase(SQLiteFileItem msg, DatabaseAccessType type, ref int rowid, bool rename)
        {
            bool retval = false;
            string connectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");

            try
            {
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    switch (type)
                    {
                        case DatabaseAccessType.DatabaseRemove:
                            // Removes at most one row, and reports no result.
                            DoRemove(conn, msg.Path, msg.SetGuid, msg.ItemNum);
                            break;
                        case DatabaseAccessType.DatabaseAdd:
                            // If the path already exists, its row is removed first, so the
                            // insert below replaces it; on a rename the OldPath row goes too.
                            if (DoFind(conn, msg.Path, msg.SetGuid, msg.ItemNum) != -1)
                            {
                                DoRemove(conn, msg.Path, msg.SetGuid, msg.ItemNum);
                                DoRemove(conn, msg.OldPath, msg.SetGuid, msg.ItemNum);
                            }

                            DoEnqueue(conn, msg);
                            retval = true;
                            break;
                        case DatabaseAccessType.DatabaseReplace:
                            // With rename, the row for OldPath goes first. msg is then inserted
                            // only if its path is absent, so an existing row for the new path
                            // keeps its old values.
                            if (rename)
                            {
                                DoRemove(conn, msg.OldPath, msg.SetGuid, msg.ItemNum);
                            }

                            if (DoFind(conn, msg.Path, msg.SetGuid, msg.ItemNum) == -1)
                            {
                                DoEnqueue(conn, msg);
                                retval = true;
                            }
                            break;
                        case DatabaseAccessType.DatabaseUpdate:
                            // rowid is used exactly as given, so it must be a real id, for example
                            // one obtained from an earlier Find.
                            DoUpdate(conn, msg, rowid);
                            break;
                        case DatabaseAccessType.DatabaseFind:
                            int id = DoFind(conn, msg.Path, msg.SetGuid, msg.ItemNum);
                            // Here 0 means not found, whereas DoFind uses -1.
                            rowid = (id != -1) ? id : 0;
                            retval = true;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("AccessDatabase: file=" + msg.Path + " - Add Error Queue Exception: " + e.Message);
            }
            finally
            {
                UnlockDatabase();
            }

            return (retval);
        }

        /// <summary>
        /// Runs the temp-file renaming for both extensions, pst first.
        /// </summary>
        public void ReplaceOutlookTempFiles(Guid jobGuid)
        {
            ReplaceOutlookTempFiles(jobGuid, "pst");
            ReplaceOutlookTempFiles(jobGuid, "ost");
        }

        /// <summary>
        /// Repeatedly finds one row of the job whose path ends in ".&lt;ext&gt;.tmp", ignoring
        /// case, and swaps it for a row with the final file name, until no such row is left. Each
        /// pass takes the lock for the find, releases it, and takes it again for the replace, so
        /// other threads may run in between.
        /// </summary>
        public void ReplaceOutlookTempFiles(Guid jobGuid, string ext)
        {
            bool found;

            SQLiteFileItem msg = new SQLiteFileItem();
            // msg is reused across passes. The select does not read the size column, so Size
            // carries over from the previous pass, or keeps its default, until FileInfo supplies a
            // new value below.
            msg.SetGuid = jobGuid;

            string connectionString;

            do
            {
                found = false;
                connectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");

                try
                {
                    LockDatabase();

                    using (SQLiteConnection conn = Connect(connectionString, false))
                    {
                        using (SQLiteCommand selectCommand = conn.CreateCommand())
                        {
                            selectCommand.CommandText = "SELECT * FROM message_queue WHERE setguid = @setguid AND UPPER(path) LIKE UPPER('%.' || @ext || '.tmp')";

                            selectCommand.Parameters.Add("@path", msg.Path);
                            selectCommand.Parameters.Add("@setguid", msg.SetGuid);
                            selectCommand.Parameters.Add("@ext", ext);

                            IDataReader reader = selectCommand.ExecuteReader();

                            if (reader.Read())
                            {
                                int id = reader.GetInt32(0);
                                msg.Path = reader.GetString(1);
                                msg.BackupPath = reader.GetString(2);
                                msg.Dir = reader.GetInt32(3);
                                msg.BackupDate = reader.GetString(4);
                                msg.SetGuid = new Guid(reader.GetString(6));
                                msg.ItemNum = reader.GetInt32(7);
                                msg.Result = reader.GetInt32(8);

                                found = true;
                            }
                        }

                        // database disposed automatically here...
                    }
                }
                catch (Exception e)
                {
                    mLog.LogError("ReplaceOutlookTempForPst: Find exception=" + e.Message);
                }
                finally
                {
                    UnlockDatabase();
                }

                // Each pass removes one matching temp row, so the loop ends once none remain.
                if (found == true)
                {
                    // now replace the *.pst.tmp path name with *.pst path name
                    try
                    {
                        LockDatabase();

                        using (SQLiteConnection conn = Connect(connectionString, false))
                        {
                            // Drops the last four characters, the ".tmp", then removes every '~'.
                            // Example: "C:\Mail\~data.pst.tmp" becomes "C:\Mail\~data.pst" and
                            // then "C:\Mail\data.pst". A '~' anywhere in the path, including
                            // folder names, is removed as well.
                            string newPath = msg.Path.Substring(0, msg.Path.Length - 4);
                            newPath = newPath.Replace("~", "");

                            // remove the old entry
                            DoRemove(conn, msg.Path, msg.SetGuid, msg.ItemNum);

                            // msg.Path changes only after the temp row is removed, because
                            // DoRemove finds that row by the old path.
                            msg.Path = newPath;

                            try
                            {
                                // Size is read from the renamed file on disk. If that read throws,
                                // the error is ignored and the carried-over Size is stored
                                // instead.
                                msg.Size = (ulong) new FileInfo(msg.Path).Length;
                            }
                            catch (Exception)
                            {
                            }

                            // An existing row for the final name is removed, so the insert below
                            // replaces it.
                            if (DoFind(conn, msg.Path, msg.SetGuid, msg.ItemNum) != -1)
                            {
                                DoRemove(conn, msg.Path, msg.SetGuid, msg.ItemNum);
                            }

                            // add *.pst with new statistics
                            DoEnqueue(conn, msg);
                            // database disposed automatically here...
                        }
                    }
                    catch (Exception e)
                    {
                        mLog.LogError("ReplaceOutlookTempForPst: Replace exception=" + e.Message);
                    }
                    finally
                    {
                        UnlockDatabase();
                    }
                }
            }
            while (found);
        }

        /// <summary>
        /// Blocks until this thread owns the mutex for type. SqlHistoryCdp, SqlAllFiles and any
        /// other unlisted value fall through without waiting, so calls for those types run without
        /// mutual exclusion.
        /// </summary>
        protected override void LockDatabase(SqlDatabaseType type)
        {
            switch (type)
            {
                case SqlDatabaseType.SqlBackup:
                    mLockBackup.WaitOne();
                    break;
                case SqlDatabaseType.SqlSchedule:
                    mLockSchedule.WaitOne();
                    break;
                case SqlDatabaseType.SqlHistory:
                    mLockHistory.WaitOne();
                    break;
                case SqlDatabaseType.SqlTransaction:
                    mLockTranaction.WaitOne();
                    break;
                case SqlDatabaseType.SqlErrors:
                    mLockErrors.WaitOne();
                    break;
                case SqlDatabaseType.SqlShadowErrors:
                    mLockShadowErrors.WaitOne();
                    break;
                case SqlDatabaseType.SqlCloudErrors:
                    mLockCloudErrors.WaitOne();
                    break;
                case SqlDatabaseType.SqlPause:
                    mLockPause.WaitOne();
                    break;
            }
        }

        /// <summary>
        /// Locks by mDatabaseType, not by the file in mDbPath; the two match only when the type
        /// constructor set them together.
        /// </summary>
        protected override void LockDatabase()
        {
            LockDatabase(mDatabaseType);
        }

        /// <summary>
        /// Must pair with an earlier LockDatabase of the same type on the same thread, because
        /// Mutex.ReleaseMutex throws ApplicationException when the calling thread does not own the
        /// mutex. Types with no case release nothing, matching LockDatabase.
        /// </summary>
        protected override void UnlockDatabase(SqlDatabaseType type)
        {
            switch (type)
            {
                case SqlDatabaseType.SqlBackup:
                    mLockBackup.ReleaseMutex();
                    break;
                case SqlDatabaseType.SqlSchedule:
                    mLockSchedule.ReleaseMutex();
                    break;
                case SqlDatabaseType.SqlHistory:
                    mLockHistory.ReleaseMutex();
                    break;
                case SqlDatabaseType.SqlTransaction:
                    mLockTranaction.ReleaseMutex();
                    break;
                case SqlDatabaseType.SqlErrors:
                    mLockErrors.ReleaseMutex();
                    break;
                case SqlDatabaseType.SqlShadowErrors:
                    mLockShadowErrors.ReleaseMutex();
                    break;
                case SqlDatabaseType.SqlCloudErrors:
                    mLockCloudErrors.ReleaseMutex();
                    break;
                case SqlDatabaseType.SqlPause:
                    mLockPause.ReleaseMutex();
                    break;
            }
        }

        protected override void UnlockDatabase()
        {
            UnlockDatabase(mDatabaseType);
        }

        /// <summary>
        /// Builds the message_queue table and its path and setguid indexes in the file at mDbPath,
        /// checking sqlite_master before each, so it can run on an existing file and adds only what
        /// is missing. Unlike the other methods, it rethrows after logging, so a constructor that
        /// calls it fails when the file cannot be set up.
        /// </summary>
        protected override void CreateTables(bool init)
        {
            mConnectionString = String.Format("Data Source={0};Version=3;Synchronous={1}", mDbPath, "Off");

            try
            {
                mLog.LogText("SQLiteFiles::CreateTables() - " + mConnectionString);

                LockDatabase();

                using (SQLiteConnection conn = Connect(mConnectionString, init))
                {
                    // Only on init: locking_mode EXCLUSIVE makes this connection keep its file
                    // lock until it closes. auto_vacuum = 1 (full) takes effect only in a database
                    // that has no tables yet, such as a freshly created file.
                    if (init)
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            command.CommandText = "PRAGMA locking_mode = EXCLUSIVE";
                            command.ExecuteNonQuery();

                            command.CommandText = "PRAGMA auto_vacuum = 1";
                            command.ExecuteNonQuery();

                            mCount = -1;
                        }
                    }

                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        command.CommandText = @"SELECT name FROM sqlite_master WHERE type='table' AND name='message_queue' LIMIT 1";
                        IDataReader dataReader = command.ExecuteReader();

                        if (!dataReader.Read())
                        {
                            using (SQLiteCommand createCommand = conn.CreateCommand())
                            {
                                // This column order fixes positions 0 to 8, which every reader in
                                // this class relies on through SELECT *.
                                createCommand.CommandText = @"CREATE TABLE [message_queue] ( [id] integer primary key autoincrement not null unique, [path] text not null, [backuppath] text, [dir] integer, [backupdate] text, [size] integer, [setguid] text, [itemnum] integer, [result] integer)";
                                createCommand.ExecuteNonQuery();

                                // now the database is ready for use...
                                mLog.LogText("SQLiteFiles::CreateTables() - Tables created for: " + Path.GetFileName(mDbPath));
                            }
                        }
                    }

                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        command.CommandText = @"SELECT name FROM sqlite_master WHERE type='index' AND name='ix_path' LIMIT 1";
                        IDataReader dataReader = command.ExecuteReader();

                        if (!dataReader.Read())
                        {
                            using (SQLiteCommand createCommand = conn.CreateCommand())
                            {
                                // ix_path supports the exact path lookups in DoFind and DoRemove;
                                // ix_setguid below supports the per-job queries.
                                createCommand.CommandText = @"CREATE INDEX ix_path ON [message_queue] ([path])";
                                createCommand.ExecuteNonQuery();

                                mLog.LogText("SQLiteFiles::CreateTables() - [path] Index created for: " + Path.GetFileName(mDbPath));
                            }
                        }
                    }

                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        command.CommandText = @"SELECT name FROM sqlite_master WHERE type='index' AND name='ix_setguid' LIMIT 1";
                        IDataReader dataReader = command.ExecuteReader();

                        if (!dataReader.Read())
                        {
                            using (SQLiteCommand createCommand = conn.CreateCommand())
                            {
                                createCommand.CommandText = @"CREATE INDEX ix_setguid ON [message_queue] ([setguid])";
                                createCommand.ExecuteNonQuery();

                                mLog.LogText("SQLiteFiles::CreateTables() - [setguid] Index created for: " + Path.GetFileName(mDbPath));
                            }
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                mLog.LogError("### SQLiteFiles::CreateTables() - SQliteException - " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                mLog.LogError("### SQLiteFiles::CreateTables() - Exception - " + e.Message);
                throw;
            }
            finally
            {
                // Also runs after a rethrow, so the mutex is never left held when table creation
                // fails.
                UnlockDatabase();
            }
        }
    }
}
