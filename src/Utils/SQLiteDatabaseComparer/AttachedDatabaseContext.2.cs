/*
 * Attaches a second SQLite database to an open connection under an alias for as long as the object
 * lives, and detaches it on Dispose. It is used in a using block so that queries inside it can
 * refer to tables as alias.table.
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
            _connection = connection;
            _alias = alias;

            AttachDatabase(pathToSecondDatabase, password);
        }

        private void AttachDatabase(string pathToSecondDatabase, string password)
        {
            using (var sqLiteCommand = _connection.CreateCommand())
            {
                // Path and password are placed inside single-quoted SQL literals, so EscapeLiteral
                // doubles any single quote in them (for example, O'Brien becomes O''Brien). The
                // alias is wrapped in brackets without escaping.
                sqLiteCommand.CommandText = $"ATTACH DATABASE '{EscapeLiteral(pathToSecondDatabase)}' AS [{_alias}] KEY '{EscapeLiteral(password)}'";
                sqLiteCommand.ExecuteNonQuery();
            }
        }

        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        private void DetachDatabase()
        {
            using (var sqLiteCommand = _connection.CreateCommand())
            {
                sqLiteCommand.CommandText = $"DETACH DATABASE [{_alias}]";
                sqLiteCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Issues DETACH on every call; it does not check whether the database was already
        /// detached.
        /// </summary>
        public void Dispose()
        {
            DetachDatabase();
        }
    }
}
