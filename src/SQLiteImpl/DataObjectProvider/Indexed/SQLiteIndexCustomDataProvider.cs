/*
 * Copies the result of a caller-supplied SQL query into a uniquely named SQLite temporary table,
 * so rows can be read by zero-based position, counted and searched. Update runs on the database
 * queue, commits the dependent providers, drops the previous table and builds a new one. While
 * that runs, IsDataAvailable is false and the readers return 0, null or -1. Readers turn a
 * position into the table's RowID and run their statements through a private command cache created
 * lazily from the queue. When the queue reports that its connection is closing, the rows are
 * copied to a persistent backup table, and they are copied back into a fresh temporary table after
 * the connection reopens.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Shared;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.Indexed
{
    internal class SQLiteIndexCustomDataProvider : IIndexCustomDataProvider, IDisposable
    {
        private IDatabaseQueue                                      _databaseQueue;
        private string                                              _sqlQuery;
        private Dictionary<string, object>                          _parameters;
        /// <summary>
        /// Cached row count of the current table. Null means it has not been computed yet, or a
        /// rebuild has cleared it; Count fills it on demand.
        /// </summary>
        private long?                                               _count;
        private IEnumerable<IDataObjectProvider>                    _dependentProviders;
        /// <summary>
        /// Name of the temporary table holding the current rows. It is null before the first
        /// Update, after disposal, and while the rows sit in the backup table.
        /// </summary>
        private string                                              _tempTableName;
        /// <summary>
        /// Column names in the table's column order. They are read from the first table built and
        /// reused by later rebuilds without being read again.
        /// </summary>
        private List<string>                                        _columnNames;
        /// <summary>
        /// Comma-joined form of _columnNames, used as the SELECT list in GetDataByIndex.
        /// </summary>
        private string                                              _columnsTxtRepres;
        /// <summary>
        /// Created lazily by GetSQLiteCommand. It is released when the connection is about to close
        /// and on Dispose.
        /// </summary>
        private ISQLitePrivateCommandCache                          _privateCommandCache;

        /// <summary>
        /// Name of the persistent table that keeps the rows across a temporary connection close. It
        /// is set by the close handler and cleared by the reopen handler.
        /// </summary>
        private string                                              _backupSortedTableName;

        /// <summary>
        /// Builds no table, so nothing can be read until Update has run. The parameters are bound
        /// by name into the CREATE ... AS statement on every rebuild.
        /// </summary>
        public SQLiteIndexCustomDataProvider(IDatabaseQueue databaseQueue, string sqlQuery, Dictionary<string, object> parameters = null, IEnumerable<IDataObjectProvider> dependentProviders = null)
        {
            if (databaseQueue == null)
            {
                throw new ArgumentNullException(nameof(databaseQueue));
            }
            {
                if (sqlQuery == null)
                {
                    throw new ArgumentNullException(nameof(sqlQuery));
                }
            }

            _databaseQueue = databaseQueue;
            _sqlQuery = sqlQuery;
            _dependentProviders = dependentProviders;
            _parameters = parameters;

            // Subscribes to the queue's close and reopen notifications so the rows can survive a
            // connection cycle. Dispose removes these handlers.
            SubscribeDatabaseQueueConnectionEvents();
        }

        /// <summary>
        /// Set to false at the start of a rebuild and when the rows move to the backup table. It is
        /// set to true once a temporary table is ready, and every reader checks it first.
        /// </summary>
        public bool IsDataAvailable
        {
            get;
            private set;
        }

        #region  Sorting
        /// <summary>
        /// Queues the rebuild and returns the queue's task for it. A null connection means the
        /// database is closed, and then the current state is left untouched.
        /// </summary>
        public Task Update()
        {
            return _databaseQueue.ExecuteAsync((SQLiteConnection conn) =>
            {
                if (conn == null)
                {
                    return;
                }

                // Committing the dependent providers first makes the query run against their
                // committed state.
                if (_dependentProviders != null)
                {
                    foreach (var provider in _dependentProviders)
                    {
                        provider.Commit();
                    }
                }
                ResortIntoTempTable(conn);
            });
        }

        /// <inheritdoc />
        public long Count
        {
            // Returns 0 while no data is available. Otherwise it queries the count once per built
            // table and caches it in _count. A failed query is swallowed and leaves _count null,
            // so the next call tries again.
            get
            {
                if (!IsDataAvailable)
                {
                    return 0;
                }

                if (!_count.HasValue)
                {
                    try
                    {
                        _databaseQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            // In SQLite, count() with no argument counts every row of the table.
                            string sql = string.Format("SELECT count() FROM {0}", _tempTableName);
                            using (var cachedCommand = GetSQLiteCommand(sql))
                            {
                                var result = cachedCommand.Object.ExecuteScalar();
                                _count = result.ToInt64();
                            }
                        });
                    }
                    catch (SQLiteException)
                    {
                        // return 0, suppress exception
                    }
                    catch (InvalidCastException)
                    {
                        // return 0, suppress exception
                    }

                }

                if (!_count.HasValue)
                {
                    return 0;
                }

                return _count.Value;
            }
        }
        #endregion


        #region Data Reading
        /// <inheritdoc />
        public Dictionary<string, object> GetDataByIndex(long index)
        {
            // Returns all columns of the row at the zero-based index, keyed by column name. It
            // returns null when no data is available, the index is negative or past the end, or
            // the query fails.
            if (!IsDataAvailable)
            {
                return null;
            }

            if (index < 0)
            {
                return null;
            }

            Dictionary<string, object> result = null;

            try
            {
                _databaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // The columns are selected in _columnNames order, so reader ordinal i always
                    // matches _columnNames[i].
                    string sql = "SELECT " + _columnsTxtRepres + " FROM " + _tempTableName + " WHERE RowID = ?";

                    using (var cachedCommand = GetSQLiteCommand(sql))
                    {
                        // A table freshly filled by CREATE TABLE AS numbers its rows from RowID 1,
                        // so index 0 maps to RowID 1 and index 9 to RowID 10.
                        var indexParameter = new System.Data.SQLite.SQLiteParameter { Value = (index + 1) };
                        cachedCommand.Object.Parameters.Add(indexParameter);

                        using (SQLiteDataReader reader = cachedCommand.Object.ExecuteReader())
                        {
                            // An index past the last row finds no row, so result stays null.
                            if (reader.Read())
                            {
                                result = new Dictionary<string, object>();

                                for (int i = 0; i < _columnNames.Count; i++)
                                {
                                    object value = reader.GetValue(i);

                                    // SQL NULL comes back as DBNull and is turned into plain null
                                    // for callers.
                                    if (DBNull.Value.Equals(value))
                                    {
                                        value = null;
                                    }

                                    result[_columnNames[i]] = value;
                                }
                            }
                        }
                    }

                });
            }
            catch (SQLiteException)
            {
                // return null, suppress exception
            }
            catch (InvalidCastException)
            {
                // return null, suppress exception
            }

            return result;
        }

        /// <summary>
        /// Returns one column of the row at the zero-based index. The column name is placed
        /// directly into the SQL text. A missing row, an unknown column or a NULL value all give
        /// null.
        /// </summary>
        public object GetColumnDataByIndex(long index, string columnName)
        {
            if (!IsDataAvailable)
            {
                return null;
            }

            if (index < 0)
            {
                return null;
            }

            object result = null;
            try
            {
                _databaseQueue.ExecuteSync((conn) =>
                {

                    if (conn == null)
                    {
                        return;
                    }

                    string sql = string.Format("SELECT {0} FROM {1} WHERE RowID = ?", columnName,
                        _tempTableName);

                    using (var cachedCommand = GetSQLiteCommand(sql))
                    {
                        var indexParameter = new System.Data.SQLite.SQLiteParameter { Value = (index + 1) };
                        cachedCommand.Object.Parameters.Add(indexParameter);

                        // ExecuteScalar returns null when the RowID does not exist.
                        result = cachedCommand.Object.ExecuteScalar();

                        if (DBNull.Value.Equals(result))
                        {
                            result = null;
                        }
                    }
                });
            }
            catch (SQLiteException)
            {
                // return null, suppress exception
            }
            catch (InvalidCastException)
            {
                // return null, suppress exception
            }

            return result;
        }
        #endregion
        /// <summary>
        /// Returns the zero-based position of the first row that matches whereClause, a raw SQL
        /// condition inserted into the statement. It returns -1 when nothing matches, no data is
        /// available, whereClause is null, or the query fails.
        /// </summary>
        public long FindFirstIndexByCondition(string whereClause)
        {
            if (!IsDataAvailable)
            {
                return -1;
            }

            if (whereClause == null)
            {
                return -1;
            }
            long result = -1;
            try
            {
                _databaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // Ordering by RowId makes ExecuteScalar return the lowest matching RowID,
                    // which is the first position. This statement is built as a new SQLiteCommand
                    // on the connection rather than taken from the private cache.
                    string sql = string.Format("SELECT RowID FROM {0} WHERE {1} ORDER BY RowId", _tempTableName, whereClause);
                    using (var command = new SQLiteCommand(sql, conn))
                    {
                        var queryResult = command.ExecuteScalar();
                        if (queryResult != null && !DBNull.Value.Equals(queryResult))
                        {
                            // For example, a first match with RowID 5 gives position 4.
                            result = queryResult.ToInt64();
                            // db id must be decreased by 1, because it begins from 1, and not from 0
                            result--;
                        }
                    }
                });
            }
            catch (SQLiteException)
            {
                // return -1, suppress exception
            }
            catch (InvalidCastException)
            {
                // return -1, suppress exception
            }

            return result;
        }

        #region IDisposable Support
        private bool _disposedValue = false;

        /// <summary>
        /// When disposing, removes the connection handlers first. If the queue is still alive, it
        /// then synchronously drops the temporary table and releases the command cache on the
        /// queue. SQLite and ObjectDisposedException errors are swallowed, so those failures never
        /// escape Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    UnsubscribeDatabaseQueueConnectionEvents();
                    if (disposing && !_databaseQueue.IsDisposed)
                    {
                        if (_tempTableName != null)
                        {
                            try
                            {
                                _databaseQueue.ExecuteSync((conn) =>
                                {
                                    if (conn == null)
                                    {
                                        return;
                                    }
                                    using (var command = new SQLiteCommand(conn))
                                    {
                                        command.CommandText = "DROP TABLE IF EXISTS " + _tempTableName;
                                        command.ExecuteNonQuery();
                                    }
                                    // The name is cleared inside the queued action, after the DROP
                                    // has run.
                                    _tempTableName = null;
                                });
                            }
                            catch (SQLiteException)
                            {
                                // suppress SQLiteException
                            }
                            catch (ObjectDisposedException)
                            {
                                // suppress ObjectDisposedException
                            }
                        }
                        try
                        {
                            _databaseQueue.ExecuteSync((conn) =>
                            {
                                if (conn == null)
                                {
                                    return;
                                }
                                // The cache is released inside a queued action, the same context
                                // in which its commands are used.
                                if (_privateCommandCache != null)
                                {
                                    _privateCommandCache.ReleaseRef();
                                    _privateCommandCache = null;
                                }
                            });
                        }
                        catch (SQLiteException)
                        {
                            // suppress SQLiteException
                        }
                        catch (ObjectDisposedException)
                        {
                            // suppress ObjectDisposedException
                        }

                    }
                }

                // Set even when disposing is false, so every later call does nothing.
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Runs on the queue with its connection. It marks the data unavailable and clears the
        /// cached count before any other step, so readers that check the flag outside the queue get
        /// 0, null or -1 during the rebuild. It then drops the old table and builds the new one.
        /// </summary>
        private void ResortIntoTempTable(SQLiteConnection conn)
        {
            IsDataAvailable = false;
            _count = null;

            if (_dependentProviders != null)
            {
                foreach (var provider in _dependentProviders)
                {
                    provider.Commit();
                }
            }

            ClearTempTableAsync();

            SortIntoTempTable(conn);

            IsDataAvailable = true;
        }

        /// <summary>
        /// Queues a DROP of the current table and forgets its name at once. The name is copied to a
        /// local because _tempTableName may already refer to the new table by the time the queued
        /// drop runs.
        /// </summary>
        private void ClearTempTableAsync()
        {
            // Temporary tables are cleared automatically after connection is closed.

            if (_tempTableName != null)
            {
                var tableName = _tempTableName;
                _databaseQueue.ExecuteAsync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    using (var command = new SQLiteCommand(conn))
                    {
                        string sql = "DROP TABLE IF EXISTS " + tableName;
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }

                });
                _tempTableName = null;
            }
        }

        /// <summary>
        /// Creates a new temporary table from _sqlQuery with the bound parameters, reads the column
        /// names on the first build, and indexes the ID column. The query must produce a column
        /// named ID, or creating the index raises an SQLiteException.
        /// </summary>
        private void SortIntoTempTable(SQLiteConnection conn)
        {
            // The GUID "N" format is 32 hex digits without hyphens, so the table name is a valid
            // unquoted identifier and unique per build.
            _tempTableName = $"{nameof(SQLiteIndexCustomDataProvider)}_{Guid.NewGuid().ToString("N")}";

            using (var command = new SQLiteCommand(conn))
            {
                if (_parameters != null)
                {
                    foreach (var keyValuePair in _parameters)
                    {
                        var parameter = new System.Data.SQLite.SQLiteParameter();
                        parameter.ParameterName = keyValuePair.Key;
                        parameter.Value = keyValuePair.Value;
                        command.Parameters.Add(parameter);
                    }
                }
                command.CommandText = "CREATE TEMPORARY TABLE IF NOT EXISTS " + _tempTableName + " AS " + _sqlQuery;
                command.ExecuteNonQuery();
                command.Parameters.Clear();
                if (_columnNames == null)
                {
                    command.CommandText = "pragma table_info(" + _tempTableName + ")";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            List<Tuple<int, string>> columnInfoList = new List<Tuple<int, string>>();
                            int idCid = -1;
                            int idName = -1;
                            while (reader.Read())
                            {
                                // The ordinals of the "cid" and "name" result columns are looked
                                // up by name once, on the first row, and reused for the remaining
                                // rows.
                                if (idCid == -1 && idName == -1)
                                {
                                    for (int i = 0; i < reader.FieldCount && (idCid == -1 || idName == -1); i++)
                                    {
                                        if (idCid == -1 && reader.GetName(i).Equals("cid", StringComparison.OrdinalIgnoreCase))
                                        {
                                            idCid = i;
                                        }
                                        else if (idName == -1 && reader.GetName(i).Equals("name", StringComparison.OrdinalIgnoreCase))
                                        {
                                            idName = i;
                                        }
                                    }
                                    // If either result column is missing, reading stops and
                                    // columnInfoList stays empty, so _columnNames is not set.
                                    if (idCid == -1 || idName == -1)
                                    {
                                        break;
                                    }
                                }
                                var cid = reader.GetInt32(idCid);
                                var name = reader.GetString(idName);
                                columnInfoList.Add(new Tuple<int, string>(cid, name));
                            }
                            if (columnInfoList.Count > 0)
                            {
                                _columnNames = columnInfoList.OrderBy((columnInfo) => columnInfo.Item1).Select((columnInfo) => columnInfo.Item2).ToList();
                            }
                        }
                        // Close is called automatically in dispose.
                    }

                    _columnsTxtRepres = string.Join(",", _columnNames);
                }
                // The index name embeds the unique table name, so each rebuild gets its own index.
                command.CommandText = "CREATE INDEX IF NOT EXISTS IX_Sorted_" + _tempTableName + "_ID ON " + _tempTableName + " (ID ASC)";
                command.ExecuteNonQuery();
            }
        }


        #endregion

        /// <summary>
        /// Recreates the private cache lazily after it has been released on connection close or
        /// disposal. Callers dispose the returned slot through using.
        /// </summary>
        protected ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
            {
                _privateCommandCache = (_databaseQueue as ISQLiteCommandCacheManager).CreatePrivateCache();
            }
            return _privateCommandCache.GetCommand(cmdText);
        }
        #region Handling SQLite connection state changes
        private void SubscribeDatabaseQueueConnectionEvents()
        {
            WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(_databaseQueue, nameof(IDatabaseQueue.ConnectionTemporaryClosed), DatabaseQueue_ConnectionTemporaryClosed);
            WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(_databaseQueue, nameof(IDatabaseQueue.ConnectionReopened), DatabaseQueue_ConnectionReopened);
        }

        private void UnsubscribeDatabaseQueueConnectionEvents()
        {
            WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(_databaseQueue, nameof(IDatabaseQueue.ConnectionTemporaryClosed), DatabaseQueue_ConnectionTemporaryClosed);
            WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(_databaseQueue, nameof(IDatabaseQueue.ConnectionReopened), DatabaseQueue_ConnectionReopened);
        }

        /// <summary>
        /// Runs before the connection closes. If data is available, it copies the temporary table
        /// into a persistent backup table, reusing an existing backup name if there is one. It then
        /// marks the data unavailable, forgets the temporary name, and releases the command cache.
        /// Any failure is rethrown as DataIsNotAvailableException.
        /// </summary>
        protected virtual void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
        {
            try
            {
                if (IsDataAvailable)
                {
                    if (_backupSortedTableName == null)
                    {
                        _backupSortedTableName = $"Backup_IndexCustomDataProvider_{Guid.NewGuid().ToString("N")}";
                    }
                    SQLiteSortedDataProviderBase.CreatePersistentTableFromTempTable(_databaseQueue, _backupSortedTableName, _tempTableName);
                    IsDataAvailable = false;
                    _tempTableName = null;
                }

                if (_privateCommandCache != null)
                {
                    // Connection is about to close
                    _privateCommandCache.ReleaseRef();
                    _privateCommandCache = null;
                }
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs after the connection reopens. It copies the backup into a newly named temporary
        /// table, passing "ID", then clears the backup name and marks the data available. If no
        /// backup was made because the data was unavailable at close, nothing changes until the
        /// next Update.
        /// </summary>
        protected virtual void DatabaseQueue_ConnectionReopened(object sender, EventArgs e)
        {
            try
            {
                if (_backupSortedTableName != null)
                {
                    var tempTableName = $"{nameof(SQLiteIndexCustomDataProvider)}_{Guid.NewGuid().ToString("N")}";

                    SQLiteSortedDataProviderBase.CreateTempTableFromPersistantTable(_databaseQueue, tempTableName, _backupSortedTableName, "ID");
                    _tempTableName = tempTableName;
                    _backupSortedTableName = null;
                    IsDataAvailable = true;
                }
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException(ex.Message, ex);
            }
        }
        #endregion
    }
}
