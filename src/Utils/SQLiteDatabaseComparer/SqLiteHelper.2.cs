using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public static class SqLiteHelper
    {
        /// <summary>
        /// The four values of the type column in sqlite_master; the comparer checks each of them in
        /// this order.
        /// </summary>
        public static IEnumerable<string> Types
        {
            get
            {
                yield return "table";
                yield return "index";
                yield return "trigger";
                yield return "view";
            }
        }

        public static IEnumerable<string> GetTables(SQLiteConnection conn, string dbName)
        {
            return EnumerateStructures(conn, dbName, "table");
        }

        /// <summary>
        /// Only type is bound as a parameter; dbName is written into the SQL text directly. No
        /// filter is applied, so internal entries listed in sqlite_master, such as sqlite_sequence,
        /// are included.
        /// </summary>
        public static IEnumerable<string> EnumerateStructures(SQLiteConnection conn, string dbName, string type)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"SELECT name FROM {dbName}.sqlite_master WHERE type = @type";
                cmd.Parameters.AddWithValue("@type", type);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetString(0);
                    }
                }
            }
        }

        public static string GetCurrentUserVersion(SQLiteConnection conn, string dbName)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA {dbName}.user_version";
                var result = cmd.ExecuteScalar();
                return result?.ToString();
            }
        }

        /// <summary>
        /// LIMIT 0 returns no rows but still exposes the result-set metadata. Each column is
        /// returned with the .NET type name the provider reports for it.
        /// </summary>
        public static IEnumerable<(string name, string type)> GetColumns(SQLiteConnection conn, string dbName, string tableName)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"SELECT * FROM {dbName}.{QuoteIdentifier(tableName)} LIMIT 0";
                using (var reader = cmd.ExecuteReader())
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        yield return (reader.GetName(i), reader.GetFieldType(i)?.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any inner quotes, so my"tab becomes
        /// "my""tab". A null name becomes an empty quoted identifier.
        /// </summary>
        internal static string QuoteIdentifier(string name)
        {
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
