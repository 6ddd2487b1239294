/*
 * Keeps a catalogue of files, folders and links in a single SQLite table, message_queue, with one
 * row per SQLiteCloudItem holding id, parent id, name, permissions, type, attributes, size and
 * three dates. SQLiteCloudDir opens the database file under the common application path and
 * creates the table when that file is absent. Inserts, removals, table creation and the folder
 * count/sum query run between LockDatabase and UnlockDatabase, which share one static mutex; the
 * other reads open their own connection without it. GetSqlItem hands each matching row to
 * mCallback, and GetSqlParent follows parent ids upward to join names into a backslash path. Most
 * methods log failures and return an HRESULT, -1 or a default value, while CreateTables rethrows.
 */
using System;
using BackupUtilities;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Permissions;
using Alphaleonis.Win32.Filesystem;
using Finisar.SQLite;

namespace SqlItemQueue
{
    /// <summary>
    /// Each member is a distinct bit, so values can be OR-ed together. The queries below match the
    /// type column by equality, so a combined value only finds rows stored with that exact
    /// combination.
    /// </summary>
    [Flags]
    public enum CloudDataTypes : ushort
    {
        File = 0x0001,
        Folder = 0x0002,
        SymLink = 0x0004,
        HardLink = 0x0008,
        ReparsePt = 0x0010
    }

    /// <summary>
    /// Requires full trust from any subclass and from any code that links against this class.
    /// </summary>
    [PermissionSet (SecurityAction.InheritanceDemand, Name="FullTrust")]
    [PermissionSet (SecurityAction.LinkDemand, Name="FullTrust")]
    public class SQLiteCloudItem : ICloneable
    {
        /// <summary>
        /// The string fields start empty rather than null, so an item that is only partly filled
        /// can still be inserted with text in every text column.
        /// </summary>
        string mId = string.Empty;
        string mParentId = string.Empty;
        string mFileName = string.Empty;
        string mPermission = string.Empty;
        
        ushort mType;
        uint mAttrib;
        ulong mSize;
        ulong mCreateDate;
        ulong mModifyDate;
        ulong mAccessDate;

        public SQLiteCloudItem ()
        {
        }

        /// <summary>
        /// Permissions is not a parameter here and stays empty unless it is set afterwards.
        /// </summary>
        public SQLiteCloudItem (string id, string parentId, string filename, ushort type, uint attrib,ulong size, ulong createDate, ulong modifyDate, ulong AccessDate)
        {
            mId = id;
            mParentId = parentId;
            mFileName = filename;
            mType = type;
            mAttrib = attrib;
            mSize = size;
            mCreateDate = createDate;
            mModifyDate = modifyDate;
            mAccessDate = AccessDate;
        }

        public string Id
        {
            get {return mId;}
            set {mId = value;}
        }

        public string ParentId
        {
            get {return mParentId;}
            set {mParentId = value;}
        }

        public string FileName
        {
            get {return mFileName;}
            set {mFileName = value;}
        }

        public string Permissions
        {
            get {return mPermission;}
            set {mPermission = value;}
        }

        public ushort Type
        {
        	get {return mType;}
        	set {mType = value;}
        }

        public uint Attributes
        {
        	get {return mAttrib;}
        	set {mAttrib = value;}
        }

        public ulong FileSize
        {
        	get {return mSize;}
        	set {mSize = value;}
        }

        public ulong FileCreateDate
        {
        	get {return mCreateDate;}
        	set {mCreateDate = value;}
        }

        public ulong FileModifyDate
        {
        	get {return mModifyDate;}
        	set {mModifyDate = value;}
        }

        public ulong FileAccessDate
        {
            get { return mAccessDate; }
            set { mAccessDate = value; }
        }

            /// <summary>
            /// MemberwiseClone makes a shallow copy. Every field is either an immutable string or a
            /// value type, so changing the copy never affects the original.
            /// </summary>
            public object Clone ()
            {
                return MemberwiseClone ();
            }

    }

    public class SQLiteCloudDir : SQLiteDatabase
    {

        /// <summary>
        /// Being static and unnamed, the mutex is shared by all instances in this process but not
        /// across processes. A Mutex belongs to the thread that acquired it, so each WaitOne must
        /// be released on that same thread.
        /// </summary>
        private static Mutex mLockStats = new Mutex (); 
        /// <summary>
        /// Called once for each row that GetSqlItem reads. Its return value is ignored.
        /// </summary>
        public delegate int MessageCallback (SQLiteCloudItem msg);
        public MessageCallback mCallback;

        /// <summary>
        /// CreateTables runs only when the database file is missing. If a file exists without the
        /// table, it is not created here.
        /// </summary>
        public SQLiteCloudDir (Logging log)
        {
            mLog = log;
            mDbPath = Logging.GetCommonAppPath + "\\~sr.db3";

        	if (!File.Exists (mDbPath))
        	{
              	CreateTables (true);
            }
        }

