/*
 * Keeps backup-root records in one SQLite table, message_queue, whose eleven columns are read back
 * by position, from 0 (pcid) to 10 (bytes), in the order CREATE TABLE declares them. Writes go
 * through AccessDatabase, which takes a static mutex, opens a fresh connection and either deletes
 * by cloud id or inserts and returns the new rowid. Each read method opens its own connection,
 * logs and swallows exceptions, and returns whatever it gathered. GetSqlItem hands each matching
 * row to mCallback, which must be set before the call or nothing is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Alphaleonis.Win32.Filesystem;
using Finisar.SQLite;

namespace SqlItemQueue
{
	public class SQLiteCloudRoot : SQLiteDatabase
	{
		/// <summary>
		/// Public field; GetSqlItem reads nothing while it is null and ignores the int that each
		/// call returns.
		/// </summary>
		public SQLiteCloudRoot.MessageCallback mCallback;

		public SQLiteCloudRoot(string databasePath, Logging log)
		{
			mLog = log;
			mDbPath = databasePath;

			if (!File.Exists(mDbPath))
				CreateTables(true);
		}

		void DoRemove(SQLiteConnection conn, SQLiteCloudRootItem msg)
		{
			using (SQLiteCommand cmd = conn.CreateCommand())
			{
				// A null msg drops the WHERE clause so every row is deleted; otherwise all rows
				// sharing that cloud id go, since the column has no unique constraint.
				cmd.CommandText = "DELETE FROM message_queue" + (msg == null ? string.Empty : " WHERE cloudid = @cloudid");
				if (msg != null)
					cmd.Parameters.Add("@cloudid", msg.CloudId);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The insert and the rowid query must share one connection because last_insert_rowid is
		/// tracked per connection.
		/// </summary>
		int DoEnqueue(SQLiteConnection conn, SQLiteCloudRootItem msg)
		{
			int ret = -1;

			using (SQLiteCommand cmd = conn.CreateCommand())
			{
				// The parameter order matches the column order that the readers below index by
				// position.
				cmd.CommandText = "INSERT INTO message_queue (pcid, cloudid, name, pcname, type, size, starttime, endtime, files, folders, bytes) values (@pcid, @cloudid, @name, @pcname, @type, @size, @start, @end, @files, @folders, @bytes)";
				cmd.Parameters.Add("@pcid", msg.ComputerId);
				cmd.Parameters.Add("@cloudid", msg.CloudId);
				cmd.Parameters.Add("@name", msg.FileName);
				cmd.Parameters.Add("@pcname", msg.PcName);
				cmd.Parameters.Add("@type", msg.Type);
				cmd.Parameters.Add("@size", msg.FileSize);
				cmd.Parameters.Add("@start", msg.StartTime);
				cmd.Parameters.Add("@end", msg.EndTime);
				cmd.Parameters.Add("@files", msg.FileCount);
				cmd.Parameters.Add("@folders", msg.FolderCount);
				cmd.Parameters.Add("@bytes", msg.TotalBytes);

				cmd.ExecuteNonQuery();

				// Fetch auto increment id
				cmd.CommandText = "SELECT LAST_INSERT_ROWID() FROM message_queue";

				SQLiteDataReader reader = cmd.ExecuteReader();
				reader.Read();
				// The rowid is read as a 32-bit value, so the returned id is an int.
				ret = reader.GetInt32(0);
			}

			return ret;
		}

		/// <summary>
		/// Collects the distinct values of column 0 in first-seen order; on an exception it returns
		/// the partial list gathered so far.
		/// </summary>
		public List<string> GetRootPcs()
		{
			List<string> pcs = new List<string>();
			string connectString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
			try
			{
				using (SQLiteConnection conn = Connect(connectString))
				{
					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = "SELECT * FROM message_queue";
						IDataReader reader = cmd.ExecuteReader();
						while (reader.Read())
						{
							string pcID = reader.GetString(0);
							if (!pcs.Contains(pcID))
								pcs.Add(pcID);
						}
					}
				}
			}
			catch (Exception ex)
			{
				mLog.LogError("GetRootItems: Exception: " + ex.Message);
			}
			return pcs;
		}

		/// <summary>
		/// No ORDER BY, so the rows come back in whatever order SQLite scans them.
		/// </summary>
		public List<SQLiteCloudRootItem> GetRootBackupItems(string pcid)
		{
			List<SQLiteCloudRootItem> result = new List<SQLiteCloudRootItem>();

			string connectString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
			try
			{
				using (SQLiteConnection conn = Connect(connectString))
				{
					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = "SELECT * FROM message_queue WHERE pcid = @pcid";
						cmd.Parameters.Add("@pcid", pcid);

						IDataReader reader = cmd.ExecuteReader();
						while (reader.Read())
						{
							SQLiteCloudRootItem rootItem = new SQLiteCloudRootItem();
							rootItem = new SQLiteCloudRootItem();
							rootItem.ComputerId = reader.GetString(0);
							rootItem.CloudId = reader.GetString(1);
							rootItem.FileName = reader.GetString(2);
							rootItem.PcName = reader.GetString(3);
							// Stored values are read signed and cast to unsigned, so a stored -1
							// in size becomes 18446744073709551615.
							rootItem.Type = (ushort)reader.GetInt16(4);
							rootItem.FileSize = (ulong)reader.GetInt64(5);
							rootItem.StartTime = (ulong)reader.GetInt64(6);
							rootItem.EndTime = (ulong)reader.GetInt64(7);
							rootItem.FileCount = (uint)reader.GetInt32(8);
							rootItem.FolderCount = (uint)reader.GetInt32(9);
							rootItem.TotalBytes = (ulong)reader.GetInt64(10);

							result.Add(rootItem);
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Runtime.InteropServices.Marshal.GetHRForException(ex);
				mLog.LogError("GetRootItems: Exception: " + ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Streams the records of the given parent computer and type to mCallback in rowid order and
		/// counts them in fileCount. Returns 0 on success or when no callback is set, otherwise the
		/// exception's HRESULT.
		/// </summary>
		public int GetSqlItem(string parent, UInt16 type, DatabaseQueryOrder orderBy, ref int fileCount)
		{
			if (mCallback == null)
				return 0;

			SQLiteCloudRootItem item = null;
			int ret = 0;
			fileCount = 0;
			string connectString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
			try
			{
				using (SQLiteConnection conn = Connect(connectString))
				{
					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						// Only Descending gives "desc"; any other orderBy value sorts ascending.
						// The direction is concatenated, while the values are bound as parameters.
						cmd.CommandText = "SELECT * FROM message_queue WHERE pcid = @parent AND type = @type ORDER BY rowid " + ((orderBy == DatabaseQueryOrder.Descending) ? "desc" : "asc");
						cmd.Parameters.Add("@parent", parent);
						cmd.Parameters.Add("@type", type);
						IDataReader reader = cmd.ExecuteReader();
						while (reader.Read())
						{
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
							item.TotalBytes = (ulong)reader.GetInt64(10);

							// Invoke calback if provided
							mCallback(item);
							// After an exception, fileCount holds the rows delivered before the
							// failure, and ret is nonzero.
							fileCount++;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Returns the exception's HRESULT so callers can tell a failure from the 0 of
				// success.
				ret = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
				mLog.LogError("GetSqlItem: Exception error=" + ex.Message);
			}

			return ret;
		}

		/// <summary>
		/// Filters on type 1 and the given cloud id and returns the size of the last row read.
		/// Returns 0 when nothing matches.
		/// </summary>
		public UInt64 GetSqlCloudFileSize(string id)
		{
			UInt64 fileSize = 0;

			UInt16 type = 1;
			string connectString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
			try
			{
				using (SQLiteConnection conn = Connect(connectString))
				{
					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = "SELECT * FROM message_queue WHERE type = @type AND cloudid = @cloudid";
						cmd.Parameters.Add("@type", type);
						cmd.Parameters.Add("@cloudid", id);
						IDataReader reader = cmd.ExecuteReader();
						// When several rows match, the last one read wins, and without ORDER BY
						// which row that is depends on the scan order.
						while (reader.Read())
						{
							fileSize = (ulong)reader.GetInt64(5);
						}
					}
				}
			}
			catch (Exception ex)
			{
				mLog.LogError("GetSqlCloudFileSize : Unable to retrieve record id= " + id + " - Exception: " + ex.Message);
			}
			return fileSize;
		}

		/// <summary>
		/// Static, so every instance in the process shares one lock over writes and table
		/// creation. Reads do not take it.
		/// </summary>
		static System.Threading.Mutex mLockStats = new System.Threading.Mutex();
		/// <summary>
		/// Signature that mCallback must match; it receives one freshly built item per row.
		/// </summary>
		public delegate int MessageCallback(SQLiteCloudRootItem msg);

		/// <summary>
		/// Without an item: DatabaseRemove removes every record.
		/// </summary>
		public int AccessDatabase(DatabaseAccessType type)
		{
			return AccessDatabase(null, type);
		}

		/// <summary>
		/// Removes the record with msg's cloud id (every record when msg is null) for
		/// DatabaseRemove, and inserts msg for any other type. Returns the new rowid, or -1.
		/// </summary>
		public int AccessDatabase(SQLiteCloudRootItem msg, DatabaseAccessType type)
		{
			// Stays -1 for removes and for failed inserts, so -1 alone does not tell them apart.
			int ret = -1;
			string connectString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
			try
			{
				// A Mutex is owned by the thread that waits on it, so taking and releasing it
				// within this one method keeps ReleaseMutex on the owning thread; finally releases
				// it even when the insert throws.
				LockDatabase();
				using (SQLiteConnection conn = Connect(connectString))
				{
					if (type == DatabaseAccessType.DatabaseRemove)
						DoRemove(conn, msg);
					else
						ret = DoEnqueue(conn, msg);
				}
			}
			catch (Exception ex)
			{
				mLog.LogError("AccessDatabase - Add Error Queue Exception: " + ex.Message);
			}
			finally
			{
				UnlockDatabase();
			}

			return ret;
		}

		protected override void LockDatabase()
		{
			// Blocks the calling thread until the mutex is free; the owning thread can wait again
			// without deadlocking.
			mLockStats.WaitOne();
		}

		protected override void UnlockDatabase()
		{
			// Throws if the calling thread does not own the mutex, so each release must pair with
			// a WaitOne on the same thread.
			mLockStats.ReleaseMutex();
		}

		protected override void CreateTables(bool init)
		{
			// Unlike the other methods, which build a local string, this stores the connection
			// string in the inherited field.
			mConnectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

			try
			{
				mLog.LogText("SQLiteCloudRoot::CreateTables() - " + mConnectionString);

				LockDatabase();
				using (SQLiteConnection conn = Connect(mConnectionString, init))
				{
					if (init)
					{
						using (SQLiteCommand cmd = conn.CreateCommand())
						{
							cmd.CommandText = "PRAGMA locking_mode = EXCLUSIVE";
							cmd.ExecuteNonQuery();

							cmd.CommandText = "PRAGMA auto_vacuum = 1";
							cmd.ExecuteNonQuery();

							mCount = -1;
						}
					}

					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						// Checking sqlite_master keeps an existing table from being created twice
						// when init is false or the table is already there.
						cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='message_queue' LIMIT 1";
						SQLiteDataReader result = cmd.ExecuteReader();
						if (result.Read() == false)
						{
							using (SQLiteCommand cmd2 = conn.CreateCommand())
							{
                                cmd2.CommandText = "CREATE TABLE [message_queue] ( " +
													"[pcid] text, " +
													"[cloudid] text, " +
													"[name] text, " +
													"[pcname] text, " +
													"[type] integer, " +
													"[size] integer, " +
													"[starttime] integer, " +
													"[endtime] integer, " +
													"[files] integer, " +
													"[folders] integer, " +
													"[bytes] integer)";
								cmd2.ExecuteNonQuery();
								mLog.LogText("SQLiteCloudRoot::CreateTables() - Tables created for: " + Path.GetFileName(mDbPath));
							}
						}
					}
				}
			}
			catch (SQLiteException ex)
			{
				mLog.LogError("### SQLiteCloudRoot::CreateTables() - SQliteException - " + ex.Message);
				// Both handlers rethrow after logging, so the constructor fails on any error, and
				// finally still releases the mutex.
				throw;
			}
			catch (Exception ex) 
			{
				mLog.LogError("### SQLiteCloudRoot::CreateTables() - Exception - " + ex.Message);
				throw;
			}
			finally
			{
				UnlockDatabase();
			}
		}
	}
}
