/*
 * Reads and updates the sync artifact mapping tables in a SQLite database and records row changes
 * in an optional journal. Each public member runs its SQL inside a callback passed to the database
 * queue's ExecuteSync, gets a cached command by its SQL text, and rethrows any exception as
 * DataIsNotAvailableException with the original as inner exception. Writes on a journaled table
 * first collect the ids of the rows the statement will touch, then run the statement, then add one
 * journal entry per collected id. The lookup must come before the write, because afterwards the
 * rows no longer match the filter.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteSyncProvider : ISyncProvider
    {
        private IDatabaseQueue _databaseQueue;
        private ISQLiteJournalProvider _journalProvider;

        /// <summary>
        /// Only the queue is checked for null. A null journal provider is accepted and turns
        /// journaling off through IsJournalAllowed.
        /// </summary>
        public SQLiteSyncProvider(IDatabaseQueue databaseQueue, ISQLiteJournalProvider journalProvider)
        {
            if (databaseQueue == null)
            {
                throw new NullReferenceException(@"databaseQueue mustn't be equals to null");
            }

            _databaseQueue = databaseQueue;
            _journalProvider = journalProvider;
        }

        private string SyncArtifactTableName
        {
            get
            {
                return "Sync_Artifact";
            }
        }

        private string SyncArtifactRefTableName
        {
            get
            {
                return "Sync_ArtifactReference";
            }
        }

        /// <summary>
        /// True when at least one table whose name starts with "Sync_" exists. ESCAPE '$' makes the
        /// underscore literal; unescaped, '_' would match any single character, so a table such as
        /// "SyncX" would also count.
        /// </summary>
        public bool IsSyncDataAvailable
        {
            get
            {
                bool bRes = false;
                try
                {
                    // bRes is read right after ExecuteSync returns, so the result relies on the
                    // callback having run by then. A null connection leaves the result false.
                    _databaseQueue.ExecuteSync(conn =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        string sql = "SELECT name FROM sqlite_master WHERE type='table' and name LIKE 'Sync$_%' ESCAPE '$'";

                        using (var cmd = GetSQLiteCommand(sql))
                        using (var r = cmd.Object.ExecuteReader())
                        {
                            bRes = r.HasRows;
                        }
                    });

                    return bRes;
                }
                catch (Exception ex)
                {
                    throw new DataIsNotAvailableException(String.Empty, ex);
                }
            }
        }

        /// <summary>
        /// True when at least one Sync_Artifact row maps to ftmId. A null connection leaves it
        /// false.
        /// </summary>
        public bool IsMediaPresentInArtifactMap(long ftmId)
        {
            bool bRes = false;
            try
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    string sql = "SELECT ID FROM " + this.SyncArtifactTableName +
                                    " WHERE FtmId = ?";

                    using (var cmd = GetSQLiteCommand(sql))
                    {
                        cmd.Object.Parameters.Add(new SQLiteParameter { Value = ftmId });
                        using (var r = cmd.Object.ExecuteReader())
                        {
                            bRes = r.HasRows;
                        }
                    }
                });

                return bRes;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException(String.Empty, ex);
            }
        }

        /// <summary>
        /// Points every artifact row with currentFtmId at newFtmId and stamps its ModifyDate.
        /// Returns true when at least one row changed; for example, two matching rows give an
        /// ExecuteNonQuery count of 2 and so true.
        /// </summary>
        public bool ChangeFtmIdInArtifactMap(long currentFtmId, long newFtmId)
        {
            bool bRes = false;
            try
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    IEnumerable<long> ids = Enumerable.Empty<long>();

                    // Ids are read before the UPDATE because once it runs, no row has currentFtmId
                    // any more. Without journaling the list stays empty.
                    if (IsJournalAllowed(SyncArtifactTableName))
                    {
                        ids = GetIdsByFmtId(currentFtmId);
                    }

                    // One UTC timestamp is used for both the SQL update and the journal entries,
                    // so the two record the same time.
                    DateTime dtNow = DateTime.UtcNow;

                    string sql = "UPDATE " + this.SyncArtifactTableName + " " +
                                 "SET FtmId = ?, ModifyDate = ? " +
                                 "WHERE FtmId = ?";

                    using (var cmd = GetSQLiteCommand(sql))
                    {
                        cmd.Object.Parameters.Add(new SQLiteParameter { Value = newFtmId });
                        cmd.Object.Parameters.Add(new SQLiteParameter { Value = dtNow });
                        cmd.Object.Parameters.Add(new SQLiteParameter { Value = currentFtmId });
                        int iRetVal = cmd.Object.ExecuteNonQuery();
                        bRes = iRetVal > 0;

                        if (IsJournalAllowed(SyncArtifactTableName))
                        {
                            foreach (var id in ids)
                            {
                                // Each changed row gets an Update entry that carries only the two
                                // columns that were written.
                                AddOperationToJournal(SyncArtifactTableName, OperationType.Update, id, new Dictionary<string, object> { { "FtmId", newFtmId }, { "ModifyDate", dtNow } });
                            }
                        }
                    }
                });

                return bRes;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException(String.Empty, ex);
            }
        }

        /// <summary>
        /// The queue must also implement ISQLiteCommandCache; otherwise the as-cast gives null and
        /// the call throws, which the public callers rewrap. Callers dispose the returned slot
        /// through using.
        /// </summary>
        protected ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            return ((_databaseQueue as ISQLiteCommandCache)).GetCommand(cmdText);
        }

        /// <summary>
        /// Returns AmtId from the first row read for ftmId. It returns null when there is no row or
        /// no connection.
        /// </summary>
        public string GetArtifactAmtIdByFtmId(int ftmId)
        {
            string amtId = null;
            try
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    string sql = "SELECT AmtId FROM " + this.SyncArtifactTableName +
                                    " WHERE FtmId = ?";

                    using (var cmd = GetSQLiteCommand(sql))
                    {
                        cmd.Object.Parameters.Add(new SQLiteParameter { Value = ftmId });
                        using (var r = cmd.Object.ExecuteReader())
                        {
                            if (r.Read())
                            {
                                amtId = r.GetString(0);
                            }
                        }
                    }
                });

                return amtId;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException(String.Empty, ex);
            }
        }

        /// <summary>
        /// Deletes every Sync_ArtifactReference row for amtID, then journals one Delete per row id
        /// gathered before the delete.
        /// </summary>
        public void RemoveAllReferencesFromArtifactRef(string amtID)
        {
            try
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // The ids stay null when journaling is off, which the null check before the
                    // journal loop relies on.
                    IEnumerable<long> ids = null;

                    if (IsJournalAllowed(SyncArtifactRefTableName))
                    {
                        ids = GetIdsByAmtId(amtID);
                    }

                    string sql = "DELETE FROM " + this.SyncArtifactRefTableName +
                                 " WHERE AmtId = ?";

                    using (var cmd = GetSQLiteCommand(sql))
                    {
                        cmd.Object.Parameters.Add(new SQLiteParameter { Value = amtID });
                        cmd.Object.ExecuteNonQuery();

                    }

                    if (IsJournalAllowed(SyncArtifactRefTableName) && ids != null)
                    {
                        foreach (var id in ids)
                        {
                            AddOperationToJournal(SyncArtifactRefTableName, OperationType.Delete, id, null);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException(String.Empty, ex);
            }
        }

        /// <summary>
        /// The checks short-circuit, so a null provider is never dereferenced. Support is decided
        /// per table name, so the artifact and reference tables can differ.
        /// </summary>
        private bool IsJournalAllowed(string tablename)
        {
            return _journalProvider != null && _journalProvider.IsJournalExist() && _journalProvider.IsTableSupported(tablename);
        }

        /// <summary>
        /// Reads from Sync_Artifact by FtmId. It is used to learn which rows an FtmId update will
        /// change.
        /// </summary>
        private IEnumerable<long> GetIdsByFmtId(long fmtId)
        {
            return GetIdsByQuery("SELECT Id FROM " + this.SyncArtifactTableName + " WHERE FtmId = ?", new object[] { fmtId });
        }

        private IEnumerable<long> GetIdsByAmtId(string amtId)
        {
            return GetIdsByQuery("SELECT Id FROM " + this.SyncArtifactRefTableName + " WHERE AmtId = ?", new object[] { amtId });
        }

        /// <summary>
        /// Binds each value in order to a positional '?' parameter and converts each first-column
        /// value with ToInt64. It runs on the caller's connection inside the caller's ExecuteSync
        /// callback and does not queue work of its own.
        /// </summary>
        private IEnumerable<long> GetIdsByQuery(string query, IEnumerable<object> parameters = null)
        {
            List<Int64> ids = new List<long>();
            using (var cmd = GetSQLiteCommand(query))
            {
                if (parameters != null)
                {
                    cmd.Object.Parameters.AddRange(parameters.Select(x => new SQLiteParameter { Value = x }).ToArray());
                }

                using (var r = cmd.Object.ExecuteReader())
                {
                    while (r.Read())
                    {
                        ids.Add(r.GetValue(0).ToInt64());
                    }
                }

                // The command comes from a shared cache keyed by SQL text. Clearing its parameters
                // stops the next user of the same text from getting these bindings on top of its
                // own.
                cmd.Object.Parameters.Clear();
            }

            return ids;
        }

        /// <summary>
        /// This does not check for a null provider, so every caller gates it with IsJournalAllowed
        /// first.
        /// </summary>
        private void AddOperationToJournal(string tableName, OperationType operationType, long id, IDictionary<string, object> initialValues)
        {
            _journalProvider.AddOperation(tableName, operationType, id, initialValues);
        }
    }
}
