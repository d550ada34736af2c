/*
 * Manages rows of the ChangeMacroCommand table and keeps the number of rows not soft-deleted under
 * a maximum read from settings. Deletion here is soft: Deleted is set to 1. When a create pushes
 * the count over the maximum, the oldest rows by ID are marked first. Physical removal comes later
 * through DeleteEmpty, which takes only soft-deleted rows with no ChangeCommand rows left, so
 * those command rows have to be removed first.
 */
using FTM.Shared;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using System.Data.Common;
using FTM.Data.DF.Utils;
using SQLiteCommand = System.Data.SQLite.SQLiteCommand;
using System.Globalization;
using System.Threading;
using FTM.Data.DF.DataObjects;
using System.Linq;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    class SQLiteChangeMacroCommandProvider : SQLiteDataObjectProvider, IChangeMacroCommandProvider
    {
        public const string ProviderTableName = "ChangeMacroCommand";

        /// <summary>
        /// Rows not soft-deleted.
        /// </summary>
        private const string NotDeletedFilter = "Deleted IS NULL OR Deleted != 1";

        /// <summary>
        /// In-memory count of rows not soft-deleted, checked against the maximum. It is counted
        /// anew on open, on remove and on soft delete, and adjusted on create and by the number of
        /// rows soft-deleted there.
        /// </summary>
        private long _macroCommandCount;

        public SQLiteChangeMacroCommandProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            // Seeds the count from the table, so the first create is compared against rows already
            // stored.
            _macroCommandCount = GetNumberOfObjectsByFilter(NotDeletedFilter);
        }

        /// <summary>
        /// The setting's raw text, which may be absent, goes to
        /// ChangeMacroCommandCount.ParseChangeMacroCommandMaxCount. The TryGetValue result itself
        /// is not checked.
        /// </summary>
        private int GetChangeMacroCommandMaxCount()
        {
            DatabaseManager.SettingsProvider.TryGetValue("ChangeMacroCommandMaxCount", out var valueStr);
            return ChangeMacroCommandCount.ParseChangeMacroCommandMaxCount(valueStr);
        }

        /// <summary>
        /// Inserts the row and then trims. With a maximum of 100 and 100 rows counted, the create
        /// raises the count to 101, one oldest row is soft-deleted, and the count goes back to 100.
        /// The count is lowered by the rows actually updated, not by the number asked for. An
        /// exception from the trim is swallowed so the new ID is still returned. The count then
        /// stays over the maximum, and the next create asks to trim more.
        /// </summary>
        protected override long CreateObjectWithData_Impl(IDictionary<string, object> initialValues)
        {
            long result = base.CreateObjectWithData_Impl(initialValues);
            var maxCount = GetChangeMacroCommandMaxCount();
            if (++_macroCommandCount > maxCount)
            {
                try
                {
                    int updatedCount = SetDeletedMultipleFromFirst(_macroCommandCount - maxCount);
                    _macroCommandCount -= updatedCount;
                }
                catch { }
            }
            return result;
        }
        public override void RemoveObject(long objectID)
        {
            base.RemoveObject(objectID);
            // Counted anew, since the removed row may have been soft-deleted already. Runs only
            // after the base removal succeeds.
            _macroCommandCount = GetNumberOfObjectsByFilter(NotDeletedFilter);
        }
        public override string TableName => ProviderTableName;

        public bool SetIsHidden(int id, bool hidden = true)
        {
            bool? isHiddenDbValue = null;

            bool updated = false;
            try
            {
                // Hiding stores true, while unhiding stores NULL rather than false.
                isHiddenDbValue = (hidden) ? (bool?)true : null;

                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    string command = "UPDATE " + TableName + " SET IsHidden = @hidden WHERE Id = @Id";

                    using (var cachedCommand = GetSQLiteCommand(command))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@hidden", isHiddenDbValue));
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@Id", id));

                        int affected = cachedCommand.Object.ExecuteNonQuery();

                        updated = affected > 0;
                    }
                });
                // The journal entry is added whenever journaling is allowed, even when no row
                // matched the ID or no connection was given.
                if (IsJournalAllowed())
                    AddOperationToJournal(Journal.OperationType.Update, id, new Dictionary<string, object>
                 {
                     {"IsHidden", isHiddenDbValue },
                 });
                return updated;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to read " + TableName + " table.", e);
            }
        }

        /// <summary>
        /// Soft delete only. It counts _macroCommandCount anew and writes no journal entry.
        /// </summary>
        public bool SetDeleted(int id)
        {
            bool updated = false;
            try
            {
                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    string command = "UPDATE " + TableName + " SET Deleted = 1 WHERE Id = @Id";

                    using (var cachedCommand = GetSQLiteCommand(command))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@Id", id));

                        int affected = cachedCommand.Object.ExecuteNonQuery();

                        updated = affected > 0;
                    }
                });
                _macroCommandCount = GetNumberOfObjectsByFilter(NotDeletedFilter);
                return updated;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to read " + TableName + " table.", e);
            }
        }

        /// <summary>
        /// Delete first n commands.
        /// </summary>
        /// <param name="commandCount"></param>
        /// <returns>Number of deleted entries.</returns>
        public int SetDeletedMultipleFromFirst(long commandCount)
        {
            // Asking for zero or fewer rows returns 0 without running a query.
            if (commandCount < 1)
                return 0;

            try
            {
                int updatedCount = 0;
                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    // The subquery picks the lowest not-deleted IDs up to the limit, so it can
                    // mark fewer rows than asked. For example, 5 such rows and a request for 7
                    // give 5. _macroCommandCount is left alone here; the create path subtracts the
                    // returned number itself.
                    string command = "UPDATE " + TableName + " SET Deleted = 1 WHERE ID IN " +
                        "( SELECT ID FROM " + TableName +
                        " WHERE ( Deleted IS NULL OR Deleted != 1 ) ORDER BY ID LIMIT @Limit )";

                    using (var cachedCommand = GetSQLiteCommand(command))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@Limit", commandCount));

                        updatedCount = cachedCommand.Object.ExecuteNonQuery();
                    }
                });

                return updatedCount;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to update " + TableName + " table.", e);
            }
        }

        /// <summary>
        /// Removes macro commands that are soft-deleted and no longer referenced by any
        /// ChangeCommand row, at most limit of them when limit is set. Returns false when none
        /// matched.
        /// </summary>
        public bool DeleteEmpty(int? limit, IProgress<double> progress, CancellationToken ct)
        {
            string sqlWithCustomFilter = "Deleted = 1 AND ID not in (SELECT ChangeMacroCommandID FROM ChangeCommand)";
            if (limit.HasValue)
            {
                sqlWithCustomFilter += " LIMIT " + limit.Value.ToString(CultureInfo.InvariantCulture);
            }
            var items = GetObjectsByFilter(sqlWithCustomFilter);
            if (!items.Any())
                return false;

            // Progress is the share of this batch done after each removal; for example, four items
            // report 0.25, 0.5, 0.75 and 1. Math.Max keeps the divisor at least 1.
            int count = Math.Max(1, items.Count);
            int currentItem = 0;
            foreach (var item in items)
            {
                item.Remove();
                if (progress != null)
                    progress.Report((double)++currentItem / count);
                // Cancellation is checked after each removal and its progress report.
                ct.ThrowIfCancellationRequested();
            }
            return true;
        }
    }
}
