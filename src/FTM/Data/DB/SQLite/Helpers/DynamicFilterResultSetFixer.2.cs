/*
 * Runs a caller-supplied SQL script against the database only when the DynamicFilterResultSet
 * table reports at least one foreign key, inside the caller's transaction.
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite.Helpers
{
    class DynamicFilterResultSetFixer
    {
        public static void FixDynamicFilterResultSet(SQLiteTransaction transaction, SQLiteConnection connection, string fixerScript)
        {
            if (CheckTableHasForeignKey(connection, "DynamicFilterResultSet"))
            {
                using (var command = connection.CreateCommand())
                {
                    // The command joins the caller's transaction, so commit or rollback is left to
                    // the caller.
                    command.Transaction = transaction;
                    command.CommandText = fixerScript;
                    command.ExecuteNonQuery();
                }
            }
        }
        
        public static bool CheckTableHasForeignKey(SQLiteConnection connection, string tableName)
        {
            bool isTableContainsFK = false;

            // Any failure, including a null connection, is swallowed and reported as no foreign
            // key, which makes the fixer do nothing.
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"PRAGMA foreign_key_list('{tableName?.Replace("'", "''")}')";
                    var dr = command.ExecuteScalar();
                    if (dr != null && DBNull.Value != dr)
                    {
                        isTableContainsFK = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return isTableContainsFK;
        }
    }
}
