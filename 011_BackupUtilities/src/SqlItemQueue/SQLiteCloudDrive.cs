/*
 * Keeps a tree of cloud drive entries in a SQLite table named message_queue, one row per file or
 * folder, each row pointing to its parent's id, with the top entry using parent "0".
 * AccessDatabase inserts, updates or removes rows while holding a process-wide mutex. The query
 * methods read children, sizes, attributes and folder totals. Two recursive methods walk the
 * parent links: GetSqlParentPath builds a full path upward from an id, and GetSqlParentId follows
 * a path downward from the root to find an id. Child rows are passed one by one to the mCallback
 * delegate, which must be set before GetFolderChildItems returns anything. Reads map columns by
 * position, log exceptions and mostly report them as HRESULT codes.
 */
#region Using Directives
using System;
using BackupUtilities;
using System.IO;
using System.Data;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

using Finisar.SQLite;


#endregion

namespace SqlItemQueue
{
    /// <summary>
    /// Subclass of SQLiteDatabase that supplies its own lock, its own table schema and its own
    /// queries over a parent-linked table; the logger, path, connection helper and
    /// connection-string fields are inherited.
    /// </summary>
    public class SQLiteCloudDrive : SQLiteDatabase
    {
        /// <summary>
        /// Static, so it is shared by every SQLiteCloudDrive instance in the process, yet separate
        /// from SQLiteCloudBackup's mutex of the same name.
        /// </summary>
        private static Mutex mLockStats = new Mutex();
        /// <summary>
        /// Receives each child row read by GetFolderChildItems, together with this database's path;
        /// its int return value is not checked.
        /// </summary>
        public delegate int MessageCallback(SQLiteCloudDriveItem msg, string database);
        public SQLiteCloudDrive.MessageCallback mCallback;

        /// <summary>
        /// Creates the file and table only when the path does not exist yet; an existing file is
        /// used as is.
        /// </summary>
        public SQLiteCloudDrive(String databasePath, Logging log)
        {
            mLog = log;
            mDbPath = databasePath;
            if (!Alphaleonis.Win32.Filesystem.File.Exists(mDbPath))
            {
                CreateTables(true);
            }
        }

        // For a given parent path, returns the total folder file sizes
        public int GetFileSizeTotalForFolder(String parent, ushort type, ref ulong fileCount, ref ulong fileSizeTotal)
        {
            // The result code stays 0 for success and for an empty folder alike; only an exception
            // makes it non-zero.
            int retCode = 0;
            fileCount = 0;
            // Connect to the database if we can
            String connectText = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            // This is the only read method that holds the write mutex, so it waits for any
            // AccessDatabase call in progress to finish.
            try
            {
                // Wait for the database to be available
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectText, false))
                {
                    // Create a command and prepare it for execution
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // An aggregate query with no GROUP BY always returns exactly one row. For
                        // example, three children of the given type with sizes 10, 20 and 30 give
                        // a fileCount of 3 and a total of 60.
                        cmd.CommandText = "SELECT COUNT(*), SUM(size) FROM message_queue" +
                                            " WHERE parent = @parent AND type = @type";
                        cmd.Parameters.Add("@parent", parent);
                        cmd.Parameters.Add("@type", type);
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            fileCount = (ulong)reader.GetInt64(0);
                            // SUM over no rows returns NULL, which is read as a total of 0.
                            fileSizeTotal = reader.IsDBNull(1) ? 0 : (ulong)reader.GetInt64(1);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetFileSizeTotalForFolder: Exception error=" + e.Message);
                // The error is logged first and the HRESULT recorded second; the finally still
                // releases the mutex.
                retCode = Marshal.GetHRForException(e);
            }
            finally
            {
                UnlockDatabase();
            }
            return retCode;
        }

