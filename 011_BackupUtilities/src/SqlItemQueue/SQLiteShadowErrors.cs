/*
 * Keeps a SQLite table, message_queue, of file entries per backup set in the file named by
 * Logging.GetCloudErrorsDatabasePath; each entry holds a path, backup path, dir value, date, size,
 * set Guid, item number and result. Most public methods open a connection for the one call and
 * hold a process-wide static mutex while they work. On that connection they reuse the private
 * helpers DoFind, DoRemove, DoUpdate and DoEnqueue. GetSqlItem pages through rows and hands each
 * to the caller-supplied mCallback, optionally rewriting or deleting the row afterwards.
 * TransferDatebaseItems copies a set's rows into the database at Logging.GetErrorDatabasePath and
 * then deletes them here. Every row reader relies on the column order fixed by CreateTables.
 */
using System;
using BackupUtilities;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data;
using System.Runtime.InteropServices;
using Finisar.SQLite;

// Alphaleonis Support
using Alphaleonis.Win32.Filesystem;

namespace SqlItemQueue
{
    public class SQLiteShadowErrors : SQLiteDatabase
    {
        // Database transactions are serialized
        private static Mutex mLockShadowErrors = new Mutex();

        // Call back delegate
        public delegate int MessageCallback(ref SQLiteFileItem msg, bool updateTotals);
        /// <summary>
        /// Public field set by the caller, and GetSqlItem does nothing without it. The item is
        /// passed by ref, so the callback may modify or replace it before GetSqlItem writes it
        /// back.
        /// </summary>
        public MessageCallback mCallback;

        // Constructor
        public SQLiteShadowErrors(bool reset, Logging log)
        {
            // Logging
            mLog = log;

            // Path to the Message Queue database
            mDbPath = Logging.GetCloudErrorsDatabasePath();

            // Delete the database file
            if (reset)
                File.Delete(mDbPath);

            // Create the database and tables, if not exists
            if (!File.Exists(mDbPath))
                CreateTables(true);
        }

        // Find: private use
        int DoFind(SQLiteConnection conn, string path, Guid setguid, int itemnum)
	    {
		    // Rows are selected with SELECT *, so column 0 is id. If several rows match, the loop
		    // keeps the last one read; -1 remains when none match.
		    int rowid = -1;

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM message_queue WHERE path = @path AND setguid = @setguid AND itemnum = @itemnum";
                cmd.Parameters.Add("@path", path);
                cmd.Parameters.Add("@setguid", setguid);
                cmd.Parameters.Add("@itemnum", itemnum);

                IDataReader dbrow = cmd.ExecuteReader();
                while (dbrow.Read())
                    rowid = dbrow.GetInt32(0);
            }

            return rowid;
	    }

        // Find: external use
        public int FindFiles(string path, Guid setguid, int itemnum, int startingId)
        {
            int foundId = -1;
            string connString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                LockDatabase();
                using (SQLiteConnection conn = Connect(connString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Yields a count, not a row id: the number of rows whose path begins with
                        // the given path (the || '%' turns LIKE into a prefix match) and whose id
                        // is above startingId. For example, path 'C:\Data' with startingId 100
                        // counts rows from id 101 upward under that prefix. SQLite's LIKE ignores
                        // ASCII case by default, and a '%' or '_' inside path also acts as a
                        // wildcard.
                        cmd.CommandText = "SELECT COUNT(*) FROM message_queue WHERE (path LIKE @path || '%') AND (id > @id)";
                        cmd.Parameters.Add("@id", startingId);
                        cmd.Parameters.Add("@path", path);
                        cmd.Parameters.Add("@setguid", setguid);
                        cmd.Parameters.Add("@itemnum", itemnum);

                        IDataReader dbrow = cmd.ExecuteReader();
                        dbrow.Read();
                        foundId = dbrow.GetInt32(0);
                    }

                    return (foundId);

                }
            }
            catch (Exception e)
            {
                mLog.LogError("FindFiles: Exception error=" + e.Message);
            }
            finally
            {
                UnlockDatabase();
            }

