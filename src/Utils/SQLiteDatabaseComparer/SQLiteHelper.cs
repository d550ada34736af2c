/*
 * Reads the schema object names, user version and column names and types of an SQLite database,
 * which dbName selects. The enumerating methods are lazy: the command and reader open only when
 * iteration starts and stay open until it ends, so results must be used while the connection is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public static class SqLiteHelper
    {
        /// <summary>
        /// The four sqlite_master object types, always in this order.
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

        public static IEnumerable<string> EnumerateStructures(SQLiteConnection conn, string dbName,
            string type)
        {
            using (var cmd = conn.CreateCommand())
            {
                // dbName goes into the SQL text as it stands, so it must be a plain schema name
                // such as main. Only the type is bound as a parameter.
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
                // The user_version integer comes back as its string form, or as null if the query
                // returned nothing.
                return cmd.ExecuteScalar()?.ToString();
            }
        }

        public static IEnumerable<(string Name, string Type)> GetColumns(SQLiteConnection conn, string dbName,
            string tableName)
        {
            using (var cmd = conn.CreateCommand())
            {
                // LIMIT 0 reads no rows, yet the reader still exposes column names and types.
                // Doubling the quotes lets any table name be quoted.
                cmd.CommandText = $"SELECT * FROM {dbName}.\"{tableName.Replace("\"", "\"\"")}\" LIMIT 0";
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // The type is the .NET type the provider maps the column to, such as
                        // System.Int64, not the declared SQL type.
                        yield return (reader.GetName(i), reader.GetFieldType(i)?.ToString());
                    }
                }
            }
        }
    }
}
