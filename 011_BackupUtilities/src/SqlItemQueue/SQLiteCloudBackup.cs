/*
 * Keeps records of backup runs in a SQLite table named message_queue, one row per item, with name,
 * type, size, start and end times, file and folder counts and bytes. The constructor builds the
 * file and table only when the database file is missing. Inserts and updates go through
 * AccessDatabase, which holds a process-wide mutex for the whole write. The read methods open
 * their own connection without that mutex, map columns by position into SQLiteCloudBackupItem
 * objects, log any exception and return a default. Every connection string is rebuilt from mDbPath
 * on each call.
 */
#region Using Directives
using System;
using BackupUtilities;
using System.IO;
using System.Data;
using System.Text;
using System.Security;
using System.Threading;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Finisar.SQLite;

#endregion

namespace SqlItemQueue
{
    /// <summary>
    /// Subclass of SQLiteDatabase that supplies its own lock, its own table schema and its own
    /// queries; the logger, path, connection helper and connection-string fields are inherited.
    /// </summary>
    public class SQLiteCloudBackup : SQLiteDatabase
    {
        /// <summary>
        /// Static and unnamed, so one mutex is shared by every SQLiteCloudBackup instance in the
        /// process; it is separate from the mutex in SQLiteCloudDrive, so writes to the two kinds
        /// of database do not block each other.
        /// </summary>
        private static Mutex mLockStats = new Mutex();
        /// <summary>
        /// Handler signature that takes one backup item and returns an int; mCallback holds the
        /// handler that callers assign.
        /// </summary>
        public delegate int MessageCallback(SQLiteCloudBackupItem msg);
        public SQLiteCloudBackup.MessageCallback mCallback;

        /// <summary>
        /// The logger and path must be set before CreateTables runs, because table creation both
        /// logs and builds its connection string from mDbPath.
        /// </summary>
        public SQLiteCloudBackup(String databasePath, Logging log)
        {
            mLog = log;
            mDbPath = databasePath;
            // An existing file is opened as is, with no schema check, so a file missing the table
            // only gets it if CreateTables is called some other way.
            if (!Alphaleonis.Win32.Filesystem.File.Exists(mDbPath))
            {
                CreateTables(true);
            }
        }

        // update record in the database
        private void DoUpdate(SQLiteConnection conn, SQLiteCloudBackupItem msg)
        {
            // Update the record
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // Matches on the text id column rather than rowid, so every row sharing that id is
                // overwritten, and nothing changes when no row matches; AccessDatabase holds the
                // mutex around this call.
                cmd.CommandText = "UPDATE message_queue" +
                                " SET name=@name, type=@type, size=@size, starttime=@start, endtime=@end, files=@files, folders=@folders, bytes=@bytes" +
                                " where id = @id";
                // Each placeholder in the SQL must have a parameter of the same name; the order of
                // Add calls does not matter.
                cmd.Parameters.Add("@id", msg.Id);
                cmd.Parameters.Add("@name", msg.FileName);
                cmd.Parameters.Add("@type", msg.Type);
                cmd.Parameters.Add("@size", msg.FileSize);
                cmd.Parameters.Add("@start", msg.StartTime);
                cmd.Parameters.Add("@end", msg.EndTime);
                cmd.Parameters.Add("@files", msg.FileCount);
                cmd.Parameters.Add("@folders", msg.FolderCount);
                cmd.Parameters.Add("@bytes", msg.TotalBytes);
                cmd.ExecuteNonQuery();
            }
        }

