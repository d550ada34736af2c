/*
 * Serves as the base for sync-mapping tables that pair an FtmId with an AmtId. A subclass names
 * its table through TableName, and the shared lookups, deletes, template-flag updates and journal
 * writes here build their SQL from that name. Each database step runs as a lambda given to the
 * IDatabaseQueue through ExecuteCommandSync or ExecuteCommandAsync. Those methods turn failures
 * other than OutOfMemoryException and OperationCanceledException into DataIsNotAvailableException.
 * Commands come from the queue's command cache as disposable slots. Changes reach the journal
 * provider only when IsJournalAllowed holds, and the affected IDs are read before each change so
 * the journal can name them afterwards.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    abstract class SQLSyncProvider : FTM.Data.DF.Sync.ISyncProvider
    {
        /// <summary>
        /// Runs every database action. GetSQLiteCommand also needs this object to implement
        /// ISQLiteCommandCache, since it casts the queue to that interface.
        /// </summary>
        private IDatabaseQueue _dbQueue;
        /// <summary>
        /// Null turns journaling off, since IsJournalAllowed checks it first.
        /// </summary>
        private readonly ISQLiteJournalProvider _journalProvider;
        /// <summary>
        /// Caches whether the journal supports TableName and stays null until first asked. It is
        /// filled only when a journal exists, so a missing journal is checked again on each call.
        /// </summary>
        private bool? _isCurrentTableSupportByJournal;

        public SQLSyncProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
        {
            _dbQueue = dbQueue;
            _journalProvider = journalProvider;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ExecuteCommandSync(Action<SQLiteConnection> action)
        {
            // Passes an empty description to the overload below.
            ExecuteCommandSync(action, "");
        }

        /// <summary>
        /// Every other exception is wrapped in DataIsNotAvailableException, with the given
        /// description and the original as the inner exception. Out-of-memory and cancellation pass
        /// through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ExecuteCommandSync(Action<SQLiteConnection> action, string exceptionDescription)
        {
            try
            {
                _dbQueue.ExecuteSync(action);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && ex is not OperationCanceledException)
            {
                throw new DataIsNotAvailableException(exceptionDescription, ex);
            }
        }

        /// <summary>
        /// Applies the same wrapping as the synchronous form while awaiting the queue's async
        /// execution. The description here is always empty.
        /// </summary>
        protected async Task ExecuteCommandAsync(Action<SQLiteConnection> action)
        {
            try
            {
                await _dbQueue.ExecuteAsync(action);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && ex is not OperationCanceledException)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// Returns a cache slot whose Object is the command for this text. Callers dispose the slot
        /// with using, add positional parameters and execute it.
        /// </summary>
        protected ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            return (_dbQueue as ISQLiteCommandCache).GetCommand(cmdText);
        }

        #region ISyncProvider

        /// <summary>
        /// Returns the AmtId for ftmId, or null when no row matches, the column is NULL or the
        /// connection is null. The outer catch wraps once more, so a database failure arrives as a
        /// DataIsNotAvailableException whose inner exception is the one from ExecuteCommandSync.
        /// </summary>
        public virtual string GetItemAmtId(string ftmId)
        {
            string res = null;
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn is null)
                        return;

                    res = GetItemAmtIdImpl(conn, ftmId);
                });

                return res;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// Async form of GetItemAmtId. Both share GetItemAmtIdImpl, so the query and null handling
        /// are the same.
        /// </summary>
        public async virtual Task<string> GetItemAmtIdAsync(string ftmId)
        {
            string res = null;
            try
            {
                await ExecuteCommandAsync(conn =>
                {
                    if (conn is null)
                        return;

                    res = GetItemAmtIdImpl(conn, ftmId);
                });

                return res;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        private string GetItemAmtIdImpl(SQLiteConnection conn, string ftmId)
        {
            string res = null;
            string query = $"SELECT AmtId FROM {TableName} WHERE FtmID = ?";
            using (var cacheSlot = GetSQLiteCommand(query))
            {
                var param = new SQLiteParameter() { Value = ftmId };
                cacheSlot.Object.Parameters.Add(param);
                var value = cacheSlot.Object.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the column is NULL,
                // and both leave res null. A non-string value also yields null through the as
                // cast.
                if (value != null && value != DBNull.Value)
                    res = value as string;
            }
            return res;
        }

        /// <summary>
        /// The reverse lookup of GetItemAmtId, with the same null results and double wrapping of
        /// failures.
        /// </summary>
        public virtual string GetItemFtmId(string amtId)
        {
            string res = null;
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn is null)
                        return;

                    string query = $"SELECT FtmID FROM {TableName} WHERE AmtID = ?";
                    using (var cacheSlot = GetSQLiteCommand(query))
                    {
                        var param = new SQLiteParameter() { Value = amtId };
                        cacheSlot.Object.Parameters.Add(param);
                        var value = cacheSlot.Object.ExecuteScalar();
                        if (value != null && value != DBNull.Value)
                            res = value as string;
                    }
                });

                return res;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        public abstract string TableName { get; }

        /// <summary>
        /// Clamps both dates in place so neither is earlier than the start of 1970. For example,
        /// DateTime.MinValue becomes that minimum, while later dates are left as they are.
        /// </summary>
        protected void VerifyDates(ref DateTime createDate, ref DateTime modifyDate)
        {
            var minDate = new DateTime(1970, 1, 1);

            if (createDate < minDate)
                createDate = minDate;

            if (modifyDate < minDate)
                modifyDate = minDate;
        }

        #endregion ISyncProvider

        /// <summary>
        /// query holds {0} for the table name and one ? for value. With the journal allowed, the
        /// matching IDs are found first by turning the DELETE into a SELECT with the same WHERE
        /// clause. For example, DELETE FROM {0} WHERE AmtId = ? becomes SELECT ID FROM Sync_Note
        /// WHERE AmtId = ?. After the delete, each ID is logged as a Delete with no values.
        /// </summary>
        protected void DeleteItemByValue(object value, string query)
        {
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;
                var sql = string.Format(query, TableName);

                IEnumerable<long> ids = null;
                if (IsJournalAllowed())
                    ids = EnumerateIdsByQuery(sql.Replace("DELETE FROM ", "SELECT ID FROM "), new object[] { value })
                        .ToList();
                using (var cacheSlot = GetSQLiteCommand(sql))
                {
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = value });
                    cacheSlot.Object.ExecuteNonQuery();
                }

                // ids is null when the first journal check was false, so no Delete is logged in
                // that case.
                if (IsJournalAllowed() && ids != null)
                {
                    foreach (var id in ids)
                        AddOperationToJournal(OperationType.Delete, id, null);
                }
            });
        }

        protected void DeleteItemByValues(object[] values, string query)
        {
            // Validating before entering the queue lets a bad argument surface as
            // ArgumentException instead of being wrapped as DataIsNotAvailableException.
            CheckParametersForDeleteItems(values, query);

            ExecuteCommandSync(conn =>
            {
                DeleteItemByValuesInternalWithoutCheckParameters(values, query, conn);
            });
        }

        protected void CheckParametersForDeleteItems(object[] values, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentException($"'{nameof(query)}' is null or empty");

            if (values is null || values.Length == 0)
                throw new ArgumentException($"'{nameof(values)}' is null is empty");
        }

        /// <summary>
        /// Does the same steps as DeleteItemByValue for any number of positional values, using a
        /// connection the caller already holds inside a queue action. Callers must run
        /// CheckParametersForDeleteItems first, because values is used without a null check.
        /// Parameters are cleared after the delete, leaving the command empty for its next use.
        /// </summary>
        protected void DeleteItemByValuesInternalWithoutCheckParameters(object[] values, string query, SQLiteConnection conn)
        {
            if (conn is null)
                return;

            var sql = string.Format(query, TableName);

            IEnumerable<long> ids = null;
            if (IsJournalAllowed())
                ids = EnumerateIdsByQuery(sql.Replace("DELETE FROM ", "SELECT ID FROM "), values)
                    .ToList();
            using (var cacheSlot = GetSQLiteCommand(sql))
            {
                cacheSlot.Object.Parameters.AddRange(values.Select(x => new SQLiteParameter() { Value = x }).ToArray());
                cacheSlot.Object.ExecuteNonQuery();
                cacheSlot.Object.Parameters.Clear();
            }

            if (IsJournalAllowed() && ids != null)
            {
                foreach (var id in ids)
                    AddOperationToJournal(OperationType.Delete, id, null);
            }
        }

        /// <summary>
        /// Returns true when the number of values equals the count of ? characters in query. For
        /// example, three values against WHERE A = ? AND B = ? AND C = ? gives true. A ? inside a
        /// string literal is counted as well.
        /// </summary>
        protected bool CheckParametersCount(object[] values, string query)
        {
            return values.Length == query.Count(c => c == '?');
        }

        /// <summary>
        /// Builds an index name from the table name plus a GUID in N form (32 hex digits, no
        /// dashes), so repeated calls get distinct names. It creates the index on columnName if
        /// absent and returns the name for DeleteIndex. The command is built directly on conn
        /// rather than taken from the cache.
        /// </summary>
        protected string CreateIndexForColumn(SQLiteConnection conn, string columnName)
        {
            var indexName = $"IX_{TableName}_OwnerID_" + Guid.NewGuid().ToString("N");
            using (var cmd1 = new SQLiteCommand($"CREATE INDEX IF NOT EXISTS {indexName} ON {TableName} ({columnName})", conn))
            {
                cmd1.ExecuteNonQuery();
            }
            return indexName;
        }

        protected void DeleteIndex(SQLiteConnection conn, string indexName)
        {
            // IF EXISTS makes dropping an absent index a no-op.
            using (var cmd1 = new SQLiteCommand("DROP INDEX IF EXISTS " + indexName, conn))
            {
                cmd1.ExecuteNonQuery();
            }
        }

        #region ISyncProviderAdvance

        /// <summary>
        /// Names the data table whose rows this sync table maps. In this base it is null, and
        /// GetCreatedObjectsIdBetweenSyncVersions then returns an empty sequence.
        /// </summary>
        protected virtual string GetDataTableName => null;

        /// <summary>
        /// Finds data rows with SyncVersion strictly between begin and end that have no sync row
        /// yet, because the LEFT JOIN leaves s.FtmId NULL for unmapped rows. For begin 5 and end 9,
        /// only versions 6, 7 and 8 qualify. The result is empty when no data table is named or the
        /// connection is null.
        /// </summary>
        public virtual IEnumerable<long> GetCreatedObjectsIdBetweenSyncVersions(long begin, long end)
        {
            IEnumerable<long> result = null;
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;
                string tableName;
                if ((tableName = GetDataTableName) != null)
                {
                    string cmd = $"SELECT l.ID FROM {tableName} l LEFT JOIN {TableName} s ON l.ID = s.FtmId WHERE s.FtmId IS NULL AND l.SyncVersion > ? AND l.SyncVersion < ?";
                    result = EnumerateIdsByQuery(cmd, new object[] { begin, end }).ToList();
                }
            });
            return result ?? Enumerable.Empty<long>();
        }

        #endregion ISyncProviderAdvance

        #region Journal and SyncTemplate

        /// <summary>
        /// Returns false when there is no journal provider or no journal; otherwise it asks whether
        /// the table is supported. For the default table the answer is cached after the first call,
        /// while an explicit tablename is queried every time.
        /// </summary>
        protected bool IsJournalAllowed(string tablename = null)
        {
            bool result = _journalProvider is not null && _journalProvider.IsJournalExist();
            if (result)
            {
                if (tablename is null)
                {
                    if (_isCurrentTableSupportByJournal.HasValue is false) // кешируем результат для данной синк-таблицы
                        _isCurrentTableSupportByJournal = _journalProvider.IsTableSupported(TableName);
                    result = _isCurrentTableSupportByJournal.Value;
                }
                else
                {
                    result = _journalProvider.IsTableSupported(tablename);
                }
            }
            return result;
        }

        /// <summary>
        /// Records a Drop of this table with ID 0 and no values, but only when the journal is
        /// allowed.
        /// </summary>
        public void AddDropTableToJournal()
        {
            if (IsJournalAllowed())
            {
                AddOperationToJournal(TableName, OperationType.Drop, 0L, null);
            }
        }

        /// <summary>
        /// Sets IsTemplate to NULL in every row. With the journal on, only rows that were not
        /// already NULL are collected beforehand and logged as Updates, so unchanged rows get no
        /// entries.
        /// </summary>
        public void ClearAllIsTeplate()
        {
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;

                IEnumerable<long> ids = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                    ids = EnumerateIdsByQuery($"SELECT Id FROM {TableName} WHERE IsTemplate IS NOT NULL")
                        .ToList();

                {
                    var query = $"UPDATE {TableName} SET IsTemplate = NULL";
                    using (var cacheSlot = GetSQLiteCommand(query))
                    {
                        cacheSlot.Object.ExecuteNonQuery();
                    }
                }

                if (IsJournalAllowed())
                {
                    var initial = new Dictionary<string, object>
                    {
                        { "IsTemplate", null },
                    };
                    foreach (var id in ids)
                        AddOperationToJournal(OperationType.Update, id, initial);
                }
            });
        }

        /// <summary>
        /// Returns true when some row with amtId has a non-NULL IsTemplate. ExecuteScalar returns
        /// null when no row matches, which gives false.
        /// </summary>
        public bool IsTemplate(string amtId)
        {
            bool result = false;
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;

                var query = $"SELECT Id FROM {TableName} WHERE AmtId = ? AND IsTemplate IS NOT NULL";
                using (var cacheSlot = GetSQLiteCommand(query))
                {
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                    var value = cacheSlot.Object.ExecuteScalar();
                    result = value != null && !DBNull.Value.Equals(value);
                }
            });
            return result;
        }

        /// <summary>
        /// Clears IsTemplate on all rows with amtId and returns true if any row matched. Unlike
        /// ClearAllIsTeplate, the journal gets an Update for every row with that AmtId, including
        /// rows already NULL.
        /// </summary>
        public bool SetIsTemplateToNull(string amtId)
        {
            bool updated = false;
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;

                IEnumerable<long> ids = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                    ids = EnumerateIdsByQuery($"SELECT Id FROM {TableName} WHERE AmtId = ?", new[] { amtId })
                        .ToList();

                {
                    var query = $"UPDATE {TableName} SET IsTemplate = NULL WHERE AmtId = ?";
                    using (var cacheSlot = GetSQLiteCommand(query))
                    {
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                        updated = cacheSlot.Object.ExecuteNonQuery() > 0;
                    }
                }

                if (IsJournalAllowed())
                {
                    var initial = new Dictionary<string, object>
                    {
                        { "IsTemplate", null },
                    };
                    foreach (var id in ids)
                        AddOperationToJournal(OperationType.Update, id, initial);
                }
            });
            return updated;
        }

        /// <summary>
        /// Logs against this provider's table, while the overload below accepts any table name.
        /// Neither overload checks IsJournalAllowed, so each caller does that first.
        /// </summary>
        protected void AddOperationToJournal(OperationType operationType, long id, IDictionary<string, object> initialValues = null)
        {
            AddOperationToJournal(TableName, operationType, id, initialValues);
        }

        protected void AddOperationToJournal(string tableName, OperationType operationType, long id, IDictionary<string, object> initialValues = null)
        {
            _journalProvider.AddOperation(tableName, operationType, id, initialValues);
        }

        #endregion Journal and SyncTemplate

        protected Guid GetUIDbyID(long Id)
        {
            return GetUIDbyID(Id, TableName);
        }
        /// <summary>
        /// Reads the UID column of the row with this Id in tableName and parses it as a Guid. A
        /// missing row, a NULL value or text that does not parse leaves Guid.Empty.
        /// </summary>
        protected Guid GetUIDbyID(long Id, string tableName)
        {
            Guid res = Guid.Empty;
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;

                var query = $"SELECT UID FROM {tableName} WHERE Id = ?";
                using (var cacheSlot = GetSQLiteCommand(query))
                {
                    var param = new SQLiteParameter() { Value = Id };
                    cacheSlot.Object.Parameters.Add(param);
                    var value = cacheSlot.Object.ExecuteScalar();
                    if (value != null && value != DBNull.Value)
                        Guid.TryParse(value.ToString(), out res);
                }
            });
            return res;
        }

        /// <summary>
        /// This is a lazy iterator: nothing runs until enumeration, and the command slot stays open
        /// until enumeration ends. That is why callers here call ToList inside their queue action.
        /// Each first-column value is converted with ToInt64.
        /// </summary>
        protected IEnumerable<long> EnumerateIdsByQuery(string query, params object[] parameters)
        {
            using (var cacheSlot = GetSQLiteCommand(query))
            {
                cacheSlot.Object.CommandText = query;
                if (parameters is not null)
                    cacheSlot.Object.Parameters.AddRange(parameters.Select(x => new SQLiteParameter() { Value = x }).ToArray());
                using (var reader = cacheSlot.Object.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetValue(0).ToInt64();
                    }
                }
                cacheSlot.Object.Parameters.Clear();
            }
        }

        /// <summary>
        /// Follows the same lazy pattern as EnumerateIdsByQuery but reads the first column as a
        /// string. The parameters may be any sequence, or null for none.
        /// </summary>
        protected IEnumerable<string> EnumerateUIdsByQuery(string query, IEnumerable<object> parameters = null)
        {
            using (var cacheSlot = GetSQLiteCommand(query))
            {
                cacheSlot.Object.CommandText = query;
                if (parameters is not null)
                    cacheSlot.Object.Parameters.AddRange(parameters.Select(x => new SQLiteParameter() { Value = x }).ToArray());
                using (var reader = cacheSlot.Object.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetString(0);
                    }
                }
                cacheSlot.Object.Parameters.Clear();
            }
        }

        /// <summary>
        /// Returns 0 when the result is null or DBNull. Because last_insert_rowid is kept per
        /// connection, this must run on the same connection right after the insert.
        /// </summary>
        protected long GetLastInsertRowId()
        {
            //last_insert_rowid() возвращает Id последней вставленной строки,
            //insert_rowid не переменная, а фукнция, которая вернет неопределенное значение
            using (var cacheSlot = GetSQLiteCommand("select last_insert_rowid();"))
            {
                var value = cacheSlot.Object.ExecuteScalar();
                return value != null && value != DBNull.Value ? (long)value : 0;
            }
        }
    }
}