            // Reached only after an exception, which has been logged. The finally block has
            // already released the mutex.
            return (-1);
        }

        // Remove: private use
        int DoRemove(SQLiteConnection conn, string path, Guid setguid, int itemnum)
	    {
		    // The row is found the same way as in DoFind and then deleted by id. When nothing
		    // matches, rowid stays -1, and because autoincrement ids start at 1, the DELETE
		    // removes no row. The method returns the id that was looked up.
		    int rowid = -1;

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM message_queue WHERE path = @path AND setguid = @setguid AND itemnum = @itemnum";
                cmd.Parameters.Add("@path", path);
                cmd.Parameters.Add("@setguid", setguid);
                cmd.Parameters.Add("@itemnum", itemnum);

                IDataReader dbrow = cmd.ExecuteReader();
                while (dbrow.Read())
                    rowid = dbrow.GetInt32(0);
            }

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
			    cmd.CommandText = "DELETE FROM message_queue where id = @id";
			    cmd.Parameters.Add("@id", rowid);
                cmd.ExecuteNonQuery();
            }

		    return rowid;
	    }

        // Update the database file with new values
        void DoUpdate(SQLiteConnection conn, SQLiteFileItem msg, int rowid)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // Rewrites every column except id from msg, so a field left unset in msg
                // overwrites the stored value. rowid picks the row, and nothing changes when it
                // matches no row.
                cmd.CommandText = "UPDATE message_queue SET path=@path, backuppath=@backuppath, dir=@dir, backupdate=@backupdate, size=@size, setguid=@setguid, itemnum=@itemnum, result=@result where id = @id";
                cmd.Parameters.Add("@path", msg.Path);
                cmd.Parameters.Add("@backuppath", msg.BackupPath);
                cmd.Parameters.Add("@dir", msg.Dir);
                cmd.Parameters.Add("@backupdate", msg.BackupDate);
                cmd.Parameters.Add("@size", msg.Size);
                cmd.Parameters.Add("@setguid", msg.SetGuid);
                cmd.Parameters.Add("@itemnum", msg.ItemNum);
                cmd.Parameters.Add("@result", msg.Result);
                cmd.Parameters.Add("@id", rowid);
                cmd.ExecuteNonQuery();
            }
        }

        // Insert a new message into the message queue
        void DoEnqueue(SQLiteConnection conn, SQLiteFileItem msg)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // id is left out so that SQLite assigns the next autoincrement value. No duplicate
                // check happens here; callers that need one run DoFind first.
                cmd.CommandText = "INSERT INTO message_queue (path, backuppath, dir, backupdate, size, setguid, itemnum, result) values (@path, @backuppath, @dir, @backupdate, @size, @setguid, @itemnum, @result)";
                cmd.Parameters.Add("@path", msg.Path);
                cmd.Parameters.Add("@backuppath", msg.BackupPath);
                cmd.Parameters.Add("@dir", msg.Dir);
                cmd.Parameters.Add("@backupdate", msg.BackupDate);
                cmd.Parameters.Add("@size", msg.Size);
                cmd.Parameters.Add("@setguid", msg.SetGuid);
                cmd.Parameters.Add("@itemnum", msg.ItemNum);
                cmd.Parameters.Add("@result", msg.Result);
                cmd.ExecuteNonQuery();
            }
        }

        // Get the dataset totals for Opened Backups
        public int GetFileTotalsForJob(Guid setguid, ref uint fileTotal, ref ulong byteTotal, ref uint folderTotal)
        {
            int result = 0;
            int rowid = 0;

            string connString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                LockDatabase();
                using (SQLiteConnection conn = Connect(connString, false))
                {
			        using (SQLiteCommand cmd = conn.CreateCommand())
			        {
				        // With no rows for the job, COUNT is 0 and the sums are read as 0.
				        cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(size), 0), COALESCE(SUM(dir), 0) FROM message_queue WHERE setguid = @setguid";
				        cmd.Parameters.Add("@setguid",setguid);

                        IDataReader dbrow = cmd.ExecuteReader();
                        // Example: three rows for the set with sizes 10, 20, 30 and dir 0, 1, 0
                        // give fileTotal 3, byteTotal 60 and folderTotal 1. The count includes
                        // rows with a nonzero dir, and folderTotal is the sum of dir, not a row
                        // count.
                        while (dbrow.Read())
                        {
                            fileTotal = (uint)dbrow.GetInt32(0);
                            byteTotal = (ulong)dbrow.GetInt64(1);
                            folderTotal = (uint)dbrow.GetInt32(2);
                        }

			        }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetFileTotalsForJob - Unable to transfer record id= " + rowid + " - Exception: " + e.Message);
                // Returns 0 on success, otherwise the HRESULT that Marshal.GetHRForException
                // derives from the exception. The ref totals then keep whatever they held before
                // the failure.
                result = Marshal.GetHRForException(e);
            }
            finally
            {
                UnlockDatabase();
            }

            return result;
        }

        // Get the filecount totals for a volume
        public int GetFileTotalsForJobVolume(string path, Guid setguid, ref uint fileTotal)
        {
            int result = 0;
            int rowid = 0;

            string connString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                LockDatabase();
                using (SQLiteConnection conn = Connect(connString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Counts rows of the set whose path shares its first character with path,
                        // which is the drive letter for paths like 'C:\...'. SQLite's = compares
                        // text exactly, so 'c:\x' and 'C:\x' fall into different counts.
                        cmd.CommandText = "SELECT COUNT(*) FROM message_queue WHERE setguid = @setguid AND substr(path,1,1) = substr(@path,1,1)";
                        cmd.Parameters.Add("@path", path);
                        cmd.Parameters.Add("@setguid", setguid);

                        IDataReader dbrow = cmd.ExecuteReader();
                        while (dbrow.Read())
                        {
                            fileTotal = (uint)dbrow.GetInt32(0);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetFileTotalsForJobVolume - Unable to transfer record id= " + rowid + " - Exception: " + e.Message);
                result = Marshal.GetHRForException(e);
            }
            finally
            {
                UnlockDatabase();
            }

            return result;
        }

        // Transfer the set's items into the error database
        public int TransferDatebaseItems(Guid setguid, SqlDatabaseType transferToDatabase)
        {
            int result = 0;
            int rowid = 0;
            SQLiteFileItem msg = null;
            int transferCount = 0;

            string srcConnString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            // The source is this class's database. The destination file always comes from
            // Logging.GetErrorDatabasePath, while transferToDatabase only chooses the second lock
            // that is taken and released.
            string dstConnString = string.Format("Data Source={0};Version=3;Synchronous=Off", Logging.GetErrorDatabasePath());
            try
            {
                LockDatabase();
                // This class's own mutex is taken first, then the lock for the destination type
                // through the base class's LockDatabase(SqlDatabaseType). The finally block
                // releases them in reverse order.
                LockDatabase(transferToDatabase);
                using (SQLiteConnection srcConn = Connect(srcConnString, false))
                {
                    using (SQLiteConnection dstConn = Connect(dstConnString, false))
                    {
                        using (SQLiteCommand cmd = srcConn.CreateCommand())
                        {
                            // Reads every row of the job, newest first, since the DELETE below
                            // removes every row of the job.
                            cmd.CommandText = "SELECT * FROM message_queue WHERE setguid = @setguid ORDER BY id desc";
                            cmd.Parameters.Add("@setguid", setguid);

                            IDataReader dbrow = cmd.ExecuteReader();
                            while (dbrow.Read())
                            {
                                msg = new SQLiteFileItem();
                                // Column indexes follow the table layout from CreateTables: id,
                                // path, backuppath, dir, backupdate, size, setguid, itemnum,
                                // result. setguid is stored as text and parsed back into a Guid.
                                rowid = dbrow.GetInt32(0);
                                msg.Path = dbrow.GetString(1);
                                msg.BackupPath = dbrow.GetString(2);
                                msg.Dir = dbrow.GetInt32(3);
                                msg.BackupDate = dbrow.GetString(4);
                                msg.Size = (ulong)dbrow.GetInt64(5);
                                msg.SetGuid = new Guid(dbrow.GetString(6));
                                msg.ItemNum = dbrow.GetInt32(7);
                                msg.Result = dbrow.GetInt32(8);

                                // Skips rows already in the destination with the same path, Guid
                                // and item number, so repeating a transfer does not duplicate
                                // entries. transferCount still counts the skipped rows.
                                if (DoFind(dstConn, msg.Path, msg.SetGuid, msg.ItemNum) == -1)
                                {
                                    DoEnqueue(dstConn, msg);
                                }
                                transferCount++;
                            }
                        }
                    }

                    // Runs only after every row was read and copied without an exception. If the
                    // copy throws, the catch is reached first, so the source rows stay in place
                    // for a later transfer, while rows already copied remain in the destination.
                    using (SQLiteCommand cmd = srcConn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM message_queue WHERE setguid = @setguid";
                        cmd.Parameters.Add("@setguid", setguid);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("TransferDatebaseItems - Unable to transfer record id= " + rowid + " - Exception: " + e.Message);
                result = Marshal.GetHRForException(e);
            }
            finally
            {
                base.UnlockDatabase(transferToDatabase);
                UnlockDatabase();
            }

            return result;
        }

        // Read methods
        public int GetSqlItem(Guid setguid, int itemnum, int itemstart, int itemcount,
            DatabaseAccessOptions opt, DatabaseQueryOrder orderBy, ref int fileCount)
        {
            // Callback is mandatory
            if (null == mCallback)
                return (0);

            SQLiteFileItem msg = null;
            int rowid = 0;
            int result = 0;

            // Reset only once a callback exists. With a null callback the method returns 0 and
            // fileCount keeps the caller's value.
            fileCount = 0;
            string connString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                // ReadOnly access neither takes nor releases the mutex. This check and the one in
                // finally must stay in step, or the mutex would be released without being held.
                if (opt != DatabaseAccessOptions.ReadOnly)
                    LockDatabase();
                using (SQLiteConnection conn = Connect(connString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        string ascDesc = (orderBy == DatabaseQueryOrder.Descending) ? "desc" : "asc";
                        // Three queries: an empty Guid pages over all rows, itemnum -1 over one
                        // set's rows, and anything else over one set and item. LIMIT
                        // itemstart,itemcount skips itemstart rows and returns up to itemcount, so
                        // 100,50 gives the 101st to 150th rows in id order, and a negative
                        // itemcount lets SQLite return all remaining rows. The limits are int
                        // values joined into the SQL text.
                        if (Guid.Empty == setguid)
                            cmd.CommandText = "SELECT * FROM message_queue ORDER BY id " + ascDesc + " LIMIT " + itemstart + "," + itemcount;
                        else if (-1 == itemnum)
                        {
                            cmd.CommandText = "SELECT * FROM message_queue WHERE setguid = @setguid ORDER BY id " + ascDesc + " LIMIT " + itemstart + "," + itemcount;
                            cmd.Parameters.Add("@setguid", setguid);
                        }
                        else
                        {
                            cmd.CommandText = "SELECT * FROM message_queue WHERE setguid = @setguid AND itemnum = @itemnum ORDER BY id " + ascDesc + " LIMIT " + itemstart + "," + itemcount;
                            cmd.Parameters.Add("@setguid", setguid);
                            cmd.Parameters.Add("@itemnum", itemnum);
                        }
                        IDataReader dbrow = cmd.ExecuteReader();
                        while (dbrow.Read())
                        {
                            msg = new SQLiteFileItem();
                            rowid = dbrow.GetInt32(0);
                            msg.Path = dbrow.GetString(1);
                            msg.BackupPath = dbrow.GetString(2);
                            msg.Dir = dbrow.GetInt32(3);
                            msg.BackupDate = dbrow.GetString(4);
                            msg.Size = (ulong)dbrow.GetInt64(5);
                            msg.SetGuid = new Guid(dbrow.GetString(6));
                            msg.ItemNum = dbrow.GetInt32(7);
                            msg.Result = dbrow.GetInt32(8);

                            // Execute entry callback
                            int cbResult = mCallback(ref msg, true);
                            // Only 1223 and 0x70 stop the scan. That value is returned, and the
                            // current row is neither updated, purged nor counted. Any other
                            // nonzero result is ignored and the row is processed as usual.
                            if (0 != cbResult)
                            {
                                if (1223 == cbResult)
                                {
                                    result = 1223;
                                    break;
                                }
                                else if (0x70 == cbResult)
                                {
                                    result = 0x70;
                                    break;
                                }
                            }

                            // Update the record in DB
                            if (opt == DatabaseAccessOptions.DatabaseUpdate)
                            {
                                // Writes back msg as the callback left it, to the row id read from
                                // the query.
                                DoUpdate(conn, msg, rowid);
                            }
                            // Delete the row from db
                            else if (opt == DatabaseAccessOptions.DatabasePurge)
                            {
                                // Purged rows drop out of the table, which shifts the positions
                                // that itemstart refers to in later calls.
                                using (SQLiteCommand del = conn.CreateCommand())
                                {
                                    del.CommandText = "DELETE FROM message_queue where id = @id";
                                    del.Parameters.Add("@id", rowid);
                                    del.ExecuteNonQuery();
                                }
                            }
                            fileCount++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged. result stays 0, or the stop code already set, and
                // fileCount holds the rows processed before the failure.
                mLog.LogError("GetSqlItem - Unable to retrieve record id= " + rowid + " - Exception: " + e.Message);
            }
            finally
            {
                if (opt != DatabaseAccessOptions.ReadOnly)
                    UnlockDatabase();
            }

            return result;
        }

        // Run command on database entry
        public bool AccessDatabase(SQLiteFileItem msg, DatabaseAccessType type, bool rename)
        {
            int rowid = 0;
            // Delegates with rowid 0. Through this overload a DatabaseUpdate targets id 0, and a
            // DatabaseFind result is discarded.
            return AccessDatabase(msg, type, ref rowid, rename);
        }

        // Run command on database entry
        public bool AccessDatabase(SQLiteFileItem msg, DatabaseAccessType type, ref int rowid, bool rename)
        {
            // Ends true only for Add, for Replace when an entry was inserted, and for Find. Remove
            // and Update return false even when they succeed, as does any call that throws.
            bool result = false;
            string connString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                LockDatabase();
                using (SQLiteConnection conn = Connect(connString, false))
                {
                    switch (type)
                    {
                        // Deletes the row matching Path, Guid and item number. A missing row is
                        // not treated as an error.
                        case DatabaseAccessType.DatabaseRemove:
                            // Remove existing entry - Path and GUID
                            DoRemove(conn, msg.Path, msg.SetGuid, msg.ItemNum);
                            break;

                        // Remove any existing entry and add new entry
                        case DatabaseAccessType.DatabaseAdd:

                            // Remove the existing entry for Path; on a rename, OldPath's too
                            if (DoFind(conn, msg.Path, msg.SetGuid, msg.ItemNum) != -1)
                            {
                                DoRemove(conn, msg.Path, msg.SetGuid, msg.ItemNum);
                                // Both removals run only when Path already exists, and OldPath is
                                // removed regardless of the rename flag. Either way, a new row is
                                // added after this.
                                DoRemove(conn, msg.OldPath, msg.SetGuid, msg.ItemNum);
                            }

                            DoEnqueue(conn, msg);
                            result = true;
                            break;

                        // Remove any existing entry and add new entry
                        case DatabaseAccessType.DatabaseReplace:

                            // Remove any pre-existing OldPath
                            if (rename)
                                DoRemove(conn, msg.OldPath, msg.SetGuid, msg.ItemNum);

                            // Add the entry, if it does not exist
                            if (DoFind(conn, msg.Path, msg.SetGuid, msg.ItemNum) == -1)
                            {
                                // Unlike Add, this keeps an existing Path entry unchanged, and the
                                // call then returns false.
                                DoEnqueue(conn, msg);
                                result = true;
                            }
                            break;

                        // Update the file entry in the database
                        case DatabaseAccessType.DatabaseUpdate:
                            // Needs the row id from the caller, for example from a prior
                            // DatabaseFind through the ref overload.
                            DoUpdate(conn, msg, rowid);
                            break;


                        case DatabaseAccessType.DatabaseFind:
                            int id = DoFind(conn, msg.Path, msg.SetGuid, msg.ItemNum);
                            // Maps not-found to 0 instead of -1. Autoincrement ids start at 1, so
                            // 0 never names a real row.
                            rowid = ((-1 != id) ? id : 0);
                            result = true;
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
            return result;
        }

        // Lock Methods
        protected override void LockDatabase()
        {
            // Blocks with no timeout until the mutex is free.
            mLockShadowErrors.WaitOne();
        }

        protected override void UnlockDatabase(SqlDatabaseType type)
        {
            // Ignores type and releases the shared mutex, so the calling thread must hold it. The
            // parameterless overload also routes through here, using mDatabaseType.
            mLockShadowErrors.ReleaseMutex();
        }

        protected override void UnlockDatabase()
        {
            UnlockDatabase(mDatabaseType);
        }

        // Create a database table, if not exists
        protected override void CreateTables(bool init)
        {
            // Connect to the database
            mConnectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                mLog.LogText("SQLiteShadowErrors::CreateTables() - " + mConnectionString);
                LockDatabase();
                using (SQLiteConnection conn = Connect(mConnectionString, init))
                {
                    if (true == init)
                    {
                        // Additional configuration items
                        using (SQLiteCommand config = conn.CreateCommand())
                        {
                            // Exclusive locking - single user database (EXCLUSIVE)
                            config.CommandText = "PRAGMA locking_mode = EXCLUSIVE";
                            config.ExecuteNonQuery();
                            // Enable auto vacuum - reclaim space as rows are removed
                            config.CommandText = "PRAGMA auto_vacuum = 1";
                            config.ExecuteNonQuery();

                            mCount = -1;
                        }
                    }

                    // Create message queue table in the database
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Check if exists
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='message_queue' LIMIT 1";
                        IDataReader dbrow = cmd.ExecuteReader();
                        // Each object is created only when sqlite_master has no entry of that
                        // name. Calling this on an existing database therefore leaves its table
                        // and indexes untouched.
                        if (false == dbrow.Read())
                        {
                            using (SQLiteCommand create = conn.CreateCommand())
                            {
                                // Create the table to manage errors
                                create.CommandText = "CREATE TABLE [message_queue] ( [id] integer primary key autoincrement not null unique, [path] text not null, [backuppath] text, [dir] integer, [backupdate] text, [size] integer, [setguid] text, [itemnum] integer, [result] integer)";
                                create.ExecuteNonQuery();
                                mLog.LogText("SQLiteShadowErrors::CreateTables() - Tables created for: " + Path.GetFileName(mDbPath));
                            }
                        }
                    }

                    // Create path index
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Check if exists
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='index' AND name='ix_path' LIMIT 1";
                        IDataReader dbrow = cmd.ExecuteReader();
                        if (false == dbrow.Read())
                        {
                            using (SQLiteCommand create = conn.CreateCommand())
                            {
                                // Create the path index
                                create.CommandText = "CREATE INDEX ix_path ON [message_queue] ([path])";
                                // path and setguid are the columns most WHERE clauses in this
                                // class filter on.
                                create.ExecuteNonQuery();
                                mLog.LogText("SQLiteShadowErrors::CreateTables() - [path] Index created for: " + Path.GetFileName(mDbPath));
                            }
                        }
                    }

                    // Create setguid index
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Check if exists
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='index' AND name='ix_setguid' LIMIT 1";
                        IDataReader dbrow = cmd.ExecuteReader();
                        if (false == dbrow.Read())
                        {
                            using (SQLiteCommand create = conn.CreateCommand())
                            {
                                // Create the setguid index
                                create.CommandText = "CREATE INDEX ix_setguid ON [message_queue] ([setguid])";
                                create.ExecuteNonQuery();
                                mLog.LogText("SQLiteShadowErrors::CreateTables() - [setguid] Index created for: " + Path.GetFileName(mDbPath));
                            }
                        }
                    }

                }
            }
            catch (SQLiteException e)
            {
                mLog.LogError("### SQLiteShadowErrors::CreateTables() - SQliteException - " + e.Message);
                // Exceptions are logged and rethrown, so a failure reaches the constructor's
                // caller. The finally block releases the mutex before the exception leaves.
                throw;
            }
            catch (Exception e)
            {
                mLog.LogError("### SQLiteShadowErrors::CreateTables() - Exception - " + e.Message);
                throw;
            }
            finally
            {
                UnlockDatabase();
            }
        }

    } // SQLiteShadowErrors
}
