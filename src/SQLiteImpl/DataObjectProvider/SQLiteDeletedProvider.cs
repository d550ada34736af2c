/*
 * Keeps a SQLite log of deleted items in a "Deleted" table and its "Deleted_Detail" companion,
 * each row tied to an item by an ItemID and TableID pair. Reads call Commit or DoCommitIfRequired
 * before they query. Changing the DeleteDate default rebuilds the table from a resource script
 * inside one transaction, removing its triggers first and adding them back afterwards, together
 * with journal tracking when the journal is allowed. Removing by pair or by log row ID clears
 * matching rows in both tables.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Properties;
using FTM.Data.DF.Utils;
using FTM.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Threading;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteDeletedProvider : SQLiteDataObjectProvider, IDeletedProvider, ISlimDataObjectProvider
    {
        /// <summary>
        /// Unix epoch in UTC, returned by GetLatestChangeDate when there is no connection or no
        /// DeleteDate value.
        /// </summary>
        private readonly DateTime _default19700101 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public SQLiteDeletedProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
        }

        public override bool IsIDAvailable {
            get { return false; }
        }

        public override string TableName {
            get { return "Deleted"; }
        }

        private string TableName_Detail {
            get { return "Deleted_Detail"; }
        }

        protected override IDictionary<string, object> DefaultValues() {
            return new Dictionary<string, object> { { "ItemID", 0 }, { "TableID", 0 } };
        }

        /// <summary>
        /// Takes MAX(DeleteDate) over the whole table. On an empty table MAX yields NULL, IsDBNull
        /// catches it, and the result stays at 1970-01-01 UTC.
        /// </summary>
        public override DateTime GetLatestChangeDate() {
            DateTime minUpdateTime = _default19700101;

            ExecuteCommandSync(conn => {
                if (conn == null) {
                    return;
                }

                // Runs before the MAX query on the same connection, so the read comes after any
                // commit the base class still needs.
                DoCommitIfRequired(conn);

                var sql = string.Format("SELECT MAX({0}) FROM {1}", "DeleteDate", TableName);
                using (var command = GetSQLiteCommand(sql)) {
                    using (var reader = command.Object.ExecuteReader()) {
                        if (reader.Read() && !reader.IsDBNull(0)) {
                            minUpdateTime = reader.GetDateTime(0);
                        }
                    }
                }
            });

            return minUpdateTime;
        }

        /// <summary>
        /// Always throws, whatever the state of the provider.
        /// </summary>
        public override void UseCustomObjectIDManagment() {
            throw new ApplicationException("UseCustomObjectIDManagment is not applicable for Deleted");
        }

        #region IDeletedProvider Members

        /// <summary>
        /// The whereClause text is placed verbatim after WHERE, and parameters are handed on to
        /// RunQueryWithAction with the SQL. A null or empty clause selects every row. The action is
        /// called once per row read.
        /// </summary>
        public void FilterAndProcessDeletes(Action<long, int> action, string whereClause,
                                            params object[] parameters) {
            Commit();

            string sql = null;
            if (string.IsNullOrEmpty(whereClause)) {
                sql = string.Format("SELECT ItemID, TableID FROM {0}", TableName);
            }
            else {
                sql = string.Format("SELECT ItemID, TableID FROM {0} WHERE {1}", TableName, whereClause);
            }

            // Column indexes follow the SELECT list: 0 is ItemID, read as Int64, and 1 is TableID,
            // read as Int32.
            Action<SQLiteDataReader> actionOnReader = sqReader => { action(sqReader.GetInt64(0), sqReader.GetInt32(1)); };
            RunQueryWithAction(actionOnReader, sql, CancellationToken.None, parameters);
        }

        /// <summary>
        /// The date is written in round-trip "o" format into the resource's format slot. For
        /// example, the UTC epoch becomes 1970-01-01T00:00:00.0000000Z.
        /// </summary>
        public void SetCustomDefaultDateTimeForDeleteDate(DateTime defaultDateTime) {
            ExecuteCommandSync(conn => {
                if (conn == null) {
                    return;
                }

                // The triggers are dropped before the table script runs and added back after it,
                // all in one transaction. If any step throws, Commit is skipped and disposing the
                // transaction rolls everything back, leaving the old table and triggers in place.
                using (var transaction = conn.BeginTransaction()) {
                    RemoveDeleteTableTriggers(conn);

                    using (var command = new SQLiteCommand(conn)) {
                        command.CommandText = string.Format(Resources.SQLite_CreateDeleteTable_CustomTime,
                                                            defaultDateTime.ToString("o"));
                        command.ExecuteNonQuery();
                    }

                    AddDeleteTableTriggers(conn);
                    transaction.Commit();
                }


            });
        }

        private void AddDeleteTableTriggers(SQLiteConnection conn) {
            using (var command = new SQLiteCommand(conn)) {
                command.CommandText = Resources.SQLite_AddDeleteTableTriggers;
                command.ExecuteNonQuery();
            }

            // Journal tracking for these triggers is created only when IsJournalAllowed reports
            // true, matching the drop in RemoveDeleteTableTriggers.
            if (IsJournalAllowed()) {
                DatabaseManager.JournalProvider.CreateTrackingForDeletedTableTriggers();
            }
        }

        private void RemoveDeleteTableTriggers(SQLiteConnection conn) {
            using (var command = new SQLiteCommand(conn)) {
                command.CommandText = Resources.SQLite_RemoveDeleteTableTriggers;
                command.ExecuteNonQuery();
            }

            if (IsJournalAllowed()) {
                DatabaseManager.JournalProvider.DropTrackingForDeletedTableTriggers();
            }
        }

        /// <summary>
        /// Puts back the table definition from SQLite_CreateDeleteTable, in the same drop, rebuild
        /// and re-add order as SetCustomDefaultDateTimeForDeleteDate.
        /// </summary>
        public void ResetCustomDefaultDateTimeForDeleteDate() {
            ExecuteCommandSync(conn => {
                if (conn == null) {
                    return;
                }

                using (var transaction = conn.BeginTransaction()) {
                    RemoveDeleteTableTriggers(conn);
                    using (var command = new SQLiteCommand(conn)) {
                        command.CommandText = Resources.SQLite_CreateDeleteTable;
                        command.ExecuteNonQuery();
                    }

                    AddDeleteTableTriggers(conn);
                    transaction.Commit();
                }
            });
        }

        #endregion

        #region ISlimDataObjectProvider Members

        /// <summary>
        /// Both keys are checked before the database is touched. A null map throws
        /// NullReferenceException, and a missing key throws KeyNotFoundException.
        /// </summary>
        void ISlimDataObjectProvider.RemoveObject(IDictionary<string, object> content) {
            if (content == null) {
                throw new NullReferenceException("content parameter is null");
            }

            object targetId;
            if (!content.TryGetValue("ItemID", out targetId)) {
                throw new KeyNotFoundException("'ItemId' field is absent");
            }

            object targetTableId;
            if (!content.TryGetValue("TableID", out targetTableId)) {
                throw new KeyNotFoundException("'TableID' field is absent");
            }

            ExecuteCommandSync(conn => {
                if (conn == null) {
                    return;
                }

                // ToInt64 runs inside the callback, so a value that cannot be converted fails only
                // once a connection exists.
                var target = targetId.ToInt64();
                var targetTable = targetTableId.ToInt64();

                using (var command =
                    GetSQLiteCommand("DELETE FROM " + TableName + " WHERE ItemID = ? AND TableID = ?")) {
                    command.Object.Parameters.Add(new SQLiteParameter() {Value = target});
                    command.Object.Parameters.Add(new SQLiteParameter() {Value = targetTable});
                    command.Object.ExecuteNonQuery();
                }

                // The same pair is removed from the detail table as well, so no detail rows are
                // left for an item whose log row is gone.
                using (var command =
                    GetSQLiteCommand("DELETE FROM " + TableName_Detail + " WHERE ItemID = ? AND TableID = ?")) {
                    command.Object.Parameters.Add(new SQLiteParameter() {Value = target});
                    command.Object.Parameters.Add(new SQLiteParameter() {Value = targetTable});
                    command.Object.ExecuteNonQuery();
                }
            });
        }

        #endregion

        /// <summary>
        /// Reads ItemDetail for the pair, binding deletedItemId and itemType to the two
        /// placeholders in that order. Each row read overwrites title, so with several matches the
        /// last one wins. No match, or a NULL value, gives an empty string.
        /// </summary>
        public string GetTitleFromDeletedItem(string deletedItemId, int itemType) {
            string title = string.Empty;

            this.Commit();

            string sql = string.Format("SELECT ItemDetail FROM {0} WHERE ItemID = ? AND TableID = ?",
                                       TableName_Detail);

            Action<SQLiteDataReader> tempAction = delegate (SQLiteDataReader sqReader) {
                title = !sqReader.IsDBNull(0)
                ? sqReader.GetString(0)
                : string.Empty;
            };
            RunQueryWithAction(tempAction, sql, CancellationToken.None, deletedItemId, itemType);
            return title;
        }

        /// <summary>
        /// Removes the log row by ID, and the detail rows of the same item (ItemID and TableID)
        /// first, while the log row still names it.
        /// </summary>
        protected override void RemoveObjectProtected(long objectID) {
            // The row-value IN comparison matches every detail row whose ItemID and TableID pair
            // equals that of the log row with this ID. An unknown ID makes the subquery empty, so
            // nothing is deleted.
            using (var command =
                GetSQLiteCommand(string.Format("DELETE FROM {0} WHERE (ItemID, TableID) IN (SELECT ItemID, TableID FROM {1} WHERE ID=?)", TableName_Detail, TableName))) {
                var parameter1 = new SQLiteParameter();
                parameter1.Value = objectID;
                command.Object.Parameters.Add(parameter1);

                command.Object.ExecuteScalar();
            }

            using (var command =
                GetSQLiteCommand(string.Format("DELETE FROM {0} WHERE ID=?", TableName))) {
                var parameter1 = new SQLiteParameter();
                parameter1.Value = objectID;
                command.Object.Parameters.Add(parameter1);

                // Runs second because the detail delete above finds its pair through this row. Run
                // first, it would leave the detail rows behind.
                command.Object.ExecuteScalar();
            }
        }
    }
}
