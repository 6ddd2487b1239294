using System;
using BackupUtilities;
using System.Data;
using Alphaleonis.Win32.Filesystem;
using Finisar.SQLite;

namespace SqlItemQueue
{
    /// <summary>
    /// Shared base for a message_queue database file. Every public operation brackets its work with
    /// LockDatabase/UnlockDatabase, which do nothing here, so any mutual exclusion comes only from
    /// a subclass.
    /// </summary>
    public abstract class SQLiteDatabase : MarshalByRefObject
    {
        /// <summary>
        ///     Database Type
        /// </summary>
        protected SqlDatabaseType mDatabaseType;

        /// <summary>
        ///     path to database file
        /// </summary>
        protected string mDbPath;

        /// <summary>
        ///     connection string
        /// </summary>
        protected string mConnectionString;

        /// <summary>
        ///     our log file
        /// </summary>
        internal Logging mLog;

        /// <summary>
        ///     our count property
        /// </summary>
        protected int mCount = -1;

        /// <summary>
        ///     our total size property
        /// </summary>
        private long mTotalFileSize = -1;

        /// <summary>
        ///     Locks the database (MUST OVERRIDE METHOD)
        /// </summary>
        /// <param name="type"></param>
        protected virtual void LockDatabase(SqlDatabaseType type)
        {
        }

        /// <summary>
        ///     Locks the database (MUST OVERRIDE METHOD)
        /// </summary>
        protected virtual void LockDatabase()
        {
        }

        /// <summary>
        ///     Locks the database (MUST OVERRIDE METHOD)
        /// </summary>
        /// <param name="readOnly"></param>
        protected virtual void LockDatabase(bool readOnly)
        {
        }

        /// <summary>
        ///     Unlocks the database (MUST OVERRIDE METHOD)
        /// </summary>
        /// <param name="type"></param>
        protected virtual void UnlockDatabase(SqlDatabaseType type)
        {
        }

        /// <summary>
        ///     Unlocks the database (MUST OVERRIDE METHOD)
        /// </summary>
        protected virtual void UnlockDatabase()
        {
        }

        /// <summary>
        ///     Create database tables as required.
        /// </summary>
        /// <param name="init"></param>
        protected virtual void CreateTables(bool init)
        {
        }

