/*
 * Stores per-backup-set report rows in a SQLite table named message_queue and reads them back.
 * Each public method builds its own connection string from mDbPath, takes a process-wide mutex
 * through LockDatabase, opens a connection, runs its commands and releases the mutex in a finally
 * block, so calls from different threads and instances run one at a time. The constructor builds
 * the table and index through CreateTables only when the database file does not exist yet. Reads
 * map columns by position, relying on the column order fixed in CreateTables, and GetSqlItem hands
 * each row to the caller's callback instead of returning a list.
 */
using System;
using BackupUtilities;
using System.Data;
using System.Data.Common;
using System.Threading;
using Finisar.SQLite;
using Alphaleonis.Win32.Filesystem;

namespace SqlItemQueue
{
    public class SQLiteReports : SQLiteDatabase
    {
        /// <summary>
        /// Static, so one mutex guards every SQLiteReports instance in the process; a Mutex is
        /// owned by the thread that waited on it, so ReleaseMutex has to run on that same thread,
        /// which the try/finally pairs in this class keep.
        /// </summary>
        private static Mutex mLockStats = new Mutex();

        /// <summary>
        /// Receives each row read by GetSqlItem; returning true counts that row toward GetSqlItem's
        /// result.
        /// </summary>
        public delegate bool MessageCallback(SQLiteReportItem msg);
        /// <summary>
        /// With no callback set, GetSqlItem returns 0 without opening the database.
        /// </summary>
        public MessageCallback mCallback = null;

        public SQLiteReports(SqlDatabaseType type, Logging log)
        {
            mDatabaseType = type;
            mLog = log;

            // Only the reports type sets the path here; any other type keeps whatever mDbPath
            // already holds, and LockDatabase then takes no lock.
            if (type == SqlDatabaseType.SqlReports)
                mDbPath = Logging.GetReportsDatabasePath();

            // The schema is built only for a new file; an existing file is used as is.
            // CreateTables logs and rethrows its errors, so a failure there surfaces from this
            // constructor.
            if (!File.Exists(mDbPath))
            {
                CreateTables(true);
            }
        }

        /// <summary>
        /// Get the record associated with the setguid and return the records rowid.
        /// </summary>
        public SQLiteReportItem GetLatestReport(Guid setguid, ref int rowId)
        {
            // rowId stays -1 and null is returned when no row matches or the query throws.
            rowId = -1;
            SQLiteReportItem sqlReport = null;

            // Synchronous=Off lets SQLite hand writes to the operating system without waiting for
            // them to reach disk.
            string connectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Newest id first with LIMIT 1 gives the most recent report for the set;
                        // the ix_setguid index created in CreateTables serves the WHERE clause.
                        cmd.CommandText = "SELECT * FROM message_queue WHERE setguid = @setguid ORDER BY id DESC LIMIT 1";
                        cmd.Parameters.Add("@setguid", setguid.ToString());
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            sqlReport = new SQLiteReportItem();

                            // Ordinals follow the CREATE TABLE order: 0 id, 1 setguid, 2
                            // startdate, 3 enddate, 4 backuptype, then the five counters and
                            // backupstatus at 10; reordering the table's columns would break these
                            // reads.
                            rowId = reader.GetInt32(0);
                            sqlReport.SetGuid = new Guid(reader.GetString(1));
                            sqlReport.StartDate = reader.GetString(2);
                            sqlReport.EndDate = reader.GetString(3);
                            sqlReport.BackupType = (uint)reader.GetInt32(4);
                            sqlReport.FileTotal = (uint)reader.GetInt32(5);
                            sqlReport.ByteTotal = (ulong)reader.GetInt64(6);
                            sqlReport.FolderTotal = (uint)reader.GetInt32(7);
                            sqlReport.FileErrors = (uint)reader.GetInt32(8);
                            sqlReport.ByteErrors = (uint)reader.GetInt32(9);
                            sqlReport.BackupStatus = reader.GetInt32(10);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so callers see only the null result and
                // rowId -1.
                mLog.LogError("DoFind Exception: " + ex.Message);
            }
            finally
            {
                UnlockDatabase();
            }

            return sqlReport;
        }

