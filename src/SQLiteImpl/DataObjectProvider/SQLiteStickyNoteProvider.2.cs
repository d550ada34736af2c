/*
 * Manages the sticky-note table's schema and contents. Construction creates the table, or upgrades
 * an older layout by adding missing columns, and two further methods either drop the table or
 * empty it. Column presence is judged by a case-insensitive search of the table's stored creation
 * statement.
 */
using System;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Properties;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    class SQLiteStickyNoteProvider : SQLiteDataObjectProvider, IStickyNoteProvider
    {
        /// <summary>
        /// A shared static name, so the schema methods and the TableName override refer to the same
        /// table.
        /// </summary>
        public static readonly String sTableName = "StickyNote";

        public SQLiteStickyNoteProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            // Runs on every construction, so the table exists with its current columns before any
            // other call.
            EnsureCreated();
        }

        #region implemenetation of IDataObjectProvider

        public override string TableName
        {
            get { return sTableName; }
        }

        #endregion

        #region implementation of IStickyNoteProvider

        public void EnsureCreated() {
            ExecuteCommandSync(conn => {
                if (conn == null)
                    return;
                // For an existing table, each of the three columns is added only when its name is
                // absent from the creation SQL, so running this again adds nothing.
                if (conn.IsTableExist(sTableName)) {
                    // add AuthorID if not exist
                    var sql = conn.GetCreationStatement(sTableName);
                    if (sql.IndexOf("AuthorID", StringComparison.OrdinalIgnoreCase) == -1) {
                        using (var command = conn.CreateCommand()) {
                            command.CommandText = "ALTER TABLE " + sTableName +
                                                  " ADD COLUMN AuthorID TEXT NULL";
                            command.ExecuteNonQuery();
                        }
                    }
                    if (sql.IndexOf("AuthorPersonID", StringComparison.OrdinalIgnoreCase) == -1) {
                        using (var command = conn.CreateCommand()) {
                            command.CommandText = "ALTER TABLE " + sTableName +
                                                  " ADD COLUMN AuthorPersonID INTEGER NULL";
                            command.ExecuteNonQuery();
                        }
                    }
                    if (sql.IndexOf("IsDeleted", StringComparison.OrdinalIgnoreCase) == -1) {
                        using (var command = conn.CreateCommand()) {
                            command.CommandText = "ALTER TABLE " + sTableName +
                                                  " ADD COLUMN IsDeleted BOOLEAN NOT NULL DEFAULT 0";
                            command.ExecuteNonQuery();
                        }
                    }
                } else {
                    using (var command = conn.CreateCommand()) {
                        // A missing table is created from the script in the resources rather than
                        // through the ALTER steps.
                        command.CommandText = Resources.StickyNote_CreateTable;
                        command.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>
        /// Drops the whole table, schema included. IF EXISTS makes this a no-op when the table is
        /// absent.
        /// </summary>
        public void RemoveTableIfExists()
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = "DROP TABLE IF EXISTS '" + sTableName + "'";
                    command.ExecuteNonQuery();
                }
            });
        }
        
        /// <summary>
        /// Empties the table but keeps its schema. It checks sqlite_master first, so a missing
        /// table is skipped instead of causing a failure.
        /// </summary>
        public void ClearTableIfExists()
        {
            var count = RunCountQueryWithAction("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=?", sTableName);
            if (count > 0)
            {
                ExecuteCommandSync(conn =>
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "DELETE FROM " + sTableName;
                        command.ExecuteNonQuery();
                    }
                });
            }
        }
        #endregion
    }
}