        /// <summary>
        ///     Get database queue count.
        /// </summary>
        public int Count
        {
            get
            {
                // -1 means "not loaded yet". The value is cached after the first successful read
                // and is not refreshed here, so later inserts or deletes need mCount reset to -1
                // to be seen.
                if (mCount == -1)
                {
                    // The lock is taken inside try. If it throws, the finally block still calls
                    // UnlockDatabase on a lock that was never acquired.
                    LockDatabase();
                    try
                    {
                        using (SQLiteConnection conn = Connect(mConnectionString, false))
                        {
                            // DoGetCount returns -1 when the scalar is null. In that case the
                            // cache stays unloaded and the next call queries again.
                            mCount = (int)DoGetCount(conn);
                        } // Dispose of connection.
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                    finally
                    {
                        UnlockDatabase();
                    }
                }
                // Any failure is swallowed, so callers receive -1 rather than an exception.
                return mCount;
            }
        }

        /// <summary>
        ///     Get total queue size
        /// </summary>
        public long TotalFileSize
        {
            get
            {
                // Like mCount, -1 marks an unloaded value. CalculateTotalFileSize returns 0 on
                // failure, and that 0 is cached permanently.
                if (mTotalFileSize == -1)
                {
                    mTotalFileSize = CalculateTotalFileSize();
                }
                return mTotalFileSize;
            }
            set
            {
                // Setting -1 forces a recalculation on the next read. Any other value overrides
                // the database sum.
                mTotalFileSize = value;
            }
        }

        /// <summary>
        ///     Get queue count
        /// </summary>
        /// <returns></returns>
        public int GetCount()
        {
            if (mCount == -1)
            {
                try
                {
                    LockDatabase();
                    using (SQLiteConnection conn = Connect(mConnectionString, false))
                    {
                        mCount = (int)DoGetCount(conn);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
                finally
                {
                    UnlockDatabase();
                }
            }
            return mCount;
        }

        /// <summary>
        ///     Get total queue size in bytes
        /// </summary>
        /// <returns></returns>
        public ulong GetBytes()
        {
            // A negative value would wrap to a huge unsigned number. For example, -1 becomes
            // 18446744073709551615.
            return (ulong)TotalFileSize;
        }

        /// <summary>
        /// Returns null.
        /// </summary>
        /// <returns></returns>
        public Array Copy()
        {
            return null;
        }


        /// <summary>
        ///     Returns empty status
        /// </summary>
        /// <returns></returns>
        public bool IsEmpty()
        {
            // Rebuilds the connection string from mDbPath on every call. This is what sets
            // mConnectionString before Count, GetCount or CalculateTotalFileSize can use it.
            mConnectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                LockDatabase();
                using (SQLiteConnection conn = Connect(mConnectionString, false))
                {
                    // Unlike Count, this always re-queries and refreshes the cache.
                    mCount = (int)DoGetCount(conn);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                UnlockDatabase();
            }

            // On a failed query mCount keeps its previous value, and -1 reports "not empty".
            return (mCount == 0);
        }

        /// <summary>
        ///     Performs a database vacuum (cleanup)
        /// </summary>
        public void Cleanup()
        {
            // VACUUM rewrites the whole file and cannot run inside an open transaction.
            mConnectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                LockDatabase();
                using (SQLiteConnection conn = Connect(mConnectionString, false))
                {
                    DoCleanup(conn);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                UnlockDatabase();
            }
        }

        /// <summary>
        ///     Clears the queue; false when the rows could not be deleted
        /// </summary>
        public bool Clear()
        {
            // Clear deletes rows and, on success, resets mCount and mTotalFileSize to match the
            // empty queue.
            mConnectionString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);

            try
            {
                LockDatabase();
                using (SQLiteConnection conn = Connect(mConnectionString, false))
                {
                    DoClear(conn);
                    mCount = 0;
                    mTotalFileSize = 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                UnlockDatabase();
            }
            return true;
        }

        /// <summary>
        ///     Calculates the total size of all queued items
        /// </summary>
        /// <returns></returns>
        private long CalculateTotalFileSize()
        {
            long total = 0;

            try
            {
                LockDatabase();

                // lets do this manually/sql in order to prevent a million sql calls.
                using (SQLiteConnection conn = Connect(mConnectionString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // One aggregate query replaces a read per row. SUM over an empty table
                        // yields NULL, which is handled by the else branch.
                        cmd.CommandText = "SELECT sum(size) FROM message_queue";
                        object obj = cmd.ExecuteScalar();

                        // ExecuteScalar returns DBNull for an empty table, so that case is logged
                        // as an error and the total stays 0.
                        if (obj != null && obj != DBNull.Value)
                        {
                            // This direct unboxing cast assumes the provider returns the sum as a
                            // boxed long. Any other boxed type throws InvalidCastException, which
                            // is swallowed, so 0 is returned.
                            total = (long)obj;
                        }
                        else
                        {
                            Logging l = new Logging(Logging.LogFile.Server);
                            l.LogError("SQLiteDatabase::CalculateTotalFileSize() - Unable to retrieve total queue size.");
                        } // close if
                    } // Dispose of command.
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                UnlockDatabase();
            }

            return total;
        }

        /// <summary>
        ///     Returns the number of instances of a guid
        /// </summary>
        /// <returns></returns>
        public long GetCountForGuid(Guid setguid)
        {
            long total = 0;

            try
            {
                // This method builds its own connection string instead of relying on
                // mConnectionString, so it works before IsEmpty, Cleanup or Clear has run.
                string connString = string.Format("Data Source={0};Version=3;Synchronous=Off", mDbPath);
                LockDatabase();

                // lets do this manually/sql in order to prevent a million sql calls.
                using (SQLiteConnection conn = Connect(connString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = string.Format("SELECT COUNT(id) FROM message_queue WHERE setguid = @setguid");
                        // A parameterised value keeps the guid out of the SQL text. It only
                        // matches if the column stores guids in the same form the provider binds.
                        cmd.Parameters.Add("@setguid", setguid);

                        object obj = cmd.ExecuteScalar();

                        if (obj != null && obj != DBNull.Value)
                        {
                            total = (long)obj;
                        }
                        else
                        {
                            Logging l = new Logging(Logging.LogFile.Server);
                            l.LogError("SQLiteDatabase::GetCountForGuid() - Unable to retrieve total queue size.");
                        } // close if
                    } // Dispose of command.
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                UnlockDatabase();
            }

            return total;
        }

        /// <summary>
        ///     Returns the number of instances of a path
        /// </summary>
        /// <returns></returns>
        public long GetCountForPath(string path)
        {
            long total = 0;

            try
            {
                LockDatabase();

                // lets do this manually/sql in order to prevent a million sql calls.
                using (SQLiteConnection conn = Connect(mConnectionString, false))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(id) FROM message_queue where path = @path";
                        // A null path binds as NULL. Because "path = NULL" is never true, a null
                        // path counts 0 rows.
                        cmd.Parameters.Add("@path", path);
                        object obj = cmd.ExecuteScalar();

                        if (obj != null && obj != DBNull.Value)
                        {
                            total = (long)obj;
                        }
                        else
                        {
                            Logging l = new Logging(Logging.LogFile.Server);
                            l.LogError("SQLiteDatabase::CalculateTotalFileSize() - Unable to retrieve total queue size.");
                        } // close if
                    } // Dispose of command.
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                UnlockDatabase();
            }

            return total;
        }

        /// <summary>
        /// Clears the message_queue table.
        /// </summary>
        /// <param name="conn"></param>
        private void DoClear(SQLiteConnection conn)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // Only the rows are deleted, and the file keeps its size until Cleanup runs
                // VACUUM.
                cmd.CommandText = "DELETE FROM [message_queue]";
                cmd.ExecuteNonQuery();
            } // Dispose of command.
        }

        /// <summary>
        /// Performs a vacuum on the database.
        /// </summary>
        /// <param name="conn"></param>
        private void DoCleanup(SQLiteConnection conn)
        {
            Logging l = new Logging(Logging.LogFile.Server);
            l.LogText("SQLiteDatabase::DoCleanup() - Starting db vacuum on: " + Path.GetFileName(mDbPath));

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "VACUUM";
                cmd.ExecuteNonQuery();
            }

            l.LogText("SQLiteDatabase::DoCleanup() - db vacuum finished on: " + Path.GetFileName(mDbPath));
        }

        /// <summary>
        /// Performs a row count on the entire table.
        /// </summary>
        /// <returns></returns>
        private long DoGetCount(SQLiteConnection conn)
        {
            // -1 signals "no result" to callers, which treat it as an unloaded cache.
            long foo = -1;

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(id) FROM message_queue";
                object i = cmd.ExecuteScalar();
                if (i != null && i != DBNull.Value)
                {
                    foo = (long)i;
                }
            } // Dispose of command.

            return foo;
        }