        /// <summary>
        /// Reads the attrib column of an entry; attrib keeps its incoming value when no row
        /// matches, and the method returns 0 in every case, so failures appear only in the log.
        /// </summary>
        public int GetFolderAttributes(String id, ushort type, ref uint attrib)
        {
            int retCode = 0;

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
                            // Column 5 is attrib; with several matching rows the last one read
                            // wins.
                            attrib = (uint)reader.GetInt32(5);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetFolderAttributes : Unable to retrieve record id= " + id + " - Exception: " + e.Message);
            }
            return retCode;
        }

        // update record in the database
        private void DoUpdate(SQLiteConnection conn, SQLiteCloudDriveItem msg)
        {
            // Update the record
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // Rewrites every column except id for all rows whose id matches; AccessDatabase
                // holds the mutex while this runs.
                cmd.CommandText = "UPDATE message_queue" +
                                " SET parent=@parent, name=@name, permission=@permission, type=@type, attrib=@attrib, size=@size, createdate=@createdate, modifydate=@modifydate, accessdate=@accessdate" +
                                " where id = @id";
                cmd.Parameters.Add("@id", msg.Id);
                cmd.Parameters.Add("@parent", msg.ParentId);
                cmd.Parameters.Add("@name", msg.FileName);
                cmd.Parameters.Add("@permission", msg.Permissions);
                cmd.Parameters.Add("@type", msg.Type);
                cmd.Parameters.Add("@attrib", msg.Attributes);
                cmd.Parameters.Add("@size", msg.FileSize);
                cmd.Parameters.Add("@createdate", msg.FileCreateDate);
                cmd.Parameters.Add("@modifydate", msg.FileModifyDate);
                cmd.Parameters.Add("@accessdate", msg.FileAccessDate);
                cmd.ExecuteNonQuery();
            }
        }

        // remove record from the database
        public void DoRemove(SQLiteConnection conn, string id)
        {
            // remove the record
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // Deletes only the rows whose own id matches; rows naming this id as their parent
                // stay in the table.
                cmd.CommandText = "DELETE FROM message_queue" +
                                " where id = @id";
                cmd.Parameters.Add("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        // add new record to the database
        private int DoEnqueue(SQLiteConnection conn, SQLiteCloudDriveItem msg)
        {
            // Add the record
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // Column list and parameter names line up with the CREATE TABLE order that the
                // positional reads depend on.
                cmd.CommandText = "INSERT INTO message_queue" +
                                " (id, parent, name, permission, type, attrib, size, createdate, modifydate, accessdate)" +
                                " values" +
                                " (@id, @parent, @name, @permission, @type, @attrib, @size, @createdate, @modifydate, @accessdate)";
                cmd.Parameters.Add("@id", msg.Id);
                cmd.Parameters.Add("@parent", msg.ParentId);
                cmd.Parameters.Add("@name", msg.FileName);
                cmd.Parameters.Add("@permission", msg.Permissions);
                cmd.Parameters.Add("@type", msg.Type);
                cmd.Parameters.Add("@attrib", msg.Attributes);
                cmd.Parameters.Add("@size", msg.FileSize);
                cmd.Parameters.Add("@createdate", msg.FileCreateDate);
                cmd.Parameters.Add("@modifydate", msg.FileModifyDate);
                cmd.Parameters.Add("@accessdate", msg.FileAccessDate);
                cmd.ExecuteNonQuery();

                // Get the RowId of the inserted message
                cmd.CommandText = "SELECT LAST_INSERT_ROWID() FROM message_queue";
                // Runs on the same connection right after the insert, which LAST_INSERT_ROWID
                // needs; it yields one identical row per table row, so the first read gives the
                // rowid.
                IDataReader reader = cmd.ExecuteReader();
                reader.Read();
                return reader.GetInt32(0);
            }
        }

        // get child records of a folder from database
        public int GetFolderChildItems(String parent, ushort type, DatabaseQueryOrder orderBy, ref int fileCount)
        {
            // With no handler set, the method returns 0 at once and leaves fileCount as the caller
            // passed it; it is reset to 0 only past this check.
            if (mCallback == null)
                return 0;

            SQLiteCloudDriveItem cdi = null;
            int retCode = 0;
            fileCount = 0;
            // Connect to the database if we can
            String connectText = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                using (SQLiteConnection conn = Connect(connectText, false))
                {
                    // Create a command and prepare it for execution
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Only the sort direction is pasted into the SQL; parent and type stay
                        // bound parameters. Ordering by rowid lists children in insert order for
                        // ascending and the reverse for descending.
                        cmd.CommandText = "SELECT * FROM message_queue" +
                                            " WHERE parent = @parent AND type = @type ORDER BY rowid " + ((orderBy == DatabaseQueryOrder.Descending) ? "desc" : "asc");
                        cmd.Parameters.Add("@parent", parent);
                        cmd.Parameters.Add("@type", type);
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            cdi = new SQLiteCloudDriveItem();
                            // Positions follow the CREATE TABLE order: 0 id, 1 parent, 2 name, 3
                            // permission, 4 type, 5 attrib, 6 size, 7 createdate, 8 modifydate, 9
                            // accessdate.
                            cdi.Id = reader.GetString(0);
                            cdi.ParentId = reader.GetString(1);
                            cdi.FileName = reader.GetString(2);
                            cdi.Permissions = reader.GetString(3);
                            cdi.Type = (ushort)reader.GetInt16(4);
                            cdi.Attributes = (uint)reader.GetInt32(5);
                            cdi.FileSize = (ulong)reader.GetInt64(6);
                            cdi.FileCreateDate = (ulong)reader.GetInt64(7);
                            cdi.FileModifyDate = (ulong)reader.GetInt64(8);
                            cdi.FileAccessDate = (ulong)reader.GetInt64(9);
                            // return the data to caller
                            mCallback(cdi, mDbPath);
                            // Counts only the rows already handed to the callback, so after a
                            // failure it tells how many were delivered.
                            fileCount++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                retCode = Marshal.GetHRForException(e);
                // Names the last item read if there was one, otherwise the parent being listed.
                mLog.LogError("GetFolderChildItems - Unable to retrieve record id= " + (cdi != null ? cdi.Id : parent) + " - Exception: " + e.Message);
            }

            return retCode;
        }

        // retrieve cloud file size from cloud folder path
        public ulong GetSqlCloudFileSize(String id)
        {
            // Same lookup as in SQLiteCloudBackup, but the size column sits at position 6 in this
            // schema; the result is 0 when nothing matches or the query fails.
            ulong size = 0;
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
                            size = (ulong)reader.GetInt64(6);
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

        /// <summary>
        /// Walks from a known name and parent down to fullName one component per call and sets
        /// retId to the id of the last component. Example: with fullName "C:\A\B", name "C:\" and
        /// parent "0", the first call finds id X; "A" under X gives Y; "B" under Y gives Z; retId
        /// becomes Z.
        /// </summary>
        public int GetSqlParentId(String fullName, String name, String parent, ref String retId)
        {
            int retCode = 0;
            String parentId = String.Empty;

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
                                            " WHERE name = @name AND parent = @parent";
                        // For names longer than three characters only the last path component is
                        // matched, so "C:\A" is looked up as "A"; a short drive name such as "C:\"
                        // is used whole.
                        cmd.Parameters.Add("@name", name.Length > 3 ? Alphaleonis.Win32.Filesystem.Path.GetFileName(name) : name);
                        cmd.Parameters.Add("@parent", parent);
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            // Only the first matching row is used; if none matches, parentId stays
                            // empty and that empty string becomes the parent for the next level.
                            parentId = reader.GetString(0);
                            parent = reader.GetString(1);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                retCode = Marshal.GetHRForException(e);
                mLog.LogError("GetSqlParentPath - Unable to retrieve record id= " + name + " - Exception: " + e.Message);
            }

            // if no error then return the id
            if (retCode == 0)
            {
                if (name != fullName)
                {
                    // A drive name like "C:\" already ends in a separator, so no extra character
                    // is skipped. For "C:\A" inside "C:\A\B", sep is 1 and Substring(5) gives "B".
                    int sep = name.Length <= 3 ? 0 : 1; // special case for drive path name
                    String rest = fullName.Substring(name.Length + sep);
                    rest = rest.IndexOf('\\') != -1 ? rest.Substring(0, rest.IndexOf('\\')) : rest;
                    // Appends the next component: "C:\" + "A" gives "C:\A", while "C:\A" + "\B"
                    // gives "C:\A\B"; the loop stops once name equals fullName.
                    name = name + (name.Length > 3 ? "\\" + rest : rest);
                    // Each level returns its own query's code; retId is written only by the
                    // deepest call, where name matches fullName.
                    GetSqlParentId(fullName, name, parentId, ref retId);
                }
                else
                {
                    retId = parentId;
                }
            }

            return retCode;
        }

        // query database for parent folder path
        public int GetSqlParentPath(String id, ushort type, ref String folderName)
        {
            // The flag is set only after the three columns have been read, so the path is built
            // only from a fully loaded row.
            SQLiteCloudDriveItem cdi = null;
            int retCode = 0;
            bool flag = false;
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

                        // The result of Read is not tested; when no row matches, the GetString
                        // calls throw, the catch records an HRESULT, and flag stays false.
                        reader.Read();
                        cdi = new SQLiteCloudDriveItem();
                        cdi.Id = reader.GetString(0);
                        cdi.ParentId = reader.GetString(1);
                        cdi.FileName = reader.GetString(2);
                        flag = true;
                    }
                }
            }
            catch (Exception e)
            {
                retCode = Marshal.GetHRForException(e);
                mLog.LogError("GetSqlParentPath - Unable to retrieve record id= " + id + " - Exception: " + e.Message);
            }

            // if no error then return the path
            if (flag) // flag = found the record and structure is initialized correctly
            {
                // Callers start with an empty folderName; the first record found supplies the leaf
                // name.
                if (folderName == String.Empty)
                {
                    folderName = cdi.FileName;
                }
                else
                {
                    // Prepends each ancestor name, adding a backslash unless the name already ends
                    // with one. For a chain B under A under "C:\", "B" becomes "A\B" and then
                    // "C:\A\B".
                    folderName = cdi.FileName.EndsWith("\\") ? cdi.FileName + folderName : cdi.FileName + "\\" + folderName;
                }

                // Recursion stops at the entry whose parent is "0"; every level uses the same type
                // filter, and the return codes of the inner calls are not passed back up.
                if (cdi.ParentId != "0")
                {
                    GetSqlParentPath(cdi.ParentId, type, ref folderName);
                }
            }

            return retCode;
        }
        // query database for root folder path and id
        public int GetSqlRootPathAndId(ref String folderName, ref String rootId)
        {
            // The root is taken to be the first row whose parent is "0"; folderName and rootId are
            // left as passed when no such row exists.
            int retCode = 0;
            string parentToFind = "0";

            // Connect to the database if we can
            String connectText = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                using (SQLiteConnection conn = Connect(connectText, false))
                {
                    // Create a command and prepare it for execution
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // No type filter and no ORDER BY are applied, so if several rows have
                        // parent "0", which one comes first depends on SQLite.
                        cmd.CommandText = "SELECT * FROM message_queue" +
                                            " WHERE parent = @parent";
                        cmd.Parameters.Add("@parent", parentToFind);
                        IDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            rootId = reader.GetString(0);
                            folderName = reader.GetString(2);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                retCode = Marshal.GetHRForException(e);
                mLog.LogError("GetSqlParentPath - Unable to retrieve record id= " + parentToFind + " - Exception: " + e.Message);
            }

            return retCode;
        }

        // update the database
        public int AccessDatabase(SQLiteCloudDriveItem msg, DatabaseAccessType type)
        {
            // Stays -1 for updates, for removals and on failure; only an insert returns a rowid.
            int msgId = -1;

            // Connect to the database if we can
            String connectText = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            // The finally releases the mutex on every path, including the return from inside the
            // using block.
            try
            {
                // Wait for the database to be available
                LockDatabase();

                using (SQLiteConnection conn = Connect(connectText, false))
                {
                    // DatabaseUpdate and DatabaseRemove are handled explicitly; any other access
                    // type inserts.
                    if (type == DatabaseAccessType.DatabaseUpdate)
                    {
                        DoUpdate(conn, msg);
                    }
                    else if (type == DatabaseAccessType.DatabaseRemove)
                    {
                        DoRemove(conn, msg.Id);
                    }
                    else
                    {
                        msgId = DoEnqueue(conn, msg);
                    }
                    return msgId;
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the caller sees -1.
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
            // Blocks with no timeout; the mutex is owned by the acquiring thread, so the release
            // must happen on that same thread.
            mLockStats.WaitOne();
        }

        // database unlock after access
        protected override void UnlockDatabase()
        {
            // Called once for each LockDatabase, from the finally blocks, on the same thread that
            // waited.
            mLockStats.ReleaseMutex();
        }

        // create database tables
        protected override void CreateTables(Boolean init)
        {
            // Saved in the inherited field, unlike the query methods, which keep the same string
            // in a local.
            mConnectionString = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                mLog.LogText("SQLiteCloudDrive::CreateTables() - " + mConnectionString);

                // Wait for the database to be available
                LockDatabase();

                // Connect to the database
                using (SQLiteConnection conn = Connect(mConnectionString, init))
                {
                    // Init is true only on the constructor path for a new file.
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
                        // The table is created only if sqlite_master does not list it already, so
                        // running this again leaves existing data alone.
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='message_queue' LIMIT 1";
                        IDataReader reader = cmd.ExecuteReader();

                        if (reader.Read() == false)
                        {
                            using (SQLiteCommand createstats = conn.CreateCommand())
                            {
                                // This column order defines every positional read in this class;
                                // parent links rows into the folder tree.
                                createstats.CommandText = "CREATE TABLE [message_queue] (" +
                                    " [id] text, " +
                                    "[parent] text, " +
                                    "[name] text, " +
                                    "[permission] text, " +
                                    "[type] integer, " +
                                    "[attrib] integer, " +
                                    "[size] integer, " +
                                    "[createdate] integer, " +
                                    "[modifydate] integer, " +
                                    "[accessdate] integer)";
                                createstats.ExecuteNonQuery();
                                mLog.LogText("SQLiteCloudDrive::CreateTables() - Tables created for: " + Alphaleonis.Win32.Filesystem.Path.GetFileName(mDbPath));
                            }
                        }
                    }
                }
            }
            catch (SQLiteException sqle)
            {
                mLog.LogError("### SQLiteCloudDrive::CreateTables() - SQliteException - " + sqle.Message);
                // Rethrown after logging, so the constructor fails when the table cannot be
                // created.
                throw;
            }
            catch (Exception ex)
            {
                mLog.LogError("### SQLiteCloudDrive::CreateTables() - Exception - " + ex.Message);
                throw;
            }
            finally
            {
                // Releases the mutex after the rethrow as well.
                UnlockDatabase();
            }
        }
    }

}
