/*
 * Reads and writes rows of the ChangeCommand table, each tied to a macro command through
 * ChangeMacroCommandID. A row counts as detailed when both Title and Description are set. Every
 * query runs synchronously on MainOperationQueue. When the queue hands over a null connection, the
 * callback returns early and the method returns its starting value: false, an empty list or -1.
 * SQLiteException is wrapped in DataIsNotAvailableException. Rows are filled from the
 * Compact_Changes table under one macro command, and rows whose macro command is soft-deleted are
 * removed in batches.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    class SQLiteChangeCommandProvider : SQLiteDataObjectProvider, ISQLiteChangeCommandProvider
    {
        public const string ProviderTableName = "ChangeCommand";

        public override string TableName => ProviderTableName;

        public SQLiteChangeCommandProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
        }

        /// <summary>
        /// Reports whether the macro command has any detailed command, and hands back its ID only
        /// when there is exactly one. The inner LIMIT 2 reads at most two IDs, which is enough to
        /// tell none, one and more apart. No rows gives false and null, one row gives true and that
        /// ID, and two rows give true and null.
        /// </summary>
        public bool MacroCommandHasDetailedCommands(long macroCommandId, out long? firstSingleDetailedCommandId)
        {
            List<long> detailedCommandsIds = new List<long>(2);

            try
            {
                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    // The interpolated {2} puts the literal 2 into the text, so the statement text
                    // is the same on every call.
                    var command =
                        $"SELECT ID FROM \r\n" +
                        $"                                            ( SELECT ID FROM {TableName} WHERE \r\n" +
                        $"                                                ChangeMacroCommandID = @macroCommandId \r\n" +
                        $"                                                AND Title IS NOT NULL \r\n" +
                        $"                                                AND Description IS NOT NULL\r\n" +
                        $"                                            LIMIT {2} )";

                    using (var cachedCommand = GetSQLiteCommand(MainOperationQueue, command))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@macroCommandId", macroCommandId));
                        using (var reader = cachedCommand.Object.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                detailedCommandsIds.Add(reader.GetInt64(0));
                            }
                        }
                    }
                });

                if (detailedCommandsIds.Count == 1)
                {
                    firstSingleDetailedCommandId = detailedCommandsIds[0];
                    return true;
                }

                firstSingleDetailedCommandId = default;
                return detailedCommandsIds.Count > 0;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException($"Failed to check number of micro commands.", e);
            }
        }

        /// <summary>
        /// The subquery stops at two rows, so COUNT() yields 0, 1 or 2 and the rows are never
        /// counted past two. Only 2 gives true.
        /// </summary>
        public bool MacroCommandHasAtLeastTwoDetailedCommands(long macroCommandId)
        {
            bool hasAtLeastTwoMicroCommands = false;

            try
            {
                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    var command =
                        "SELECT COUNT() FROM \n" +
                        "                                            ( SELECT ID FROM " + TableName + " WHERE \n" +
                        "                                                ChangeMacroCommandID = @macroCommandId \n" +
                        "                                                AND Title IS NOT NULL \n" +
                        "                                                AND Description IS NOT NULL\n" +
                        "                                            LIMIT 2 )";

                    using (var cachedCommand = GetSQLiteCommand(MainOperationQueue, command))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@macroCommandId", macroCommandId));
                        hasAtLeastTwoMicroCommands = 2 <= cachedCommand.Object.ExecuteScalar().ToInt64();
                    }
                });
                return hasAtLeastTwoMicroCommands;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException($"Failed to check number of micro commands.", e);
            }
        }

        /// <summary>
        /// Returns every detailed command ID of the macro command, in the order the reader yields
        /// them.
        /// </summary>
        public IList<long> GetDetailedCommandIdentifiersByMacroCommandId(long macroCommandId, CancellationToken ct)
        {
            List<long> identifiers;

            try
            {
                identifiers = new List<long>();
                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    var command = "SELECT ID FROM " + TableName + @" WHERE
                                                ChangeMacroCommandID = @macroCommandId 
                                                AND Title IS NOT NULL 
                                                AND Description IS NOT NULL";

                    using (var cachedCommand = GetSQLiteCommand(MainOperationQueue, command))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@macroCommandId", macroCommandId));
                        using (var reader = cachedCommand.Object.ExecuteReader(ct))
                        {
                            while (reader.Read())
                            {
                                identifiers.Add(reader.GetInt64(0));
                                // Cancellation is checked after each row. The
                                // OperationCanceledException is not caught here, so it reaches the
                                // caller and the partly filled list is dropped.
                                ct.ThrowIfCancellationRequested();
                            }
                        }
                    }
                });
                return identifiers;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to read " + TableName + " table.", e);
            }
        }

        /// <summary>
        /// Counts all rows of the macro command, detailed or not, so the result can exceed what the
        /// detailed queries return. A result of -1 means the callback never ran a query.
        /// </summary>
        public long GetNumberCommandsByMacroCommandId(long macroCommandId)
        {
            long actionsCount = -1;

            try
            {
                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    string command = "SELECT COUNT() FROM " + TableName + " WHERE ChangeMacroCommandID = @Id";

                    using (var cachedCommand = GetSQLiteCommand(command))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@Id", macroCommandId));
                        actionsCount = cachedCommand.Object.ExecuteScalar().ToInt64();
                    }
                });

                return actionsCount;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to get number of micro commands.", e);
            }
        }

        /// <summary>
        /// Copies each row of Compact_Changes into this table under macroCommandId. It maps each
        /// row's table name to a table index and keeps the row's new and old values as text. The
        /// inserts run inside the same queue callback while the reader is still open.
        /// </summary>
        public void CopyChangesFromDBTrackedChanges(long macroCommandId)
        {
            try
            {
                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    using (SQLiteCommand commandTrackingChanges = conn.CreateCommand())
                    {
                        commandTrackingChanges.CommandText =
                            "SELECT TableName, ValuesData, OldValuesData " +
                            "FROM Compact_Changes";

                        using (SQLiteDataReader reader = commandTrackingChanges.ExecuteReader())
                        {
                            // OrderNumber starts at 1 and grows for every row read, including rows
                            // skipped below, so a skipped row leaves a gap. For example, rows for
                            // a known, an unknown and a known table get 1 and 3.
                            long i = 1;
                            while (reader.Read())
                            {
                                // A value that is not a string, such as NULL, becomes null through
                                // the as cast.
                                var data = new Dictionary<string, object>()
                                {
                                    { "ChangeMacroCommandID", macroCommandId },
                                    { "TableID", TableDefinitions.TableIndexByName(reader.GetString(0)) },
                                    { "NewValues", reader.GetValue(1) as string },
                                    { "OldValues", reader.GetValue(2) as string },
                                    { "OrderNumber", i++ }
                                };
                                // Rows whose table name has no index are not copied.
                                if (data["TableID"] != null)
                                    CreateObjectWithData(data);
                            }
                        }
                    }
                });

            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException(null, e);
            }
        }

        /// <summary>
        /// Removes commands whose macro command has Deleted = 1, at most limit of them when limit
        /// is set. The limit is appended in invariant culture so the number is written as plain
        /// digits. Returns false when nothing matched and true otherwise.
        /// </summary>
        public bool RemoveDeleted(int? limit, CancellationToken ct)
        {
            string sqlWithCustomFilter = "ChangeMacroCommandID in (SELECT ID FROM ChangeMacroCommand WHERE Deleted = 1)";
            if (limit.HasValue)
            {
                sqlWithCustomFilter += " LIMIT " + limit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            var items = GetObjectsByFilter(sqlWithCustomFilter);
            if (!items.Any())
                return false;

            foreach (var item in items)
            {
                item.Remove();
                // Cancellation is checked after each removal, so rows removed before it stay
                // removed.
                ct.ThrowIfCancellationRequested();
            }
            return true;
        }
    }
}