        /// <summary>
        ///     connection helper method. local to current class.
        /// </summary>
        /// <param name="connString"></param>
        /// <param name="clean"></param>
        /// <returns></returns>
        public SQLiteConnection Connect(string connString, bool clean)
        {
            // The caller owns the returned open connection and must dispose it. Every caller here
            // wraps it in using.
            SQLiteConnection foo = new SQLiteConnection();

            // invoked by init server code, new instance of database and need to clean
            // existing database on restart.
            if (clean) connString += ";New=True";

            foo.ConnectionString = connString;
            try
            {
                foo.Open();
            }
            catch (Exception ex)
            {
                // The connection is closed before rethrowing so a half-opened handle is not
                // leaked. The original exception and stack trace are kept by the bare throw.
                foo.Close();
                Logging l = new Logging(Logging.LogFile.Server);
                l.LogError("SQLiteConnection::Connect #1 - Exception: " + ex.Message);
                throw;
            }

            // Guards against Open returning without error but leaving the connection unopened.
            if (foo.State != ConnectionState.Open)
            {
                Logging l = new Logging(Logging.LogFile.Server);
                l.LogError("### SQL:Connect failed #2");
                // The message includes the full connection string, including the database path.
                throw new DataException(string.Format("failed to connect to '{0}'", connString));
            }

            return foo;
        }
    }
}
