/*
 * Keeps a SQLite table, message_queue, of cloud backup root records, one row per item. Each row
 * holds a computer id, cloud id, names, a type code, sizes, start and end times and counts. The
 * constructor creates the table when the database file is missing. AccessDatabase inserts or
 * deletes rows under a static mutex shared by every instance in the process, while the query
 * methods open their own connections without taking it. GetRootPcs lists distinct computer ids,
 * GetRootBackupItems returns one computer's rows, GetSqlItem streams matching rows to mCallback,
 * and GetSqlCloudFileSize looks up a size by cloud id.
 */
using System;
using BackupUtilities;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Collections;
using Alphaleonis.Win32.Filesystem;
using Finisar.SQLite;
using SqlItemQueue;

namespace SqlItemQueue
{
	public class SQLiteCloudRoot : SQLiteDatabase
	{
		/*
		 *************
		 * Callbacks *
		 *************
		*/

		public delegate int MessageCallback(SQLiteCloudRootItem msg);

		/*
		 *************
		 * Mutable Statics *
		 **************
		*/
		private static System.Threading.Mutex mLockStats = new System.Threading.Mutex();
		
		/*
		 **************
		 * Variables *
		 **************
		*/
		public MessageCallback mCallback = null;

		/// <summary>
		/// An existing file is used as it is, and only a missing file goes through
		/// CreateTables(true). That call logs and rethrows its errors, so construction fails with
		/// them.
		/// </summary>
		public SQLiteCloudRoot(string databasePath, Logging log)
		{
			// Must create sqlite for username's Local data.
			mLog = log;
			mDbPath = databasePath;
			if (!File.Exists(mDbPath))
			{
				CreateTables(true);
			}
        }

