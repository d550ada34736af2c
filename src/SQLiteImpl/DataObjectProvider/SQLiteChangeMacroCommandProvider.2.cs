/*
 * Sets flags on rows of the ChangeMacroCommand table and removes flagged rows that no
 * ChangeCommand row refers to. SetIsHidden and SetDeleted run a parameterized UPDATE on the main
 * operation queue and report whether any row changed. DeleteEmpty works in small batches through
 * the inherited filter lookup and object removal.
 */
using System;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using System.Linq;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    #region class SQLiteChangeMacroCommandProvider

    /// <summary>
    /// Implementation of <see cref="IChangeMacroCommandProvider"/> for SQLite data base
    /// </summary>
    internal class SQLiteChangeMacroCommandProvider : SQLiteDataObjectProvider, IChangeMacroCommandProvider
    {
        #region Constructor(s)

        public SQLiteChangeMacroCommandProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
        }

        #endregion

        #region IDataObjectProvider interface implementation

        public override string TableName
        {
            get
            {
                return "ChangeMacroCommand";
            }
        }

        /// <summary>
        /// Returns true when a row with this id was updated. When journaling is allowed, only the
        /// IsHidden value is recorded, as an Update of this id. SQLite failures are rethrown as
        /// DataIsNotAvailableException.
        /// </summary>
        public bool SetIsHidden(int id, bool hidden = true)
        {
            bool result = false;
            try
            {
                MainOperationQueue.ExecuteSync((SQLiteConnection conn) =>
                {
                    // With the database closed, nothing runs and the method returns false.
                    if (conn == null)
                    {
                        return;
                    }

                    string sql = "UPDATE " + TableName + " SET IsHidden = @hidden WHERE Id = " + "@Id";
                    using (var cachedCommand = GetSQLiteCommand(sql))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@hidden", hidden));
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@id", id));

                        result = cachedCommand.Object.ExecuteNonQuery() > 0;
                    }

                });

                if (IsJournalAllowed())
                {
                    AddOperationToJournal(
                        FTM.Data.DF.DataObjectProvider.Journal.OperationType.Update,
                        id,
                        new System.Collections.Generic.Dictionary<string, object> { { "IsHidden", hidden } });
                }

                return result;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to read " + TableName + " table.", e);
            }
        }

        /// <summary>
        /// Sets Deleted to 1 for the row with this id and returns true if such a row exists. Unlike
        /// SetIsHidden, it writes no journal entry.
        /// </summary>
        public bool SetDeleted(int id)
        {
            bool result = false;
            try
            {
                MainOperationQueue.ExecuteSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    string sql = "UPDATE " + TableName + " SET Deleted = 1 WHERE Id = " + "@Id";
                    using (var cachedCommand = GetSQLiteCommand(sql))
                    {
                        cachedCommand.Object.Parameters.Add(new SQLiteParameter("@id", id));

                        result = cachedCommand.Object.ExecuteNonQuery() > 0;
                    }

                });

                return result;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to read " + TableName + " table.", e);
            }
        }

        /// <summary>
        /// Removes at most 10 rows per call that are marked Deleted and that no ChangeCommand row
        /// refers to through ChangeMacroCommandID. It returns true if any were removed, so a caller
        /// can repeat the call until it returns false. For example, 25 such rows give true, true,
        /// true (10, 10 and 5 removed), then false.
        /// </summary>
        public bool DeleteEmpty()
        {
            var objects = GetObjectsByFilter(string.Format("{0} = 1 AND {1} not in (SELECT {2} FROM {3}) LIMIT {4}", "Deleted", "ID", "ChangeMacroCommandID", "ChangeCommand", 10));
            if (!objects.Any())
            {
                return false;
            }
            foreach (var obj in objects)
            {
                obj.Remove();
            }
            return true;
        }
        #endregion
    }

    #endregion
}
