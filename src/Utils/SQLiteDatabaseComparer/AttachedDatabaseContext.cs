/*
 * Attaches a second SQLite database file to an already open connection under an alias, so
 * statements on that connection can name both databases, and detaches it again on Dispose. The
 * connection is not opened or closed here, so it must stay open until Dispose runs.
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public sealed class AttachedDatabaseContext : IDisposable
    {
        private readonly SQLiteConnection _connection;
        private readonly string _alias;

        public AttachedDatabaseContext(SQLiteConnection connection, string pathToSecondDatabase, string password, string alias = "COMPARE_DB")
        {
            this._connection = connection;
            this._alias = alias;
            // Attaching runs inside the constructor, so a failed ATTACH throws before any instance
            // exists and no detach is attempted.
            AttachDatabase(pathToSecondDatabase, password);
        }

        private void AttachDatabase(string pathToSecondDatabase, string password)
        {
            using (SQLiteCommand cmd = _connection.CreateCommand())
            {
                // An alias cannot be bound as a parameter, so it is placed in brackets in the
                // text, while the path and key are bound; a null path or password is sent as an
                // empty string.
                cmd.CommandText = "ATTACH DATABASE @path AS [" + _alias + "] KEY @key";
                cmd.Parameters.AddWithValue("@path", pathToSecondDatabase ?? string.Empty);
                cmd.Parameters.AddWithValue("@key", password ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        private void DetachDatabase()
        {
            using (SQLiteCommand cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "DETACH DATABASE [" + _alias + "]";
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            DetachDatabase();
        }
    }
}