        /// <summary>
        /// A null msg deletes every row; otherwise it deletes all rows whose cloudid equals
        /// msg.CloudId, whatever their pcid.
        /// </summary>
        private void DoRemove(SQLiteConnection conn, SQLiteCloudRootItem msg)
        {
            using (SQLiteCommand currentCommand = conn.CreateCommand())
            {
                currentCommand.CommandText = "DELETE FROM message_queue" + (msg == null ? string.Empty : " WHERE cloudid = @cloudid");
                if (msg != null)
                    currentCommand.Parameters.Add("@cloudid", msg.CloudId);
                currentCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Values are bound in the table's column order, which the readers below rely on through
        /// SELECT * and fixed indexes 0–10.
        /// </summary>
        private int DoEnqueue(SQLiteConnection conn, SQLiteCloudRootItem msg)
        {
            using (SQLiteCommand currentCommand = conn.CreateCommand())
            {
                // Enqueue the message
                currentCommand.CommandText =
                    "INSERT INTO message_queue (pcid, cloudid, name, pcname, type, size, starttime, endtime, files, folders, bytes) values (@pcid, @cloudid, @name, @pcname, @type, @size, @start, @end, @files, @folders, @bytes)";
                currentCommand.Parameters.Add("@pcid", msg.ComputerId);
                currentCommand.Parameters.Add("@cloudid", msg.CloudId);
                currentCommand.Parameters.Add("@name", msg.FileName);
                currentCommand.Parameters.Add("@pcname", msg.PcName);
                currentCommand.Parameters.Add("@type", msg.Type);
                currentCommand.Parameters.Add("@size", msg.FileSize);
                currentCommand.Parameters.Add("@start", msg.StartTime);
                currentCommand.Parameters.Add("@end", msg.EndTime);
                currentCommand.Parameters.Add("@files", msg.FileCount);
                currentCommand.Parameters.Add("@folders", msg.FolderCount);
                currentCommand.Parameters.Add("@bytes", msg.TotalBytes);

                currentCommand.ExecuteNonQuery();
                // LAST_INSERT_ROWID() is per connection, so it must run on the connection that did
                // the insert. Selected FROM message_queue it repeats the same value on every row,
                // and the new row guarantees at least one, so the first Read succeeds.
                currentCommand.CommandText = "SELECT LAST_INSERT_ROWID() FROM message_queue";
                SQLiteDataReader row = currentCommand.ExecuteReader();
                row.Read();
                return row.GetInt32(0);
            }
        }

        /// <summary>
        /// Collects column 0 (pcid) of each row once per distinct value, in the order the rows come
        /// back. An error part way returns whatever was collected up to then.
        /// </summary>
        public List<string> GetRootPcs()
        {
            List<string> folders = new List<string>();

            string db_connection_string = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                using (SQLiteConnection conn = Connect(db_connection_string, false))
                {
                    using (SQLiteCommand currentCommand = conn.CreateCommand())
                    {
                        currentCommand.CommandText = "SELECT * FROM message_queue";
                        IDataReader reader = currentCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            string parent = reader.GetString(0);
                            if (!folders.Contains(parent))
                            {
                                folders.Add(parent);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetRootItems: Exception: " + e.Message);
            }

            return folders;
        }

        /// <summary>
        /// Reads columns by index in CREATE TABLE order and casts signed values to unsigned, so a
        /// stored size of -1 comes back as 18446744073709551615. An error part way returns the rows
        /// read so far.
        /// </summary>
        public List<SQLiteCloudRootItem> GetRootBackupItems(string pcid)
        {
            List<SQLiteCloudRootItem> items = new List<SQLiteCloudRootItem>();

            string db_connection_string = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                using (SQLiteConnection conn = Connect(db_connection_string, false))
                {
                    using (SQLiteCommand currentCommand = conn.CreateCommand())
                    {
                        currentCommand.CommandText = "SELECT * FROM message_queue WHERE pcid = @pcid";
                        currentCommand.Parameters.Add("@pcid", pcid);
                        IDataReader reader = currentCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            SQLiteCloudRootItem item = new SQLiteCloudRootItem();
                            item = new SQLiteCloudRootItem();
                            item.ComputerId = reader.GetString(0);
                            item.CloudId = reader.GetString(1);
                            item.FileName = reader.GetString(2);
                            item.PcName = reader.GetString(3);
                            item.Type = (ushort)reader.GetInt16(4);
                            item.FileSize = (ulong)reader.GetInt64(5);
                            item.StartTime = (ulong)reader.GetInt64(6);
                            item.EndTime = (ulong)reader.GetInt64(7);
                            item.FileCount = (uint)reader.GetInt32(8);
                            item.FolderCount = (uint)reader.GetInt32(9);
                            item.TotalBytes = (ulong) reader.GetInt64(10);
                            items.Add(item);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                int hrInfo = System.Runtime.InteropServices.Marshal.GetHRForException(e);
                mLog.LogError("GetRootItems: Exception: " + e.Message);
            }

            return items;
        }

        /// <summary>
        /// Returns 0 with fileCount untouched when no callback is set. Otherwise fileCount is reset
        /// and counts each row handed to mCallback, in ascending rowid order unless Descending is
        /// requested, and the callback's return value is ignored. Any exception, including one
        /// thrown by the callback, stops the walk and comes back as its HRESULT; 0 means success.
        /// </summary>
        public int GetSqlItem(string parent, UInt16 type, DatabaseQueryOrder orderBy, ref int fileCount)
        {
            if(this.mCallback == null)
            {
                return 0;
            }

            SQLiteCloudRootItem item = null;
            int hrInfo = 0;
            fileCount = 0;
            string db_connection_string = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                using (SQLiteConnection conn = Connect(db_connection_string, false))
                {
                    using (SQLiteCommand currentCommand = conn.CreateCommand())
                    {
                        // Only the sort direction is concatenated, and it is one of two fixed
                        // words; pcid and type go in as parameters.
                        currentCommand.CommandText = "SELECT * FROM message_queue WHERE pcid = @parent AND type = @type ORDER BY rowid " + ((orderBy == DatabaseQueryOrder.Descending) ? "desc" : "asc");
                        currentCommand.Parameters.Add("@parent", parent);
                        currentCommand.Parameters.Add("@type", type);
                        IDataReader reader = currentCommand.ExecuteReader();
                        while(reader.Read())
                        {
                            item = new SQLiteCloudRootItem();
                            item.ComputerId = reader.GetString(0);
                            item.CloudId = reader.GetString(1);
                            item.FileName = reader.GetString(2);
                            item.PcName = reader.GetString(3);
                            item.Type = (ushort) reader.GetInt16(4);
                            item.FileSize = (ulong) reader.GetInt64(5);
                            item.StartTime = (ulong)reader.GetInt64(6);
                            item.EndTime = (ulong)reader.GetInt64(7);
                            item.FileCount = (uint)reader.GetInt32(8);
                            item.FolderCount = (uint)reader.GetInt32(9);
                            item.TotalBytes = (ulong)reader.GetInt64(10);
                            this.mCallback(item);
                            fileCount++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                hrInfo = System.Runtime.InteropServices.Marshal.GetHRForException(e);
                mLog.LogError("GetSqlItem: Exception error=" + e.Message);
            }

            return hrInfo;
        }

        /// <summary>
        /// Looks only at type 1 rows. If several share the cloud id, the last row read wins; no
        /// match or an error gives 0.
        /// </summary>
        public ulong GetSqlCloudFileSize(string id)
        {
            ulong fileSize = 0;
            UInt16 type = 1;
            string db_connection_string = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                using (SQLiteConnection conn = Connect(db_connection_string, false))
                {
                    using (SQLiteCommand currentCommand = conn.CreateCommand())
                    {
                        currentCommand.CommandText = "SELECT * FROM message_queue WHERE type = @type AND cloudid = @cloudid";
                        currentCommand.Parameters.Add("@type", type);
                        currentCommand.Parameters.Add("@cloudid", id);
                        IDataReader row = currentCommand.ExecuteReader();
                        while (row.Read()) // backups are unique no need for natural ordering
                        {
                            fileSize = (ulong)row.GetInt64(5);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                mLog.LogError("GetSqlCloudFileSize : Unable to retrieve record id= " + id + " - Exception: " + e.Message);
            }

            return fileSize;
        }

		/// <summary>
		/// Without an item: DatabaseRemove removes every record.
		/// </summary>
		public int AccessDatabase(DatabaseAccessType type)
		{
			// With any type other than DatabaseRemove, the null item reaches DoEnqueue and throws
			// on its first member access; the catch logs it and -1 comes back.
			return AccessDatabase(null, type);
		}

        /// <summary>
        /// Removes the record with msg's cloud id (every record when msg is null) for
        /// DatabaseRemove, and inserts msg for any other type. Returns the new rowid, or -1.
        /// </summary>
        public int AccessDatabase(SQLiteCloudRootItem msg, DatabaseAccessType type)
        {
            // Stays -1 for DatabaseRemove even when the delete succeeds, so -1 marks failure only
            // for inserts.
            int clientRowId = -1;
            string db_connection_string = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
            try
            {
                // Taking the lock inside try pairs it with the release in finally on the same
                // thread, which a Mutex requires.
                LockDatabase();
                using (SQLiteConnection conn = Connect(db_connection_string, false))
                {
                    if (type == DatabaseAccessType.DatabaseRemove)
                        DoRemove(conn, msg);
                    else
                        clientRowId = DoEnqueue(conn, msg);
                }
            }
            catch (Exception e)
            {
                mLog.LogError("AccessDatabase - Add Error Queue Exception: " + e.Message);
            }
            finally
            {
                UnlockDatabase();
            }

            return clientRowId;
        }

        /*
		 * LockDatabase locks trough WaitOne(); function that exists within System.Threading and uses
		 * mLockStats object to implement the locking functionality. This locking is implemented to 
		 * secure the data due to the threaded implementation of the Sqlite3 queue. Not a good idea
		 * to use multiple threads to update the same Sqlite3 database without locking and unlocking.
		*/
		protected override void LockDatabase()
		{
			mLockStats.WaitOne();
		}


		 /*
		 * UnlockDatabase unlocksthe mLockStats object via the ReleaseMutex() function that is defined
		 * inside of the System.Threading class mLockStats object is the underlying implementation
		 * used to facilitae the locking functinality.
		 */
		protected override void UnlockDatabase()
		{
			// ReleaseMutex throws if the calling thread doesn't own the mutex, so every call must
			// follow a LockDatabase on that same thread, one release per lock.
			mLockStats.ReleaseMutex();
		}

		/// <summary>
		/// Sets the base class's mConnectionString and then, under the lock, creates message_queue
		/// only if sqlite_master has no table by that name, so repeated calls leave an existing
		/// table alone.
		/// </summary>
		protected override void CreateTables(bool init)
		{
			mConnectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
			try
			{
				mLog.LogText("SQLiteCloudRoot::CreateTables() - " + mConnectionString);
				this.LockDatabase();
				using (SQLiteConnection conn = this.Connect(mConnectionString, init))
				{
                    if (init)
					{
						using (SQLiteCommand currentCommand = conn.CreateCommand())
						{
							// auto_vacuum takes effect only when set before the first table
							// exists, which is why it runs ahead of CREATE TABLE on the init path.
							// locking_mode applies to this connection alone, which closes when the
							// using block ends.
							currentCommand.CommandText = "PRAGMA locking_mode = EXCLUSIVE";
							currentCommand.ExecuteNonQuery();
							currentCommand.CommandText = "PRAGMA auto_vacuum = 1";
							currentCommand.ExecuteNonQuery();
							mCount = -1; // Don't need to count events
						}
					}

                    

					using (SQLiteCommand currentCommand = conn.CreateCommand())
                    {
						currentCommand.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='message_queue' LIMIT 1";
						SQLiteDataReader row = currentCommand.ExecuteReader();
						if (!row.Read())
						{
							using (SQLiteCommand createCommand = conn.CreateCommand())
							{
								// This column order fixes the indexes 0–10 that every reader uses
								// with SELECT *, so adding or reordering a column shifts them.
								createCommand.CommandText = "CREATE TABLE [message_queue] ( [pcid] text, [cloudid] text, [name] text, [pcname] text, [type] integer, [size] integer, [starttime] integer, [endtime] integer, [files] integer, [folders] integer, [bytes] integer)";
								createCommand.ExecuteNonQuery();
                                mLog.LogText("SQLiteCloudRoot::CreateTables() - " + "Tables created for: " + Path.GetFileName(mDbPath));
							}
						}
					}
				}
			}
			catch (SQLiteException ex)
			{
				// Both handlers log and rethrow, and the finally still releases the mutex.
				mLog.LogError("### SQLiteCloudRoot::CreateTables() - " + "SQliteException - " + ex.Message);
				throw;
			}
			catch (Exception ex)
			{
				mLog.LogError("### SQLiteCloudRoot::CreateTables() - " + "Exception - " + ex.Message);
				throw;
			}
			finally
			{
				this.UnlockDatabase();
			}
		}
	}
}