        /// <summary>
        /// Returns 0 on success or the exception's HRESULT. An aggregate query without GROUP BY
        /// yields exactly one row, so both outputs are set on success. After a failure, fileCount
        /// is 0 while fileSizeTotal keeps whatever the caller passed in.
        /// </summary>
        public int GetFileSizeTotalForFolder (string parent, UInt16 type, ref ulong fileCount, ref ulong fileSizeTotal)
        {
            int result = 0;

            fileCount = 0;

            string ConnString = string.Format ("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                LockDatabase ();

                using (SQLiteConnection conn = Connect (ConnString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand ())
                    {
                        cmd.CommandText = "SELECT COUNT(*), SUM(size) FROM message_queue WHERE parent = @parent AND type = @type";
                        cmd.Parameters.Add ("@parent", parent);
                        cmd.Parameters.Add ("@type", type);

                        System.Data.IDataReader reader = cmd.ExecuteReader ();
                        while (reader.Read ())
                        {
                        	fileCount = (UInt64)reader.GetInt64 (0);
                        	// SUM over zero rows is NULL rather than 0. For example, an empty
                        	// folder gives COUNT 0 and SUM NULL, which becomes a total of 0.
                        	fileSizeTotal = reader.IsDBNull (1) ? 0 : (UInt64)reader.GetInt64 (1);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                mLog.LogError ("GetFileSizeTotalForFolder: Exception error=" + ex.Message);
                result = Marshal.GetHRForException(ex);
            }
            finally {UnlockDatabase ();}
						
						
            return result;
        }

        /// <summary>
        /// Returns 0 even when no row matched or an error was logged. A caller can only tell that a
        /// row was missing because attrib keeps its prior value.
        /// </summary>
        public int GetFolderAttributes (string id, ushort type, ref uint attrib)
        {
            int result = 0;

            string ConnString = string.Format ("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                using (SQLiteConnection conn = Connect (ConnString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand ())
                    {
                        cmd.CommandText = "SELECT * FROM message_queue WHERE id = @id AND type = @type";
                        cmd.Parameters.Add ("@id", id);
                        cmd.Parameters.Add ("@type", type);

                        System.Data.IDataReader reader = cmd.ExecuteReader ();
                        // SELECT * puts attrib at index 5 because of the column order in
                        // CreateTables. When several rows share the id, the last row read wins.
                        while (reader.Read ())
                            attrib = (uint)reader.GetInt32 (5);
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError ("GetFolderAttributes : Unable to retrieve record id= " + id + " - Exception: " + ex.Message);
            }
            
            return result;
        }


        /// <summary>
        /// A null msg drops the WHERE clause and empties the table. Otherwise every row with that
        /// id is deleted, since ids are not unique.
        /// </summary>
        void DoRemove (SQLiteConnection conn, SQLiteCloudItem msg)
        {
            using (SQLiteCommand cmd = conn.CreateCommand ())
            {
                cmd.CommandText = "DELETE FROM message_queue" + (msg == null ? string.Empty : " WHERE id = @id");
                if (msg != null)
                    cmd.Parameters.Add ("@id", msg.Id);
                cmd.ExecuteNonQuery ();
            }
        }

        /// <summary>
        /// Returns SQLite's implicit rowid for the new row, not msg.Id. The same command is reused
        /// for the SELECT, and the bound parameters are ignored because that query does not
        /// reference them.
        /// </summary>
        int DoEnqueue (SQLiteConnection conn, SQLiteCloudItem msg)
        {
        	using (SQLiteCommand cmd = conn.CreateCommand ())
                {
                	cmd.CommandText = "INSERT INTO message_queue (id, parent, name, permission, type, attrib, size, createdate, modifydate, accessdate) values (@id, @parent, @name, @permission, @type, @attrib, @size, @createdate, @modifydate, @accessdate)";

                    cmd.Parameters.Add ("@id", msg.Id);
                    cmd.Parameters.Add ("@parent", msg.ParentId);
                    cmd.Parameters.Add ("@name", msg.FileName);
                    cmd.Parameters.Add ("@permission", msg.Permissions);
                    cmd.Parameters.Add ("@type", msg.Type);
                    cmd.Parameters.Add ("@attrib", msg.Attributes);
                    cmd.Parameters.Add ("@size", msg.FileSize);
                    cmd.Parameters.Add ("@createdate", msg.FileCreateDate);
                    cmd.Parameters.Add ("@modifydate", msg.FileModifyDate);
                    cmd.Parameters.Add ("@accessdate", msg.FileAccessDate);
                    cmd.ExecuteNonQuery ();

                    // The query returns one row per table row, each holding the same last-insert
                    // value. For example, after inserting into a table that now has four rows, it
                    // yields four identical values, and only the first is read.
                    cmd.CommandText = "SELECT LAST_INSERT_ROWID() FROM message_queue";
                    SQLiteDataReader reader = cmd.ExecuteReader ();
                    reader.Read();

                    int locID = reader.GetInt32(0);

                    return locID;
                }
        }

        /// <summary>
        /// Without a callback, this returns 0 at once and leaves fileCount as the caller set it.
        /// Otherwise it returns 0 or the HRESULT of the first exception, including one thrown by
        /// the callback.
        /// </summary>
        public int GetSqlItem (string parent, ushort type, DatabaseQueryOrder orderBy, ref int fileCount)
        {
            if (mCallback == null) 
                return 0;

            SQLiteCloudItem msg = null;
            int result = 0;
            fileCount = 0;

            string ConnString = string.Format ("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                using (SQLiteConnection conn = Connect (ConnString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand ())
                    {
                       	// Ordering by rowid follows insertion order. Only Descending gives desc,
                       	// and any other value gives asc.
                       	cmd.CommandText = "SELECT * FROM message_queue WHERE parent = @parent AND type = @type ORDER BY rowid " + ((orderBy == DatabaseQueryOrder.Descending) ? "desc" : "asc");
                        cmd.Parameters.Add ("@parent", parent);
                        cmd.Parameters.Add ("@type", type);

                        System.Data.IDataReader reader = cmd.ExecuteReader ();

                        while (reader.Read ())
                        {
                            // A new item is built for each row, so the callback can keep its
                            // reference without it being overwritten by the next row.
                            msg = new SQLiteCloudItem();
                            msg.Id = reader.GetString (0);
                            msg.ParentId = reader.GetString (1);
                            msg.FileName = reader.GetString (2);
                            msg.Permissions = reader.GetString (3);
                            msg.Type = (UInt16)reader.GetInt16 (4);
                            msg.Attributes = (UInt32)reader.GetInt32 (5);
                            msg.FileSize = (UInt64)reader.GetInt64 (6);
                            msg.FileCreateDate = (UInt64)reader.GetInt64 (7);
                            msg.FileModifyDate = (UInt64)reader.GetInt64 (8);
                            msg.FileAccessDate = (UInt64)reader.GetInt64 (9);
                            mCallback (msg);
                            // The count rises only after the callback returns. If the callback
                            // throws, that row is not counted, and the logged id is that row's id.
                            fileCount++;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                result = Marshal.GetHRForException(ex);
                mLog.LogError ("GetSqlItem - Unable to retrieve record id= " + (msg != null ? msg.Id : parent) + " - Exception: " + ex.Message);
            }
            
            return result;
        }

        /// <summary>
        /// Matches only rows typed as File. A missing row and a failed query both return 0, the
        /// same as a zero-size file.
        /// </summary>
        public UInt64 GetSqlCloudFileSize(string id)
        {
            UInt64 fileSize = 0;
            UInt16 type = (UInt16)CloudDataTypes.File;

            string ConnString = string.Format ("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                using (SQLiteConnection conn = Connect (ConnString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand ())
                    {
                        cmd.CommandText = "SELECT * FROM message_queue WHERE id = @id AND type = @type";
                        cmd.Parameters.Add ("@id", id);
                        cmd.Parameters.Add ("@type", type);

                        System.Data.IDataReader reader = cmd.ExecuteReader ();
                        while (reader.Read ())
                            fileSize = (UInt64)reader.GetInt64 (6);
                    }
                }

            }
            catch (Exception ex)
            {
            	mLog.LogError ("GetSqlCloudFileSize : Unable to retrieve record id= " + id + " - Exception: " + ex.Message);
            }
            
            return fileSize;
        }

        // traverse parents to build proper path
        public string GetSqlParent (string id, UInt16 type, DatabaseQueryOrder orderBy, bool recurse, ref string folderName)
        {
            // Stays null when no row matches or the query fails. That case ends the walk in the
            // check further down.
            SQLiteCloudItem msg = null;

            string ConnString = string.Format ("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                using (SQLiteConnection conn = Connect (ConnString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand ())
                    {
                       cmd.CommandText = "SELECT * FROM message_queue WHERE id = @id AND type = @type";
                        cmd.Parameters.Add ("@id", id);
                        cmd.Parameters.Add ("@type", type);

                        System.Data.IDataReader reader = cmd.ExecuteReader ();

                        while (reader.Read ())
                        {
                            msg = new SQLiteCloudItem ();
                            msg.Id = reader.GetString (0);
                            msg.ParentId = reader.GetString (1);
                            msg.FileName = reader.GetString (2);
                            // Only the first matching row is used, even if the id occurs more than
                            // once.
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Marshal.GetHRForException (ex);
                mLog.LogError ("GetSqlItem - Unable to retrieve record id= " + id + " - Exception: " + ex.Message);
            }

            if (msg == null)
                return folderName;
            
            // Each level puts its name in front. For example, with an empty folderName, "docs"
            // under parent "p1", and p1 named "home" with parent "0", the first call gives "docs"
            // and the recursive call gives "home\docs".
            folderName = (folderName == string.Empty) ? msg.FileName : msg.FileName + "\\" + folderName;

            // A parent id of "0" marks the top and stops the walk. Each ancestor is looked up with
            // the same type, so an ancestor stored under another type ends the path there. orderBy
            // has no effect on the query.
            if (recurse && (msg.ParentId != "0"))
                GetSqlParent (msg.ParentId, type, DatabaseQueryOrder.Ascending, recurse, ref folderName);
            
            return folderName;
        }

        /// <summary>
        /// Without an item: DatabaseRemove removes every record.
        /// </summary>
        public int AccessDatabase (DatabaseAccessType type)
        {
            return AccessDatabase (null, type);
        }
        
        /// <summary>
        /// Removes msg's record (every record when msg is null) for DatabaseRemove, and inserts msg
        /// for any other type. Returns the new rowid, or -1 for a removal or a failed insert.
        /// </summary>
        public int AccessDatabase (SQLiteCloudItem msg, DatabaseAccessType type)
        {
            int rowId = -1;
            string ConnString = string.Format ("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                // The write runs under the process-wide mutex so concurrent writers within this
                // process are serialized.
                LockDatabase ();
                using (SQLiteConnection conn = Connect (ConnString, false))
                {
                    if (type == DatabaseAccessType.DatabaseRemove)
                        DoRemove (conn, msg);
                    else
                        rowId = DoEnqueue (conn, msg);
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging. A null msg with any type other than
                // DatabaseRemove fails here when DoEnqueue reads msg.Id, and -1 is returned.
                mLog.LogError ("AccessDatabase - Add Error Queue Exception: " + ex.Message);
            }
            finally {UnlockDatabase ();}

            return rowId;
        }

        /// <summary>
        /// The same thread may acquire the Mutex again without blocking. Each caller pairs this
        /// with UnlockDatabase in a finally block within one method, which keeps acquire and
        /// release on one thread.
        /// </summary>
        protected override void LockDatabase()
        {
            mLockStats.WaitOne ();
        }

        protected override void UnlockDatabase()
        {
            mLockStats.ReleaseMutex ();
        }

        protected override void CreateTables (bool init)
        {
            mConnectionString = string.Format ("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                mLog.LogText ("SQLiteCloudDir::CreateTables() - " + mConnectionString);
                LockDatabase ();

                using (SQLiteConnection conn = Connect (mConnectionString, init))
                {
                    if (init)
                        using (SQLiteCommand cmd = conn.CreateCommand ())
                        {
                            // Exclusive locking mode applies only to this connection, which is
                            // disposed when the using block ends.
                            cmd.CommandText = "PRAGMA locking_mode = EXCLUSIVE";
                            cmd.ExecuteNonQuery ();

                            cmd.CommandText = "PRAGMA auto_vacuum = 1";
                            cmd.ExecuteNonQuery ();

                            // initialize row count
                            mCount = -1;
                        }

                    using (SQLiteCommand cmd = conn.CreateCommand ())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='message_queue' LIMIT 1"; // only create new tables if existing tables don't exist
                        // The reader is stored as an object and cast back. If Read returns false,
                        // no table of that name exists.
                        Object obj = cmd.ExecuteReader ();
                        if (!((SQLiteDataReader)obj).Read ())
                        {
                            using (SQLiteCommand schemaCmd = conn.CreateCommand ())
                            {
                                // This column order fixes the indexes 0 to 9 that the readers use
                                // with SELECT *. There is no key or unique constraint, so the same
                                // id can be inserted twice.
                                schemaCmd.CommandText = "CREATE TABLE [message_queue] ( [id] text, [parent] text, [name] text, [permission] text, [type] integer, [attrib] integer, [size] integer, [createdate] integer, [modifydate] integer, [accessdate] integer)";
                                schemaCmd.ExecuteNonQuery ();

                                mLog.LogText ("SQLiteCloudDir::CreateTables() - Tables created for: " + Path.GetFileName (mDbPath));
                            }
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                mLog.LogError ("### SQLiteCloudDir::CreateTables() - SQliteException - " + e.Message);
                // Rethrowing still runs the finally block, so the mutex is released before the
                // exception leaves this method.
                throw;
            }
            catch (Exception e)
            {
                mLog.LogError ("### SQLiteCloudDir::CreateTables() - Exception - " + e.Message);
                throw;
            }
            finally {UnlockDatabase ();}
        }

    }
}
