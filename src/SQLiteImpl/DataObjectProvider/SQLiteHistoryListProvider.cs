/*
 * Provides the HistoryList table, which has no sync version column, and removes one history entry
 * at a time. RemoveTopHistoryItem runs synchronously on the main operation queue. It reads the
 * first ID and deletes that object through the base class. It reports whether a row was found.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// HistoryList SQLite Data provider.
    /// </summary>
    internal class SQLiteHistoryListProvider : SQLiteDataObjectProvider, IHistoryListProvider
    {
        public SQLiteHistoryListProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        { }

        public override string TableName
        {
            get
            {
                return "HistoryList";
            }
        }

        /// <summary>
        /// Tells the base class that this table has no sync version column.
        /// </summary>
        protected override bool HasSyncVersionColumn
        {
            get
            {
                return false;
            }
        }

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"ObjectID", 0},
                {"ActionTitle", ""},
                {"ActionDescription", ""},
                {"ObjectType", 0}
            };
        }

        /// <summary>
        /// Returns true only when a row was found and passed to RemoveObject. It returns false when
        /// the table is empty or no connection is available.
        /// </summary>
        public bool RemoveTopHistoryItem()
        {
            bool bRes = false;

            try
            {
                // ExecuteSync blocks until the lambda has run, so bRes is already set when it is
                // read at the end.
                MainOperationQueue.ExecuteSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    // The chosen row is the one with the smallest RowId, not the smallest ID.
                    using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(
                        "SELECT ID FROM " + TableName + " ORDER BY RowId LIMIT 1"))
                    {
                        // An empty table yields null here, which leaves bRes false.
                        long? id = IntegralUnboxing.FromDbToNInt64(cacheSlot.Object.ExecuteScalar());
                        if (id != null)
                            RemoveObject((long)id);

                        bRes = (id != null);
                    }
                });
            }
            catch (OutOfMemoryException)
            {
                throw;
            }        
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }

            return bRes;
        }
    }
}
