// Stand-in for the Finisar.SQLite ADO.NET provider, handing on to Microsoft.Data.Sqlite.
// Each Execute* call runs a fresh Microsoft.Data.Sqlite command built from CommandText and
// Parameters, so a command can be run again while a reader it returned earlier is still open
// (for example an INSERT and then "SELECT LAST_INSERT_ROWID()" on the same command). Readers
// still open are closed when the command is disposed.
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Finisar.SQLite
{
    public class SQLiteCommand : IDisposable
    {
        // Finisar did not wait on a locked database, and neither does this: a negative timeout
        // makes Microsoft.Data.Sqlite give up at the first SQLITE_BUSY instead of retrying until
        // the command timeout (0 would mean "retry forever").
        internal const int NoBusyRetry = -1;

        private readonly SQLiteConnection connection;
        private readonly List<SQLiteDataReader> readers = new List<SQLiteDataReader>();

        internal SQLiteCommand(SQLiteConnection connection)
        {
            this.connection = connection;
            Parameters = new SQLiteParameterCollection();
        }

        public string CommandText { get; set; }

        public SQLiteParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Build())
            {
                try
                {
                    return command.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    throw new SQLiteException(ex.Message, ex);
                }
            }
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand command = Build())
            {
                try
                {
                    return command.ExecuteScalar();
                }
                catch (SqliteException ex)
                {
                    throw new SQLiteException(ex.Message, ex);
                }
            }
        }

        public SQLiteDataReader ExecuteReader()
        {
            SqliteCommand command = Build();
            try
            {
                SQLiteDataReader reader = new SQLiteDataReader(command, command.ExecuteReader());
                readers.Add(reader);
                return reader;
            }
            catch (SqliteException ex)
            {
                command.Dispose();
                throw new SQLiteException(ex.Message, ex);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            foreach (SQLiteDataReader reader in readers)
                reader.Dispose();
            readers.Clear();
        }

        private SqliteCommand Build()
        {
            SqliteCommand command = connection.Inner.CreateCommand();
            command.CommandText = CommandText;
            command.CommandTimeout = NoBusyRetry;
            foreach (KeyValuePair<string, object> parameter in Parameters.Items)
            {
                object value = parameter.Value;
                if (value == null)
                    value = DBNull.Value;
                else if (value is Guid)
                    value = value.ToString();   // stored as text, read back with GetString
                command.Parameters.AddWithValue(parameter.Key, value);
            }
            return command;
        }
    }

    public class SQLiteParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

        internal SQLiteParameterCollection()
        {
        }

        // The name may carry its '@', ':' or '$' prefix or leave it off.
        public void Add(string parameterName, object value)
        {
            Items.Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }
}
