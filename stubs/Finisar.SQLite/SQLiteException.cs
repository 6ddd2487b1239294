// Stand-in for the Finisar.SQLite ADO.NET provider, handing on to Microsoft.Data.Sqlite.
// The error raised by the provider; it wraps the Microsoft.Data.Sqlite.SqliteException.
using System;

namespace Finisar.SQLite
{
    public class SQLiteException : Exception
    {
        public SQLiteException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
