/*
 * Keeps a per-job SQLite record of which backup target holds a version of which source file, plus
 * two plain item classes that can be copied with Clone. SQLiteFileVersions turns each folder path,
 * file name and target string into an integer id through three lookup tables, and stores one
 * version row per (folder id, file id, target id). Each public query or update builds a connection
 * string from mDbPath, takes the process-wide static mutex, opens a connection with Connect, does
 * its work through the private helpers on that one connection, and releases the mutex in finally.
 * FindItem underlies every lookup, and AddItem reuses an existing id before it inserts a new row.
 */
namespace SqlItemQueue {
   using System;
   using BackupUtilities;
   using System.Collections.Generic;
   using System.Data;
   using System.Text;
   using Finisar.SQLite;
   using System.Security.Permissions;
   using Alphaleonis.Win32.Filesystem;

   /// <summary>
   /// Plain value holder with one backing field per property; it has no logic of its own.
   /// </summary>
   [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
   [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
   public class SQLiteCloudDriveItem : ICloneable {

      private string mId = string.Empty;
      private string mParentId = string.Empty;
      private string mFileName = string.Empty;
      /// <summary>
      /// The parameterized constructor does not set this field, so it stays empty until the
      /// Permissions setter is used.
      /// </summary>
      private string mPermission = string.Empty;
      private ushort mType;
      private uint mAttrib;
      private ulong mSize;
      private ulong mCreateDate;
      private ulong mModifyDate;
      private ulong mAccessDate;

      public SQLiteCloudDriveItem() {
      }

      /// <summary>
      /// Copies each argument into its field in order; Permissions is not among the arguments.
      /// </summary>
      public SQLiteCloudDriveItem(string id, string parentId, string filename, ushort type, uint attrib,
         ulong size, ulong createDate, ulong modifyDate, ulong AccessDate) {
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


      public string Id {
         get { return mId; }
         set { mId = value; }
      }

      public string ParentId {
         get { return mParentId; }
         set { mParentId = value; }
      }

      public string FileName {
         get { return mFileName; }
         set { mFileName = value; }
      }

      public string Permissions {
         get { return mPermission; }
         set { mPermission = value; }
      }

      public ushort Type {
         get { return mType; }
         set { mType = value; }
      }

      public uint Attributes {
         get { return mAttrib; }
         set { mAttrib = value; }
      }

      public ulong FileSize {
         get { return mSize; }
         set { mSize = value; }
      }

      public ulong FileCreateDate {
         get { return mCreateDate; }
         set { mCreateDate = value; }
      }

      public ulong FileModifyDate {
         get { return mModifyDate; }
         set { mModifyDate = value; }
      }

      public ulong FileAccessDate {
         get { return mAccessDate; }
         set { mAccessDate = value; }
      }

      /// <summary>
      /// Shallow copy; every field is a string or a value type, and strings cannot be changed, so
      /// the copy shares no mutable state with the original.
      /// </summary>
      public object Clone() {
         return MemberwiseClone();
      }
   }

   /// <summary>
   /// Version store for one job. The database file and the four tables are created on demand, and
   /// all SQL runs on a connection opened per call.
   /// </summary>
   public class SQLiteFileVersions : SQLiteDatabase {
      /// <summary>
      /// Static, so every instance in the process queues on the same lock. It is unnamed, so it
      /// does not coordinate other processes. A Mutex must be released by the thread that acquired
      /// it, which the try/finally blocks do.
      /// </summary>
      private static System.Threading.Mutex mLockVersions = new System.Threading.Mutex();

      /// <summary>
      /// The table names are concatenated straight into SQL text. The version table holds (id,
      /// path, file, ver) integers; the other three hold (id, path) with a unique path string, so
      /// column 0 is the id and column 1 is the stored text.
      /// </summary>
      private readonly string TABLE_VERSION = "TABLEVERSION";
      private readonly string TABLE_FOLDERS = "TABLEFOLDERS";
      private readonly string TABLE_FILENAM = "TABLEFILENAM";
      private readonly string TABLE_TARGETS = "TABLETARGETS";

      /// <summary>
      /// Cached target id; -1 means DoEnqueue has not yet resolved a target for this instance.
      /// </summary>
      private int backupTarget = -1;

      /// <summary>
      /// With reset true, any existing file is deleted first. Tables are created only when the file
      /// is absent, so an existing file is opened as it is. Errors, including the ones CreateTables
      /// rethrows, are logged and swallowed here, so the object is still constructed.
      /// </summary>
      public SQLiteFileVersions(string jobId, bool reset, Logging log) {
         mLog = log;

         try {
            mDbPath = Logging.GetVersionsDatabasePath(jobId);

            if (reset && Alphaleonis.Win32.Filesystem.File.Exists(mDbPath))
               Alphaleonis.Win32.Filesystem.File.Delete(mDbPath);

            if (!Alphaleonis.Win32.Filesystem.File.Exists(mDbPath))
               CreateTables(true);
         } catch (Exception ex) {
            mLog.LogError("SQLiteFileVersions constructor: Exception error=" + ex.Message);
         }
      }

      /// <summary>
      /// Replaces the logger, deletes the file and rebuilds empty tables only if the delete left no
      /// file behind. Both outcomes and any exception go to LogError. This does not take the mutex
      /// itself; CreateTables does.
      /// </summary>
      public void ResetDatabase(Logging log) {
         mLog = log;

         try {
            File.Delete(mDbPath);

            if (!File.Exists(mDbPath)) {
               CreateTables(true);
               mLog.LogError("ResetDatabase: database successfully reset: " + mDbPath);
            } else {
               mLog.LogError("ResetDatabase: Error removing corrupted database");
            }
         } catch (Exception ex) {
            mLog.LogError("ResetDatabase: Exception error while attempting to " +
               "reset databse file:" + mDbPath + " -> Exeption error=" + ex.Message);
         }
      }

      //
      // GetVersionFolders - Returns the stored backup folders used
      //
      public List<string> GetVersionFolders() {
         // Lists every target row's text with its last three characters removed, so a 10-character
         // value yields its first 7. A value shorter than 3 characters makes Substring throw; the
         // exception is logged, and the rows gathered so far are returned.
         List<string> list = new List<string>();

         //
         // Get data from database
         //
         string connectionString = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

         try {
            mLockVersions.WaitOne();

            using (var cnn = Connect(connectionString, false)) {
               using (var cmd = cnn.CreateCommand()) {
                  cmd.CommandText = "SELECT * FROM " + TABLE_TARGETS;

                  IDataReader rdr = cmd.ExecuteReader();
                  while (rdr.Read()) {
                     // Column 1 is the path text; column 0 would be the id.
                     string target = rdr.GetString(1);
                     list.Add(target.Substring(0, target.Length - 3));
                  }
               }
            }
         } catch (Exception e) {
            mLog.LogError("GetFileVersions: Exception=" + e.Message);
         } finally {
            mLockVersions.ReleaseMutex();
         }

         // On any failure this returns a partial or empty list, never null.
         return (list);
      }

      //
      // GetFileVersions - Returns all file versions for file name supplied
      //
      public List<string> GetFileVersions(string source, string target) {
         // Result is the list of target strings recorded for one source file, in the order the
         // version rows are read.
         List<string> list = new List<string>();

         string connectionString = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

         try {
            mLockVersions.WaitOne();

            using (var cnn = Connect(connectionString, false)) {
               //
               // First get path and file indexes
               //
               int path = FindItem(cnn, Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(source), TABLE_FOLDERS);
               // Both ids must already exist; these lookups never insert, so an unknown folder or
               // file name leaves the list empty.
               int file = FindItem(cnn, Alphaleonis.Win32.Filesystem.Path.GetFileName(source), TABLE_FILENAM);

               if (path != -1 && file != -1) {
                  using (var cmd = cnn.CreateCommand()) {
                     // Ids are bound as strings here, while DoEnqueue binds them as integers.
                     cmd.CommandText = "SELECT * FROM " + TABLE_VERSION + " WHERE path = @path AND file = @file";
                     cmd.Parameters.Add("@path", path.ToString());
                     cmd.Parameters.Add("@file", file.ToString());

                     // Column 3 is ver, the target id. Each version row triggers a second lookup
                     // of that id in the targets table.
                     IDataReader rdr = cmd.ExecuteReader();
                     while (rdr.Read()) {
                        //
                        // IDataReader is an index pointer and we cannot have more than one open, so
                        // we then have to open a whole bunch of them
                        //
                        int t = Convert.ToInt32(rdr.GetString(3));

                        using (var c = cnn.CreateCommand()) {
                           c.CommandText = "SELECT * FROM " + TABLE_TARGETS + " WHERE id = @id";
                           c.Parameters.Add("@id", t.ToString());

                           IDataReader reader = c.ExecuteReader();

                           // Only the first matching target row is used; if the target id has no
                           // row, that version is skipped.
                           if (reader.Read())
                              list.Add(reader.GetString(1));
                        }
                     }
                  }
               }
            }
         } catch (Exception e) {
            mLog.LogError("GetFileVersions: Exception=" + e.Message);
         } finally {
            mLockVersions.ReleaseMutex();
         }

         return (list);
      }

      //
      // DoFind - Returns if source uses dest for the latest version
      // 
      private bool DoFind(SQLiteConnection conn, string path, string file, string ver) {
         // True when at least one version row matches all three ids. The caller's ids arrive as
         // text, and a "-1" from a failed lookup matches nothing.
         bool isVersion = false;

         using (var cmd = conn.CreateCommand()) {
            cmd.CommandText = "SELECT * FROM " + TABLE_VERSION + " WHERE path = @path AND file = @file AND ver = @ver";
            cmd.Parameters.Add("@path", path);
            cmd.Parameters.Add("@file", file);
            cmd.Parameters.Add("@ver", ver);

            //
            // Should only return a single value!
            //				
            IDataReader reader = cmd.ExecuteReader();
            if (reader.Read()) {
               path = reader.GetString(1);
               isVersion = true;
            }
         }

         return (isVersion);
      }

      //
      // DoRemove - Removes the source from the database, as it is used as a backup as well...
      //
      private int DoRemove(SQLiteConnection conn, string source, string dest) {
         // Ids are resolved with FindItem rather than AddItem, so removing an unknown source or
         // target never adds lookup rows.
         string file = FindItem(conn, Alphaleonis.Win32.Filesystem.Path.GetFileName(source), TABLE_FILENAM).ToString();
         string path = FindItem(conn, Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(source), TABLE_FOLDERS).ToString();
         string ver = FindItem(conn, dest, TABLE_TARGETS).ToString();

         int remove = -1;

         // The existence check guards the delete; the DELETE then removes every matching row,
         // including duplicates left by repeated adds.
         if (DoFind(conn, path, file, ver)) {      // Simply erase the entry to say it is not a version!
            using (var cmd = conn.CreateCommand()) {
               // Only the version link is deleted; the folder, file name and target rows stay in
               // their tables for reuse.
               cmd.CommandText = "DELETE FROM " + TABLE_VERSION + " WHERE path = @path AND file = @file AND ver = @ver";
               cmd.Parameters.Add("@path", path);
               cmd.Parameters.Add("@file", file);
               cmd.Parameters.Add("@ver", ver);

               cmd.ExecuteNonQuery();
            }
         }

         return (remove);
      }

      //
      // DoEnqueue -- Adds source to version for dest
      //
      private void DoEnqueue(SQLiteConnection conn, string source, string dest) {
         // AddItem returns an existing id or inserts a new row, so repeated folders and names
         // share one lookup row.
         int path = AddItem(conn, Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(source), TABLE_FOLDERS);
         int file = AddItem(conn, Alphaleonis.Win32.Filesystem.Path.GetFileName(source), TABLE_FILENAM);
         // Once set, the cached id is reused even when a later call passes a different dest; that
         // dest is then neither looked up nor stored.
         if (backupTarget == -1)                                    // Add once per session!
            backupTarget = AddItem(conn, dest, TABLE_TARGETS);

         using (var cmd = conn.CreateCommand()) {
            // The version table has no uniqueness constraint, so adding the same source twice
            // stores two rows, and GetFileVersions then lists the target twice.
            cmd.CommandText = "INSERT INTO " + TABLE_VERSION + " (path, file, ver) values (@path, @file, @ver)";
            cmd.Parameters.Add("@path", path);
            cmd.Parameters.Add("@file", file);
            cmd.Parameters.Add("@ver", backupTarget);
            cmd.ExecuteNonQuery();
         }
      }

      // Example method accepting string parameter, returning int
      public bool RunTheMethod(Func<string, int> myMethodName) {
         // Invokes the delegate with a string parameter, returning an int
         myMethodName("My String");

         return (true);
      }

      //
      // AccessVersions
      //
      public bool AccessVersions(string source, string dest, DatabaseAccessType type) {
         // Result is true only for Add or Remove when no exception escapes. Any other access type
         // falls to default and returns false without touching the data.
         bool success = false;

         string connectionString = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

         try {
            mLockVersions.WaitOne();

            using (var cnn = Connect(connectionString, false)) {
               // Add goes to DoEnqueue and Remove to DoRemove, both on the connection opened
               // above.
               switch (type) {
                  case DatabaseAccessType.DatabaseAdd: {
                        DoEnqueue(cnn, source, dest);
                        success = true;
                        break;
                     }

                  case DatabaseAccessType.DatabaseRemove: {
                        DoRemove(cnn, source, dest);
                        success = true;
                        break;
                     }

                  default:
                     break;
               }
            }
         } catch (Exception ex) {
            // Exceptions from Connect or the helpers end here, are logged with the source name,
            // and give false; the mutex is still released below.
            success = false;
            mLog.LogError("AccessDatabase: file=" + source + " - Exception: " + ex.Message);
         } finally {
            mLockVersions.ReleaseMutex();
         }

         return (success);
      }

      //
      // FindItem -- The FindItem looks after itself now
      //
      private int FindItem(SQLiteConnection conn, string path, string table) {
         // Returns the row id from column 0, or -1 when no row matches or the query throws. The
         // exception is logged, not rethrown, so callers cannot tell a missing row from a failed
         // query.
         int found = -1;

         try {
            using (var cmd = conn.CreateCommand()) {
               // Every lookup table names its text column path, so this one query serves folders,
               // file names and targets.
               cmd.CommandText = "SELECT * FROM " + table + " WHERE path = @path";
               cmd.Parameters.Add("@path", path);

               //
               // Should only return a single value!
               //				
               IDataReader rdr = cmd.ExecuteReader();
               if (rdr.Read()) {
                  // The unique path column in the lookup tables means at most one row can match
                  // there.
                  found = rdr.GetInt32(0);   // Return original id number
               }
            }
         } catch (Exception ex) {
            mLog.LogError("FindItem: path=" + path + " - Exception: " + ex.Message);
         }

         return (found);
      }


      //
      // Remove item from db
      //
      private int RemoveItem(SQLiteConnection conn, string path, string table) {
         // Deletes the lookup row whose text matches exactly. Version rows that still point to its
         // id are left as they are.
         int remove = -1;

         if (FindItem(conn, path, table) != -1) {
            using (var cmd = conn.CreateCommand()) {
               cmd.CommandText = "DELETE FROM " + table + " where path = @path";
               cmd.Parameters.Add("@path", path);
               cmd.ExecuteNonQuery();
            }
         }

         return (remove);
      }

      //
      // AddItem
      // 
      // When adding, first check whether it already exists
      //
      private int AddItem(SQLiteConnection conn, string path, string table) {
         // Returns the id of the existing row, or of the newly inserted one. Checking first keeps
         // the unique path constraint from rejecting a duplicate insert.
         int insert = -1;

         insert = FindItem(conn, path, table);

         if (insert == -1) {
            using (var cmd = conn.CreateCommand()) {
               cmd.CommandText = "INSERT INTO " + table + " (path) values (@path)";
               cmd.Parameters.Add("@path", path);
               cmd.ExecuteNonQuery();

               //
               // Added, then return its id for future use
               //
               cmd.CommandText = "select last_insert_rowid()";
               // last_insert_rowid is per connection, so reusing the same command and connection
               // right after the insert returns this row's id.
               insert = Convert.ToInt32(cmd.ExecuteScalar());
            }
         }

         return (insert);
      }


      //
      // AccessItems - Add/Remove/Find data from table
      //
      public bool AccessItems(string path, DatabaseAccessType type, string table) {
         // The table argument is placed into the SQL text as given and must name a table with a
         // path column, which the three lookup tables have. Remove and Add report true even when
         // nothing changes; Find reports whether the row exists.
         bool success = false;

         string connectionString = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

         try {
            mLockVersions.WaitOne();

            using (var cnn = Connect(connectionString, false)) {
               switch (type) {

                  case DatabaseAccessType.DatabaseRemove: {
                        RemoveItem(cnn, path, table);
                        success = true;
                        break;
                     }

                  case DatabaseAccessType.DatabaseAdd: {
                        // AddItem repeats this lookup, so an existing path is never inserted twice
                        // either way.
                        if (FindItem(cnn, path, table) == -1)
                           AddItem(cnn, path, table);

                        success = true;
                        break;
                     }

                  case DatabaseAccessType.DatabaseFind: {
                        // A lookup exception is logged inside FindItem and also shows up here as
                        // false.
                        success = FindItem(cnn, path, table) != -1;
                        break;
                     }

                  default:
                     break;
               }
            }
         } catch (Exception ex) {
            // Only errors outside FindItem, such as a failed Connect, reach this handler.
            success = false;
            mLog.LogError("AccessDatabase: folder list=" + path + " - Exception: " + ex.Message);
         } finally {
            mLockVersions.ReleaseMutex();
         }

         return (success);
      }

      /// <summary>
      /// Creates any of the four tables that are missing, so it can run on a new or partly built
      /// file without harm. Unlike the other methods it logs and rethrows errors.
      /// </summary>
      protected override void CreateTables(bool init) {
         // The connection string is also stored in the inherited field, not just in a local
         // variable.
         mConnectionString = String.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

         try {
            mLog.LogText("SQLiteFiles::CreateTables() - " + mConnectionString);

            mLockVersions.WaitOne();

            using (var cnn = Connect(mConnectionString, init)) {
               if (init) {
                  using (var cmd = cnn.CreateCommand()) {
                     // locking_mode applies to this connection, which is disposed at the end of
                     // the using block.
                     cmd.CommandText = "PRAGMA locking_mode = EXCLUSIVE";
                     cmd.ExecuteNonQuery();

                     cmd.CommandText = "PRAGMA auto_vacuum = 1";
                     cmd.ExecuteNonQuery();

                     mCount = -1;
                  }
               }

               using (var cmd = cnn.CreateCommand()) {
                  // The sqlite_master check makes each CREATE conditional: if a row comes back,
                  // the table already exists and creation is skipped.
                  cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='" + TABLE_VERSION + "' LIMIT 1";

                  if (!cmd.ExecuteReader().Read()) {
                     using (var create = cnn.CreateCommand()) {
                        // This table stores only integer ids that point into the three lookup
                        // tables; no foreign keys are declared.
                        create.CommandText = "CREATE TABLE [" + TABLE_VERSION + "] ( [id] integer primary key autoincrement not null unique, [path] integer not null, [file] integer not null, [ver] integer not null)";
                        create.ExecuteNonQuery();

                        mLog.LogText("SQLiteFiles::CreateTables() - Tables created for: " + Alphaleonis.Win32.Filesystem.Path.GetFileName(mDbPath));
                     }
                  }
               }

               using (var cmd = cnn.CreateCommand()) {
                  cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='" + TABLE_FOLDERS + "' LIMIT 1";

                  if (!cmd.ExecuteReader().Read()) {
                     using (var create = cnn.CreateCommand()) {
                        // The unique path column is what lets FindItem treat its first row as the
                        // only match.
                        create.CommandText = "CREATE TABLE [" + TABLE_FOLDERS + "] ( [id] integer primary key autoincrement not null unique, [path] string not null unique)";
                        create.ExecuteNonQuery();

                        mLog.LogText("SQLiteFiles::CreateTables() - Tables created for: " + Alphaleonis.Win32.Filesystem.Path.GetFileName(mDbPath));
                     }
                  }
               }

               using (var cmd = cnn.CreateCommand()) {
                  cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='" + TABLE_FILENAM + "' LIMIT 1";

                  if (!cmd.ExecuteReader().Read()) {
                     using (var create = cnn.CreateCommand()) {
                        create.CommandText = "CREATE TABLE [" + TABLE_FILENAM + "] ( [id] integer primary key autoincrement not null unique, [path] string not null unique)";
                        create.ExecuteNonQuery();

                        mLog.LogText("SQLiteFiles::CreateTables() - Tables created for: " + Alphaleonis.Win32.Filesystem.Path.GetFileName(mDbPath));
                     }
                  }
               }

               using (var cmd = cnn.CreateCommand()) {
                  cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='" + TABLE_TARGETS + "' LIMIT 1";

                  if (!cmd.ExecuteReader().Read()) {
                     using (var create = cnn.CreateCommand()) {
                        create.CommandText = "CREATE TABLE [" + TABLE_TARGETS + "] ( [id] integer primary key autoincrement not null unique, [path] string not null unique)";
                        create.ExecuteNonQuery();

                        mLog.LogText("SQLiteFiles::CreateTables() - Tables created for: " + Alphaleonis.Win32.Filesystem.Path.GetFileName(mDbPath));
                     }
                  }
               }
            }
         } catch (SQLiteException ex) {
            mLog.LogError("### SQLiteFiles::CreateTables() - SQliteException - " + ex.Message);
            // Rethrowing passes the failure to the constructor or ResetDatabase, after the finally
            // block below has released the mutex.
            throw;
         } catch (Exception ex) {
            mLog.LogError("### SQLiteFiles::CreateTables() - Exception - " + ex.Message);
            throw;
         } finally {
            mLockVersions.ReleaseMutex();
         }
      }
   }

   /// <summary>
   /// Another plain value holder; its properties only read and write their backing fields.
   /// </summary>
   [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
   [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
   public class SQLiteShadowItem : ICloneable {

      private string mOldPath;
      private string mPath;
      private int mDir;
      private string mBackupPath;
      private string mBackupDate;
      private ulong mSize;
      private Guid mSetGuid = Guid.Empty;
      private int mItemNum;
      private bool mCopyPermissions;
      private int mResult;

      /// <summary>
      /// Strings stay null and SetGuid stays Guid.Empty until set.
      /// </summary>
      public SQLiteShadowItem() {
      }

      /// <summary>
      /// Assigns through the property setters, which store into the same fields.
      /// </summary>
      public SQLiteShadowItem(string oldpath, string path, int dir, string backupPath, string backupDate, ulong size, Guid setguid, int itemnum, bool copyPermissions, int result) {
         OldPath = oldpath;
         Path = path;
         Dir = dir;
         BackupPath = backupPath;
         BackupDate = backupDate;
         Size = size;
         SetGuid = setguid;
         ItemNum = itemnum;
         CopyPermissions = copyPermissions;
         Result = result;
      }

      #region Item properties

      public string OldPath {
         get { return mOldPath; }
         set { mOldPath = value; }
      }

      public string Path {
         get { return mPath; }
         set { mPath = value; }
      }

      public int Dir {
         get { return mDir; }
         set { mDir = value; }
      }

      public string BackupPath {
         get { return mBackupPath; }
         set { mBackupPath = value; }
      }

      public string BackupDate {
         get { return mBackupDate; }
         set { mBackupDate = value; }
      }

      public ulong Size {
         get { return mSize; }
         set { mSize = value; }
      }

      public Guid SetGuid {
         get { return mSetGuid; }
         set { mSetGuid = value; }
      }

      public int ItemNum {
         get { return mItemNum; }
         set { mItemNum = value; }
      }

      public bool CopyPermissions {
         get { return mCopyPermissions; }
         set { mCopyPermissions = value; }
      }

      public int Result {
         get { return mResult; }
         set { mResult = value; }
      }

      #endregion

      /// <summary>
      /// Shallow copy; the Guid and numbers are values and strings cannot be changed, so the clone
      /// can be edited without affecting the source.
      /// </summary>
      public object Clone() {
         return MemberwiseClone();
      }
   }
}
