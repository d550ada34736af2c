/*
 * Answers queries about ChangeCommand rows that belong to a change macro command, copies rows from
 * the Compact_Changes table into new ChangeCommand records, and purges commands whose macro
 * command is flagged as deleted. Each query runs synchronously on MainOperationQueue, and a null
 * connection makes the delegate return without touching the result. A "detailed" command is one
 * whose Title and Description are both non-null. SQLiteException from the queue work is rethrown
 * as DataIsNotAvailableException, and other exceptions pass through unchanged.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    class SQLiteChangeCommandProvider : SQLiteDataObjectProvider, ISQLiteChangeCommandProvider
    {
        public const string ProviderTableName = "ChangeCommand";
        public override string TableName => ProviderTableName;

        public SQLiteChangeCommandProvider(ISQLiteDatabaseManager databaseManager) :
            base(databaseManager)
        { }

        /// <summary>
        /// Reads at most two matching IDs and reports three cases: exactly one ID gives true with
        /// that ID in the out value; two IDs give true with a null out value; none gives false with
        /// null. A null connection leaves the list empty, so the answer is false.
        /// </summary>
        public bool MacroCommandHasDetailedCommands(long macroCommandId, out long? firstSingleDetailedCommandId)
        {
            var result = new List<long>(2);
            try
            {
                MainOperationQueue.ExecuteSync(delegate (SQLiteConnection conn)
                    {
                        if (conn == null) return;
                        // The inner LIMIT of 2 is enough to tell "none", "exactly one" and "more
                        // than one" apart without scanning every matching row.
                        string cmdText = string.Format(
                            @"SELECT ID FROM 
                                            ( SELECT ID FROM {0} WHERE 
                                                {1} = @macroCommandId 
                                                AND {2} IS NOT NULL 
                                                AND {3} IS NOT NULL
                                            LIMIT {4} )", TableName, "ChangeMacroCommandID", "Title",
                            "Description", 2
                        );

                        using (var command = GetSQLiteCommand(MainOperationQueue, cmdText))
                        {
                            command.Object.Parameters.Add(new SQLiteParameter("@macroCommandId", macroCommandId));
                            using (var reader = command.Object.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    result.Add(reader.GetInt64(0));
                                }
                            }
                        }
                    }
                );
                // For example, IDs {17} return true with 17, while IDs {17, 18} fall through to
                // the lines below and return true with null.
                if (result.Count == 1)
                {
                    firstSingleDetailedCommandId = result[0];
                    return true;
                }
                
                firstSingleDetailedCommandId = null;
                return result.Count > 0;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to check number of micro commands.", e);
            }
        }

        public bool MacroCommandHasAtLeastTwoDetailedCommands(long macroCommandId)
        {
            bool result = false;
            try
            {
                MainOperationQueue.ExecuteSync(delegate (SQLiteConnection conn)
                    {
                        if (conn == null) return;
                        // COUNT over a subquery capped at two rows can only yield 0, 1 or 2, so
                        // the count stops early on macro commands that have many commands.
                        string cmdText = @"SELECT COUNT() FROM 
                                            ( SELECT ID FROM " + TableName + @" WHERE 
                                                ChangeMacroCommandID = @macroCommandId 
                                                AND Title IS NOT NULL 
                                                AND Description IS NOT NULL
                                            LIMIT 2 )";

                        using (var command = GetSQLiteCommand(MainOperationQueue, cmdText))
                        {
                            command.Object.Parameters.Add(new SQLiteParameter("@macroCommandId", macroCommandId));
                            result = command.Object.ExecuteScalar().ToInt64() >= 2;
                        }
                    }
                );
                return result;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to check number of micro commands.", e);
            }
        }

        public IList<long> GetDetailedCommandIdentifiersByMacroCommandId(long macroCommandId, CancellationToken ct)
        {
            try
            {
                var identifiers = new List<long>();
                MainOperationQueue.ExecuteSync(delegate (SQLiteConnection conn)
                    {
                        if (conn == null) return;
                        string cmdText = @"SELECT ID FROM " + TableName + @" WHERE
                                                ChangeMacroCommandID = @macroCommandId 
                                                AND Title IS NOT NULL 
                                                AND Description IS NOT NULL";
                        using (var command = GetSQLiteCommand(MainOperationQueue, cmdText))
                        {
                            command.Object.Parameters.Add(new SQLiteParameter("@macroCommandId", macroCommandId));
                            // The token goes to the reader and is also checked after each row, so
                            // a cancel interrupts a long read with an OperationCanceledException
                            // that the SQLiteException handler does not catch.
                            using (var reader = command.Object.ExecuteReader(ct))
                            {
                                while (reader.Read())
                                {
                                    identifiers.Add(reader.GetInt64(0));
                                    ct.ThrowIfCancellationRequested();
                                }
                            }
                        }
                    }
                );
                return identifiers;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to read " + TableName + " table.", e);
            }
        }

        public long GetNumberCommandsByMacroCommandId(long macroCommandId)
        {
            // Stays -1 when the queue supplies no connection, so callers can tell "no connection"
            // apart from a real count of zero.
            long result = -1;

            try
            {
                MainOperationQueue.ExecuteSync(delegate (SQLiteConnection conn)
                    {
                        if (conn == null) return;

                        // Counts every command of the macro, including those with a null Title or
                        // Description, unlike the detailed-command queries above.
                        var cmdText = $"SELECT COUNT() FROM {TableName} WHERE ChangeMacroCommandID = @Id";

                        using (var command = GetSQLiteCommand(cmdText))
                        {
                            command.Object.Parameters.Add(new SQLiteParameter("@id", macroCommandId));
                            result = command.Object.ExecuteScalar().ToInt64();
                        }
                    }
                );

                return result;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to get number of micro commands.", e);
            }
        }


        public void CopyChangesFromDBTrackedChanges(long macroCommandId)
        {
            try
            {
                MainOperationQueue.ExecuteSync(delegate (SQLiteConnection conn)
                    {
                        if (conn == null) return;
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT TableName, ValuesData, OldValuesData FROM Compact_Changes";
                            using (SQLiteDataReader dr = cmd.ExecuteReader())
                            {
                                // The order number advances for every Compact_Changes row,
                                // including skipped ones. Rows for tables A, an unknown name, then
                                // B get order numbers 1 and 3.
                                long orderNumber = 1;
                                while (dr.Read())
                                {
                                    // The table name is turned into a TableIndexes value by name;
                                    // it becomes null when the name matches no enum member.
                                    var newValues = new Dictionary<string, object>
                                        {
                                            { "ChangeMacroCommandID", macroCommandId },
                                            { "TableID", TableDefinitions.TableIndexByName(dr.GetString(0)) },
                                            { "NewValues", dr.GetValue(1) as string},
                                            { "OldValues", dr.GetValue(2) as string},
                                            { "OrderNumber", orderNumber++ }
                                        };
                                    // Rows whose table name maps to no TableIndexes value are
                                    // skipped, so only known tables produce ChangeCommand records.
                                    if (newValues["TableID"] != null)
                                        CreateObjectWithData(newValues);
                                }
                            }
                        }
                    }
                );
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException(null, e);
            }
        }        

        public bool RemoveDeleted()
        {
            // Handles at most 100 rows per call, so callers repeat the call until it returns false
            // to clear everything.
            var ids = GetObjectsByFilter("ChangeMacroCommandID in (SELECT ID FROM ChangeMacroCommand WHERE Deleted = 1) LIMIT 100");

            // False means no command of a deleted macro command is left; true means a batch was
            // removed and more may remain.
            if (!ids.Any())
                return false;
            
            foreach (var row in ids)
            {
                row.Remove();
            }

            return true;
        }
    }
}