        // add new record to the database
        private int DoEnqueue(SQLiteConnection conn, SQLiteCloudBackupItem msg)
        {
            // Add the record
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // The id is whatever the item carries; the table does not make it unique, so
                // inserting the same id twice gives two rows.
                cmd.CommandText = "INSERT INTO message_queue" +
                                " (id, name, type, size, starttime, endtime, files, folders, bytes)" +
                                " values" +
                                " (@id, @name, @type, @size, @start, @end, @files, @folders, @bytes)";
                cmd.Parameters.Add("@id", msg.Id);
                cmd.Parameters.Add("@name", msg.FileName);
                cmd.Parameters.Add("@type", msg.Type);
                cmd.Parameters.Add("@size", msg.FileSize);
                cmd.Parameters.Add("@start", msg.StartTime);
                cmd.Parameters.Add("@end", msg.EndTime);
                cmd.Parameters.Add("@files", msg.FileCount);
                cmd.Parameters.Add("@folders", msg.FolderCount);
                cmd.Parameters.Add("@bytes", msg.TotalBytes);
                cmd.ExecuteNonQuery();

                // Get the RowId of the inserted message
                cmd.CommandText = "SELECT LAST_INSERT_ROWID() FROM message_queue";
                // The same command is reused and its parameters are simply ignored by the new SQL.
                // LAST_INSERT_ROWID is per connection, so it must run on this connection right
                // after the insert. With FROM message_queue it returns one row per table row, all
                // holding the same value, so reading only the first row is enough.
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    return reader.GetInt32(0);
                }
            }
        }

        // retrieve record from database
        public int GetBackupItem(string name, ref SQLiteCloudBackupItem cdi)
        {
            // Zero is returned both when a row is found and when none matches; in the latter case
            // cdi keeps whatever it held on entry.
            int retCode = 0;

            // Connect to the database if we can
            String connectText = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                // Passing false as the second argument matches every other non-creating call; only
                // CreateTables passes its init flag through.
                using (SQLiteConnection conn = Connect(connectText, false))
                {
                    // Create a command and prepare it for execution
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Name is not unique in this table, so several rows can match; only the
                        // first one read is used.
                        cmd.CommandText = "SELECT * FROM message_queue WHERE name = @name";
                        cmd.Parameters.Add("@name", name);
                        // This using has no braces, so it covers the whole while loop and the
                        // reader is disposed after the loop ends.
                        using (IDataReader reader = cmd.ExecuteReader())

                        while (reader.Read())
                        {
                            // Positions follow the CREATE TABLE order: 0 id, 1 name, 2 type, 3
                            // size, 4 starttime, 5 endtime, 6 files, 7 folders, 8 bytes; adding or
                            // reordering columns shifts these indexes.
                            cdi.Id = reader.GetString(0);
                            cdi.FileName = reader.GetString(1);
                            // Values come back as signed integers and are cast to the unsigned
                            // types that the item properties use.
                            cdi.Type = (ushort)reader.GetInt16(2);
                            cdi.FileSize = (ulong)reader.GetInt64(3);
                            cdi.StartTime = (ulong)reader.GetInt64(4);
                            cdi.EndTime = (ulong)reader.GetInt64(5);
                            cdi.FileCount = (uint)reader.GetInt32(6);
                            cdi.FolderCount = (uint)reader.GetInt32(7);
                            cdi.TotalBytes = (ulong)reader.GetInt64(8);
                            // Stops after the first match, so with two rows named "a" only the one
                            // read first fills cdi.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Turns the exception into an HRESULT so callers can test for non-zero; the log
                // text still says GetSqlItem.
                retCode = Marshal.GetHRForException(e);
                mLog.LogError("GetSqlItem - Unable to retrieve record path= " + name + " - Exception: " + e.Message);
            }

            return retCode;
        }
        /// <summary>
        /// Returns every row with the given type as a new item each; the list is empty when nothing
        /// matches, and if an exception occurs partway it holds only the rows read before the
        /// failure.
        /// </summary>
        public List<SQLiteCloudBackupItem> GetSqlItem(int type)
        {
            SQLiteCloudBackupItem cdi = null;
            List<SQLiteCloudBackupItem> list = new List<SQLiteCloudBackupItem>();

            // Connect to the database if we can
            String connectText = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                using (SQLiteConnection conn = Connect(connectText, false))
                {
                    // Create a command and prepare it for execution
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM message_queue WHERE type = @type";
                        cmd.Parameters.Add("@type", type);
                        // This reader is not inside a using block, so it stays open until the
                        // command and connection are disposed.
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            // A fresh object per row keeps list entries independent; reusing cdi
                            // would make every entry point at the last row.
                            cdi = new SQLiteCloudBackupItem();
                            cdi.Id = reader.GetString(0);
                            cdi.FileName = reader.GetString(1);
                            cdi.Type = (ushort)reader.GetInt16(2);
                            cdi.FileSize = (ulong)reader.GetInt64(3);
                            cdi.StartTime = (ulong)reader.GetInt64(4);
                            cdi.EndTime = (ulong)reader.GetInt64(5);
                            cdi.FileCount = (uint)reader.GetInt32(6);
                            cdi.FolderCount = (uint)reader.GetInt32(7);
                            cdi.TotalBytes = (ulong)reader.GetInt64(8);
                            list.Add(cdi);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetSqlItem: Exception error=" + e.Message);
            }

            return list;
        }
        /// <summary>
        /// Looks up the size column for an id, limited to rows of type 1; the result is 0 when
        /// nothing matches or the query fails, so a zero size and a missing record look the same.
        /// </summary>
        public ulong GetSqlCloudFileSize(String id)
        {
            ulong size = 0;
            // Type is fixed at 1 here rather than taken from the caller.
            ushort type = 1;

            // Connect to the database if we can
            String connectText = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                using (SQLiteConnection conn = Connect(connectText, false))
                {
                    // Create a command and prepare it for execution
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM message_queue" +
                                            " WHERE id = @id AND type = @type";
                        cmd.Parameters.Add("@id", id);
                        cmd.Parameters.Add("@type", type);
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            // Column 3 is size; if several rows match, the last one read wins.
                            size = (ulong)reader.GetInt64(3);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetSqlCloudFileSize : Unable to retrieve record id= " + id + " - Exception: " + e.Message);
            }

            return size;
        }

        // update the database
        public int AccessDatabase(SQLiteCloudBackupItem msg, DatabaseAccessType type)
        {
            // Stays -1 for updates and on failure; only the insert branch replaces it with the new
            // rowid.
            int msgId = -1;

            // Connect to the database if we can
            String connectText = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            // The mutex is taken inside the try, and the finally releases it on every path,
            // including the return from inside the using block and the path through the catch.
            try
            {
                // Wait for the database to be available
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectText, false))
                {
                    // Any access type other than DatabaseUpdate is treated as an insert.
                    if (type == DatabaseAccessType.DatabaseUpdate)
                    {
                        DoUpdate(conn, msg);
                    }
                    else
                    {
                        msgId = DoEnqueue(conn, msg);
                    }
                    // Returning here disposes the connection first, then runs the finally that
                    // releases the mutex.
                    return msgId;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the caller sees only -1.
                mLog.LogError("AccessDatabase - Add Error Queue Exception: " + e.Message);
            }
            finally
            {
                UnlockDatabase();
            }

            return msgId;
        }

        // database lock before access
        protected override void LockDatabase()
        {
            // Blocks with no timeout until the mutex is free; a Mutex belongs to the thread that
            // acquired it, so the matching release has to happen on the same thread.
            mLockStats.WaitOne();
        }

        // database unlock after access
        protected override void UnlockDatabase()
        {
            // Must be called exactly once for each WaitOne, on the same thread, otherwise
            // ReleaseMutex throws.
            mLockStats.ReleaseMutex();
        }

        // create database tables
        protected override void CreateTables(Boolean init)
        {
            // Stored in the inherited field, unlike the other methods, which build a local string
            // from the same pattern.
            mConnectionString = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                mLog.LogText("SQLiteCloudBackup::CreateTables() - " + mConnectionString);

                // Wait for the database to be available
                LockDatabase();

                // Connect to the database
                using (SQLiteConnection conn = Connect(mConnectionString, init))
                {
                    // Init is true on the constructor path, that is, only when the database file
                    // did not exist yet.
                    if (init == true)
                    {
                        // Set exclusive locking mode and auto vacuum pragmas
                        using (SQLiteCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "PRAGMA locking_mode = EXCLUSIVE";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "PRAGMA auto_vacuum = 1";
                            cmd.ExecuteNonQuery();
                            // force database access as exclusive
                            mCount = -1;
                        }
                    }

                    // Create the messages table if it doesn't already exist
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Queries sqlite_master so the CREATE runs only when message_queue is
                        // absent, which makes repeated calls harmless.
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='message_queue' LIMIT 1";
                        IDataReader reader = cmd.ExecuteReader();

                        if (reader.Read() == false)
                        {
                            using (SQLiteCommand createstats = conn.CreateCommand())
                            {
                                // The column order here defines the indexes used by every
                                // positional read in this class.
                                createstats.CommandText = "CREATE TABLE [message_queue] (" +
                                    " [id] text, " +
                                    "[name] text, " +
                                    "[type] integer, " +
                                    "[size] integer, " +
                                    "[starttime] integer, " +
                                    "[endtime] integer, " +
                                    "[files] integer, " +
                                    "[folders] integer, " +
                                    "[bytes] integer)";
                                createstats.ExecuteNonQuery();
                                mLog.LogText("SQLiteCloudBackup::CreateTables() - Tables created for: " + Alphaleonis.Win32.Filesystem.Path.GetFileName(mDbPath));
                            }
                        }
                    }
                }
            }
            catch (SQLiteException sqle)
            {
                mLog.LogError("### SQLiteCloudBackup::CreateTables() - SQliteException - " + sqle.Message);
                // Unlike the query methods, failures here are rethrown after logging, so a failed
                // table build makes the constructor throw.
                throw;
            }
            catch (Exception ex)
            {
                mLog.LogError("### SQLiteCloudBackup::CreateTables() - Exception - " + ex.Message);
                throw;
            }
            finally
            {
                // Runs after the rethrow as well, so the mutex is released even when creation
                // fails.
                UnlockDatabase();
            }
        }
    }

}
