using System;
using System.Data;
using System.Linq;
using FTM.Data.DF.Utils;

namespace System.Data.SQLite {
    /// <summary>
    /// Database helper class
    /// Extends existent SQLiteConnection class!
    /// </summary>
    public static class SQLiteConnectionExtensions {
        /// <summary>
        /// Is Table Exist in the databse
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tableName"></param>
        /// <param name="checkingTempTable">use this parameter if you need to check the temporary table</param>
        /// <returns></returns>
        public static bool IsTableExist(this SQLiteConnection conn, string tableName, bool checkingTempTable = false) {
            const string MainTablesPrefix = "main";
            const string TempTablesPrefix = "temp";
            var prefix = checkingTempTable ? TempTablesPrefix : MainTablesPrefix;
            // The schema prefix is interpolated because it cannot be a parameter; it is only ever
            // one of the two constants above. The name is compared lower-cased on both sides, so
            // the check ignores case.
            using (var cmd = new SQLiteCommand($"SELECT name FROM {prefix}.sqlite_master WHERE type='table' AND lower(name)=@tableName", conn)) {
                cmd.Parameters.AddWithValue("@tableName", tableName.ToLowerInvariant());
                // ExecuteScalar returns null when no row matches, so a non-null result means the
                // table exists.
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Gets count of records in the specified table.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tableName"></param>
        /// <returns>Records count or 0 if error.</returns>
        public static long GetRecordsCount(this SQLiteConnection conn, string tableName) {
            using (var cmd = conn.CreateCommand()) {
                // The table name is concatenated into the SQL, so it must already be a valid
                // identifier; it cannot be bound as a parameter.
                cmd.CommandText = "SELECT COUNT(*) FROM " + tableName;
                // Conversion errors are swallowed, so a result that will not convert yields 0.
                // Errors from the query itself are not caught here and still propagate.
                var result = cmd.ExecuteScalar(CommandBehavior.SingleRow);
                try {
                    return result.ToInt64();
                } catch (Exception) { }
            }
            return 0;
        }

        /// <summary>
        /// Enables/disables foreign key constraints by executing PRAGMA command.
        /// </summary>
        public static void SetForeignKeyConstraintsEnabled(this SQLiteConnection conn, bool isEnabled) {
            using (var cmd = conn.CreateCommand()) {
                cmd.CommandText = "PRAGMA foreign_keys = " + (isEnabled ? "ON" : "OFF");
                cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Checks if foreign key constraints are enabled.
        /// </summary>
        /// <returns>True or False if result is returned, null otherwise.</returns>
        public static bool? IsForeignKeyConstraintsEnabled(this SQLiteConnection conn) {
            using (var cmd = conn.CreateCommand()) {
                cmd.CommandText = "PRAGMA foreign_keys";
                var result = cmd.ExecuteScalar();
                bool? isEnabled = null;
                try {
                    var intValue = result.ToNInt64();
                    if (intValue == 0)
                        isEnabled = false;
                    else if (intValue > 0)
                        isEnabled = true;
                } catch {
                    // Do nothing here.
                }
                return isEnabled;
            }
        }
    }

    /// <summary>
    /// Returns null both for DBNull and for any value that is not a string, because "as" never
    /// throws.
    /// </summary>
    public static class StringUnboxing {
        public static string GetStringOrNull(this SQLiteDataReader reader, int i) {
            return reader.GetValue(i) as string;
        }
    }

    public static class DbHelper {
        public static void BindFunction(this SQLiteConnection connection, SQLiteFunction function) {
            // Only the first attribute found is used; inherited attributes count, since inherit is
            // true.
            var attrs = function.GetType().GetCustomAttributes(typeof(SQLiteFunctionAttribute), true).Cast<SQLiteFunctionAttribute>().ToArray();
            if (attrs.Length == 0)
                throw new InvalidOperationException($"SQLiteFunction doesn't have SQLiteFunctionAttribute");

            connection.BindFunction(attrs[0], function);
        }
    }
}
