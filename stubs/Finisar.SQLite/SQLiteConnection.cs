// Stand-in for the Finisar.SQLite ADO.NET provider, handing on to Microsoft.Data.Sqlite.
// Takes Finisar's connection string ("Data Source=<path>;Version=3;Synchronous=Off[;New=True]"):
// Data Source is passed on, Version is ignored, Synchronous is applied as a PRAGMA after each
// open, and New=True deletes the database file before opening. Pooling is off, so Close()
// closes the physical connection and releases the file, as with Finisar.
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Finisar.SQLite
{
    public class SQLiteConnection : IDisposable
    {
        private SqliteConnection inner;

        static SQLiteConnection()
        {
            // Loads the native e_sqlite3 library that SQLitePCLRaw ships beside the programs.
            SQLitePCL.Batteries_V2.Init();
        }

        public SQLiteConnection()
        {
            ConnectionString = "";
        }

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return inner == null ? ConnectionState.Closed : inner.State; }
        }

        internal SqliteConnection Inner
        {
            get
            {
                if (inner == null)
                    throw new InvalidOperationException("The connection is not open.");
                return inner;
            }
        }

        public void Open()
        {
            if (inner != null)
                throw new InvalidOperationException("The connection is already open.");

            string dataSource = null;
            string synchronous = null;
            bool createNew = false;
            foreach (string part in ConnectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0)
                    continue;
                string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                string value = part.Substring(eq + 1).Trim();
                if (key == "data source")
                    dataSource = value;
                else if (key == "synchronous")
                    synchronous = value;
                else if (key == "new")
                    createNew = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                // "Version" and anything else are ignored.
            }
            if (string.IsNullOrEmpty(dataSource))
                throw new ArgumentException("The connection string has no Data Source.");

            // No pooling: closing a connection releases its file, as the callers expect of a
            // connection that set "PRAGMA locking_mode = EXCLUSIVE".
            string target = new SqliteConnectionStringBuilder { DataSource = dataSource, Pooling = false }.ToString();
            if (createNew)
            {
                foreach (string suffix in new[] { "", "-journal", "-wal", "-shm" })
                {
                    if (File.Exists(dataSource + suffix))
                        File.Delete(dataSource + suffix);
                }
            }

            SqliteConnection connection = new SqliteConnection(target);
            try
            {
                connection.Open();
                // Finisar did not wait on a locked database: fail at once with "database is
                // locked" instead of Microsoft.Data.Sqlite's 30 second busy timeout.
                Pragma(connection, "busy_timeout=0");
                if (!string.IsNullOrEmpty(synchronous) && IsWord(synchronous))
                    Pragma(connection, "synchronous=" + synchronous.ToUpperInvariant());
            }
            catch (SqliteException ex)
            {
                connection.Dispose();
                throw new SQLiteException(ex.Message, ex);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            inner = connection;
        }

        public void Close()
        {
            if (inner != null)
            {
                inner.Dispose();
                inner = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public SQLiteCommand CreateCommand()
        {
            return new SQLiteCommand(this);
        }

        private static void Pragma(SqliteConnection connection, string pragma)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA " + pragma;
                command.CommandTimeout = SQLiteCommand.NoBusyRetry;
                command.ExecuteNonQuery();
            }
        }

        private static bool IsWord(string value)
        {
            foreach (char c in value)
            {
                if (!char.IsLetterOrDigit(c))
                    return false;
            }
            return true;
        }
    }
}