        /// <summary>
        /// Overwrites every column of the row with the given id, setguid included; no row changes
        /// when the id is absent.
        /// </summary>
        void DoUpdate(SQLiteConnection conn, SQLiteReportItem msg, int rowid)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE message_queue SET setguid=@setguid, startdate=@startdate, enddate=@enddate, backuptype=@backuptype, filetotal=@filetotal, bytetotal=@bytetotal, foldertotal=@foldertotal, fileerrors=@fileerrors, byteerrors=@byteerrors, backupstatus=@backupstatus where id = @id";
                cmd.Parameters.Add("@setguid", msg.SetGuid);
                cmd.Parameters.Add("@startdate", msg.StartDate);
                cmd.Parameters.Add("@enddate", msg.EndDate);
                cmd.Parameters.Add("@backuptype", msg.BackupType);
                cmd.Parameters.Add("@filetotal", msg.FileTotal);
                cmd.Parameters.Add("@bytetotal", msg.ByteTotal);
                cmd.Parameters.Add("@foldertotal", msg.FolderTotal);
                cmd.Parameters.Add("@fileerrors", msg.FileErrors);
                cmd.Parameters.Add("@byteerrors", msg.ByteErrors);
                cmd.Parameters.Add("@backupstatus", msg.BackupStatus);
                cmd.Parameters.Add("@id", rowid);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the id it was given whether or not a row was deleted.
        /// </summary>
        int DoRemove(SQLiteConnection conn, int rowId)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM message_queue where id = @id";
                cmd.Parameters.Add("@id", rowId);
                cmd.ExecuteNonQuery();
            }

            return rowId;
        }

        /// <summary>
        /// Inserts the report and returns the id SQLite assigned to it through autoincrement.
        /// </summary>
        int DoEnqueue(SQLiteConnection conn, SQLiteReportItem msg)
        {
            int itemId;

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO message_queue (setguid, startdate, enddate, backuptype, filetotal, bytetotal, foldertotal, fileerrors, byteerrors, backupstatus) values (@setguid, @startdate, @enddate, @backuptype, @filetotal, @bytetotal, @foldertotal, @fileerrors, @byteerrors, @backupstatus)";
                cmd.Parameters.Add("@setguid", msg.SetGuid);
                cmd.Parameters.Add("@startdate", msg.StartDate);
                cmd.Parameters.Add("@enddate", msg.EndDate);
                cmd.Parameters.Add("@backuptype", msg.BackupType);
                cmd.Parameters.Add("@filetotal", msg.FileTotal);
                cmd.Parameters.Add("@bytetotal", msg.ByteTotal);
                cmd.Parameters.Add("@foldertotal", msg.FolderTotal);
                cmd.Parameters.Add("@fileerrors", msg.FileErrors);
                cmd.Parameters.Add("@byteerrors", msg.ByteErrors);
                cmd.Parameters.Add("@backupstatus", msg.BackupStatus);
                cmd.ExecuteNonQuery();
                // The same command object is reused; the old parameters stay attached but this
                // text has no placeholders. LAST_INSERT_ROWID is per connection, so it reports the
                // row just inserted on conn; with FROM message_queue every returned row carries
                // that same value, so reading the first is enough.
                cmd.CommandText = "SELECT LAST_INSERT_ROWID() FROM message_queue";

                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                itemId = reader.GetInt32(0);
            }

            return itemId;
        }

        /// <summary>
        /// Reads up to count of the newest rows and passes each to mCallback, returning how many
        /// the callback accepted.
        /// </summary>
        public int GetSqlItem(int count, bool purge)   
        {
            int rowcount = 0;

            if (mCallback == null)
                return 0;

            SQLiteReportItem msg = null;

            int rowid = 0;
            string connectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // LIMIT 0,count means offset 0 and at most count rows, newest first: with
                        // ids 1 to 7 and count 3, rows 7, 6 and 5 are delivered in that order. A
                        // count of 0 yields no rows, and in SQLite a negative limit removes the
                        // upper bound.
                        cmd.CommandText = "SELECT * FROM message_queue ORDER BY id desc LIMIT 0," + count;
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            msg = new SQLiteReportItem();

                            msg.RowId = reader.GetInt32(0);
                            msg.SetGuid = new Guid(reader.GetString(1));
                            msg.StartDate = reader.GetString(2);
                            msg.EndDate = reader.GetString(3);
                            msg.BackupType = (uint)reader.GetInt32(4);
                            msg.FileTotal = (uint)reader.GetInt32(5);
                            msg.ByteTotal = (ulong)reader.GetInt64(6);
                            msg.FolderTotal = (uint)reader.GetInt32(7);
                            msg.FileErrors = (uint)reader.GetInt32(8);
                            msg.ByteErrors = (uint)reader.GetInt32(9);
                            msg.BackupStatus = reader.GetInt32(10);

                            // Rows are handed over while the mutex is held and the reader is open,
                            // so the callback runs inside the lock.
                            if (mCallback(msg) == true)
                                rowcount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("GetSqlItem - Unable to retrieve record id= " + rowid + " - Exception: " + ex.Message);
            }
            finally
            {
                UnlockDatabase();
            }

            // After an exception, the count of rows accepted before the failure is still returned.
            return rowcount;
        }

        public int AccessDatabase(DatabaseAccessType type, int rowid)
        {
            return AccessDatabase(null, DatabaseAccessType.DatabaseRemove, rowid);
        }

        // uses sqlite connection outside transaction engine. SQLITE locks database and serializes all queries.
        public int AccessDatabase(SQLiteReportItem msg, DatabaseAccessType type, int rowid)
        {
            // itemId is only set by the enqueue branch, so update and remove return -1, as does
            // any failure.
            int itemId = -1;

            string connectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectionString, false))
                {
                    // Any type other than update or remove is treated as an insert and needs a
                    // non-null msg.
                    if (type == DatabaseAccessType.DatabaseUpdate)
                    {
                        DoUpdate(conn, msg, rowid);
                    }
                    else if (type == DatabaseAccessType.DatabaseRemove)
                    {
                        DoRemove(conn, rowid);
                    }
                    else
                    {
                        itemId = DoEnqueue(conn, msg);
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("AccessDatabase - Add Error Queue Exception: " + ex.Message);
                // The finally block still runs before this return, so the mutex is released on
                // failure too.
                return itemId;
            }
            finally
            {
                UnlockDatabase();
            }

            return itemId;
        }

        /// <summary>
        /// Locks only for the reports type; for other types LockDatabase and UnlockDatabase do
        /// nothing.
        /// </summary>
        protected override void LockDatabase()
        {
            SqlDatabaseType type = mDatabaseType;

            if (type == SqlDatabaseType.SqlReports)
                mLockStats.WaitOne();
        }

        protected override void UnlockDatabase()
        {
            SqlDatabaseType type = mDatabaseType;

            if (type == SqlDatabaseType.SqlReports)
                mLockStats.ReleaseMutex();
        }

        protected override void CreateTables(bool init)
        {
            // Unlike the other methods, this stores the connection string in the shared
            // mConnectionString field.
            mConnectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                mLog.LogText("SQLiteReports::CreateTables() - " + mConnectionString);

                LockDatabase();

                using (SQLiteConnection conn = Connect(mConnectionString, init))
                {
                    if (init)
                    {
                        using (SQLiteCommand cmd = conn.CreateCommand())
                        {
                            // In EXCLUSIVE mode the connection keeps any file lock it takes until
                            // it closes instead of releasing it after each transaction.
                            cmd.CommandText = "PRAGMA locking_mode = EXCLUSIVE";
                            cmd.ExecuteNonQuery();

                            // alternative to vacuum command. Must be set before any tables created

                            cmd.CommandText = "PRAGMA auto_vacuum = 1";
                            // auto_vacuum = 1 is full mode: freed pages are returned to the file
                            // system at each commit.
                            cmd.ExecuteNonQuery();
                    
                            mCount = -1;
                        }
                    }

                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='message_queue' LIMIT 1";
                        IDataReader reader = cmd.ExecuteReader();
                        // When the table is missing the query returns no row, GetString throws,
                        // the empty catch leaves the name empty and the table is created below.
                        reader.Read();

                        String _ItemName = "";
                        try { _ItemName = Convert.ToString(reader.GetString(0)); }
                        catch { }

                        if (_ItemName != "message_queue")
                        {
                            using (SQLiteCommand create = conn.CreateCommand())
                            {
                                 // AUTOINCREMENT keeps ids rising and never reuses them, so ORDER
                                 // BY id DESC in the readers means newest first.
                                 create.CommandText =
                                    "CREATE TABLE [message_queue] ( [id] integer primary key autoincrement not null unique, " +
                                    "[setguid] text not null, " +
                                    "[startdate] text, " +
                                    "[enddate] text, " +
                                    "[backuptype] integer, " +
                                    "[filetotal] integer, " +
                                    "[bytetotal] integer, " +
                                    "[foldertotal] integer, " +
                                    "[fileerrors] integer, " +
                                    "[byteerrors] integer, " +
                                    "[backupstatus] integer)";

                                create.ExecuteNonQuery();
                                mLog.LogText("SQLiteReports::CreateTables() - Tables created for: " + Path.GetFileName(mDbPath));
                            }
                        }
                    }

                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='index' AND name='ix_setguid' LIMIT 1";
                        IDataReader reader = cmd.ExecuteReader();
                        // Same missing-row handling as the table check: no row leaves the name
                        // empty and the index is created.
                        reader.Read();

                        String _ItemName = "";
                        try { _ItemName = Convert.ToString(reader.GetString(0)); }
                        catch { }

                        if (_ItemName != "ix_setguid")
                        {
                            using (SQLiteCommand create = conn.CreateCommand())
                            {
                                create.CommandText = "CREATE INDEX ix_setguid ON [message_queue] ([setguid])";
                                create.ExecuteNonQuery();
                                mLog.LogText("SQLiteReports::CreateTables() - Indices created for: " + Path.GetFileName(mDbPath));
                            }
                        }
                    }
                }
            }
            catch (SQLiteException sqle)
            {
                mLog.LogError("### SQLiteReports::CreateTables() - SQliteException - " + sqle.Message);
                // Errors are logged and rethrown; the finally still releases the mutex.
                throw;
            }
            catch (Exception ex)
            {
                mLog.LogError("### SQLiteReports::CreateTables() - Exception - " + ex.Message);
                throw;
            }
            finally
            {
                UnlockDatabase();
            }
        }
    }
}
