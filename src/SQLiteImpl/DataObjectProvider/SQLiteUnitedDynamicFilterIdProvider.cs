/*
 * Maintains a temporary SQLite table that unites the rows of every ResultSet_<n> table that has a
 * matching DynamicFilter row, storing result set ID, person ID and color index. The table is built
 * lazily on the database queue under a fresh GUID-based name and gets an index on PersonID. It is
 * dropped when the queue reports the connection temporarily closed and rebuilt as soon as the
 * connection reopens. Insert and delete methods raise ContentWillBeChanged before queueing their
 * work and ContentHasBeenChanged only after that work completes successfully. Reads go through a
 * private command cache that is created on first use and released when the connection closes or
 * the object is disposed.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.UnitedDynamicFilterId;
using FTM.Data.DF.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Creates united view by resultsets persons rows
    /// </summary>
    internal class SQLiteUnitedDynamicFilterIdProvider : ISQLiteUnitedDynamicFilterIdProvider, IDisposable, ISQLDisposable
    {
        /// <summary>
        /// Every statement runs through this queue, which also supplies the connection-closed and
        /// reopened events and, through a cast, the command cache manager.
        /// </summary>
        private IDatabaseQueue _databaseQueue;
        /// <summary>
        /// Null means no united table exists on the current connection. Otherwise it holds the
        /// temporary table name, which is also embedded in the index name.
        /// </summary>
        private string _tableName = null;
        /// <summary>
        /// Created lazily by GetSQLiteCommand and set back to null whenever its reference is
        /// released, so the next command request creates a new cache.
        /// </summary>
        private ISQLitePrivateCommandCache _privateCommandCache = null;

        /// <summary>
        /// Raised synchronously on the calling thread before the database work is queued, with null
        /// or the affected person IDs as arguments.
        /// </summary>
        public event EventHandler<ContentChangedArgs1> ContentWillBeChanged;
        public event EventHandler<ContentChangedArgs1> ContentHasBeenChanged;

        public SQLiteUnitedDynamicFilterIdProvider(IDatabaseQueue databaseQueue)
        {
            this._databaseQueue = databaseQueue;
            _databaseQueue.ConnectionTemporaryClosed += DatabaseQueue_ConnectionTemporaryClosed;
            _databaseQueue.ConnectionReopened += DatabaseQueue_ConnectionReopened;
        }
        
        /// <summary>
        /// The null check runs off the queue. If the table already exists, a completed task is
        /// returned with no queue round-trip.
        /// </summary>
        public System.Threading.Tasks.Task EnsureCreated()
        {
            if (_tableName == null)
            {
                return ExecuteCommandAsync(delegate (SQLiteConnection conn)
                    {
                        if (conn == null) return;
                        EnsureCreated(conn);
                    }
                );
            }
            else
            {
                return Task.CompletedTask;
            }
        }

        public Task DeleteAllRecords(long resultSetID)
        {
            // The bulk delete passes null event args because the affected persons are not known.
            ContentWillBeChanged?.Invoke(this, null);

            var commandTask = ExecuteCommandAsync(delegate (SQLiteConnection conn)
                {
                    if (conn == null) return;
                    // The delete runs only when the table already existed. When EnsureCreated has
                    // just built it from the ResultSet_ tables, this step is skipped.
                    if (!EnsureCreated(conn))
                    {
                        var cmdText = $"DELETE FROM {_tableName} WHERE ResultSetID = @param1";

                        using (ICacheSlot<SQLiteCommand> indexCommand = GetSQLiteCommand(cmdText))
                        {
                            indexCommand.Object.Parameters.Add(new SQLiteParameter("@param1") { Value = resultSetID });
                            indexCommand.Object.ExecuteNonQuery();
                        }
                    }
                }
            );
            // The continuation runs only after a successful run, so a faulted or cancelled command
            // raises no ContentHasBeenChanged. Callers get the command task itself, so awaiting it
            // does not wait for the event handlers.
            commandTask.ContinueWith(delegate (Task tsk)
                {
                    ContentHasBeenChanged?.Invoke(this, null);
                },
                TaskContinuationOptions.OnlyOnRanToCompletion
            );
            return commandTask;
        }

        public Task DeleteAllRecords(long resultSetID, long personID, long colorIndex)
        {
            ContentWillBeChanged?.Invoke(this, new ContentChangedArgs1(personID));

            var commandTask = ExecuteCommandAsync(delegate (SQLiteConnection conn)
                {
                    if (conn == null) return;
                    if (!EnsureCreated(conn))
                    {
                        var cmdText = $"DELETE FROM {_tableName} WHERE ResultSetID = @param1 AND PersonID = @param2 AND ColorIndex = @param3";

                        using (ICacheSlot<SQLiteCommand> indexCommand = GetSQLiteCommand(cmdText))
                        {
                            indexCommand.Object.Parameters.Add(new SQLiteParameter("@param1") { Value = resultSetID });
                            indexCommand.Object.Parameters.Add(new SQLiteParameter("@param2") { Value = personID });
                            indexCommand.Object.Parameters.Add(new SQLiteParameter("@param3") { Value = colorIndex });
                            indexCommand.Object.ExecuteNonQuery();
                        }
                    }
                }
            );
            commandTask.ContinueWith(delegate (Task tsk)
                {
                    ContentHasBeenChanged?.Invoke(this, new ContentChangedArgs1(personID));
                },
                TaskContinuationOptions.OnlyOnRanToCompletion
            );
            return commandTask;
        }

        public Task InsertPersons(long resultSetID, IEnumerable<long> persons)
        {
            ContentWillBeChanged?.Invoke(this, new ContentChangedArgs1(persons));
            
            var commandTask = ExecuteCommandAsync(delegate (SQLiteConnection conn)
                {
                    if (conn == null) return;
                    if (!EnsureCreated(conn))
                    {
                        using (var transaction = conn.BeginTransaction())
                        {
                            // The same sequence is read by ContentWillBeChanged, by this
                            // enumerator and again by ContentHasBeenChanged, so it must yield the
                            // same items every time.
                            var enumerator = persons.GetEnumerator();

                            // The helper calls the fill delegate once per row. Each call advances
                            // the enumerator one person and writes resultSetID and the person into
                            // the two parameters, and returning false ends the batch. ColorIndex
                            // is not listed, so it takes its column default of 0.
                            SQLiteHelpers.InsertBunchOfItemsCachedCommands(
                                conn,
                                _tableName,
                                new string[] { "ResultSetID", "PersonID" },
                                delegate (SQLiteParameter[] sqlParams)
                                {
                                    bool res = enumerator.MoveNext();
                                    if (res)
                                    {
                                        sqlParams[0].Value = resultSetID;
                                        sqlParams[1].Value = enumerator.Current;
                                    }
                                    return res;
                                },
                                delegate (string cmdText)
                                {
                                    return GetSQLiteCommand(cmdText);
                                }, 
                                usePreparedCommand: false  // resultsets are not known in advanced, and may be too few records to prepare though
                            );

                            // Commits only after every person has been inserted; an exception
                            // before this point disposes the transaction uncommitted, so the batch
                            // rolls back.
                            transaction.Commit();
                        }
                    }
                }
            );
            commandTask.ContinueWith(delegate (Task tsk)
                {
                    ContentHasBeenChanged?.Invoke(this, new ContentChangedArgs1(persons));
                },
                TaskContinuationOptions.OnlyOnRanToCompletion
            );
            return commandTask;
        }

        public Task InsertPersonsWithColorIndex(long resultSetID, IEnumerable<Tuple<long, long>> persons)
        {
            // Only the person IDs from Item1 go to the events; Item2 is written as the color
            // index.
            ContentWillBeChanged?.Invoke(this, new ContentChangedArgs1(persons.Select(pc => pc.Item1)));
            
            var commandTask = ExecuteCommandAsync(delegate (SQLiteConnection conn)
                {
                    if (conn == null) return;
                    if (!EnsureCreated(conn))
                    {
                        using (var transaction = conn.BeginTransaction())
                        {
                            var enumerator = persons.GetEnumerator();

                            SQLiteHelpers.InsertBunchOfItemsCachedCommands(
                                conn,
                                _tableName,
                                new string[] { "ResultSetID", "PersonID", "ColorIndex" },
                                delegate (SQLiteParameter[] sqlParams)
                                {
                                    bool res = enumerator.MoveNext();
                                    if (res)
                                    {
                                        sqlParams[0].Value = resultSetID;
                                        sqlParams[1].Value = enumerator.Current.Item1;
                                        sqlParams[2].Value = enumerator.Current.Item2;
                                    }
                                    return res;
                                },
                                delegate (string cmdText)
                                {
                                    return GetSQLiteCommand(cmdText);
                                }, 
                                usePreparedCommand: false  // resultsets are not known in advanced, and may be too few records to prepare though
                            );

                            transaction.Commit();
                        }
                    }
                }
            );

            commandTask.ContinueWith(delegate (Task tsk)
                {
                    ContentHasBeenChanged?.Invoke(this, new ContentChangedArgs1(persons.Select(pc => pc.Item1)));
                },
                TaskContinuationOptions.OnlyOnRanToCompletion
            );
            return commandTask;
        }

        public Task<List<(long ID, long ColorIndex)>> GetColorsForPersonAsync(
            long personID, CancellationToken ct = default)
        {
            List<(long resultSetID, long indexInDatabaseTable)> colors = null;
            // The synchronous queue call runs on a thread-pool task. The token cancels the task if
            // it has not started yet and is checked again once the connection is available.
            var commandTask = Task.Run(() =>
                ExecuteCommandSync(delegate (SQLiteConnection conn)
                    {
                        if (conn == null) return;
                        ct.ThrowIfCancellationRequested();
                        colors = GetColorsForPerson(conn, personID, ct);
                    }
                ), ct
            ).ContinueWith(
                prevTsk =>
                {
                    // Rethrows the first inner exception so callers see, for example,
                    // DataIsNotAvailableException rather than an AggregateException.
                    if (prevTsk.Status == TaskStatus.Faulted)
                    {
                        throw prevTsk.Exception.InnerException;
                    }
                    
                    // Null when the queue supplied no connection. The tuple names differ from the
                    // return type, but tuples convert by position, so (resultSetID, index) becomes
                    // (ID, ColorIndex).
                    return colors;
                }, ct
            );

            return commandTask;
        }

        public List<(long ID, long ColorIndex)> GetColorsForPerson(long personID)
        {
            List<(long resultSetID, long indexInDatabaseTable)> colors = null;
            ExecuteCommandSync(delegate (SQLiteConnection conn)
            {
                if (conn == null) return;
                colors = GetColorsForPerson(conn, personID);
            });
            return colors;
        }
        /// <summary>
        /// Unlike the insert and delete methods, this query runs even when EnsureCreated has just
        /// built the table, because the fresh table already holds the ResultSet_ rows.
        /// </summary>
        private List<(long resultSetID, long indexInDatabaseTable)> GetColorsForPerson(SQLiteConnection conn, long personID, CancellationToken ct = default)
        {
            var result = new List<(long resultSetID, long indexInDatabaseTable)>();

            EnsureCreated(conn);
            var cmdText = $"SELECT ResultSetID, ColorIndex FROM {_tableName} WHERE PersonID = ?";
            using(var indexCommand = GetSQLiteCommand(cmdText))
            {
                indexCommand.Object.CommandText = cmdText;
                indexCommand.Object.Parameters.Add(new SQLiteParameter { Value = personID });
                using (var r = indexCommand.Object.ExecuteReader())
                {
                    while (r.Read())
                    {
                        long resultSetId = r.GetValue(0).ToInt64();
                        // ColorIndex is read as a 32-bit value and widened back to long when it is
                        // added to the list.
                        int colorIndex = r.GetValue(1).ToInt32();
                        result.Add((resultSetId, colorIndex));
                    }
                }
            }

            return result;
        }

        private bool EnsureCreated(SQLiteConnection conn)
        {
            // The return value is true only when this call built the table, which the insert and
            // delete methods use to skip their own change.
            bool needsToRecreate = _tableName == null;

            if (needsToRecreate)
            {
                CreateResultSetUnitedTable(conn);
            }
            
            return needsToRecreate;
        }

        private void CreateResultSetUnitedTable(SQLiteConnection conn)
        {
            using (var command = new SQLiteCommand(conn))
            {
                // Lists tables named ResultSet_<n> and parses the suffix as an integer, so
                // ResultSet_42 yields 42. The join keeps only those whose number equals a
                // DynamicFilter ID.
                string cmdText = @"WITH ResultSets as (select name, CAST(SUBSTR(name, LENGTH('ResultSet_') + 1, LENGTH(name) - LENGTH('ResultSet_')) as INTEGER) AS ResultSetID from sqlite_master where type = 'table' and INSTR(name, 'ResultSet_') = 1) SELECT ResultSets.Name as ResultSetsName, ResultSets.ResultSetID as ResultSetID FROM DynamicFilter JOIN ResultSets ON DynamicFilter.ID = ResultSets.ResultSetID";
                command.CommandText = cmdText;
                // All names are read and the reader is closed before the same command object is
                // reused for the CREATE and INSERT statements below.
                List<(string resultSetTableName, long resultSetID)> resultSetIDList = new List<(string, long)>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        resultSetIDList.Add((reader.GetString(0), reader.GetValue(1).ToInt64()));
                    }
                }
                // The "N" format gives 32 hex digits with no hyphens, so each rebuild gets a new
                // table name that is valid as an identifier.
                _tableName = "UnitedResultSet_" + Guid.NewGuid().ToString("N");
                cmdText = $"CREATE TEMPORARY TABLE {_tableName} (ResultSetID INTEGER, PersonID INTEGER, ColorIndex INTEGER NOT NULL DEFAULT 0)";
                command.CommandText = cmdText;
                command.ExecuteNonQuery();

                var sb = new StringBuilder();
                var resultSetIDEnumerator = resultSetIDList.GetEnumerator();
                bool hasMore;
                // Appends one INSERT ... SELECT per result set table; every such table must have
                // PersonID and ColorIndex columns.
                do
                {
                    hasMore = resultSetIDEnumerator.MoveNext();
                    if (hasMore)
                    {
                        var tuple = resultSetIDEnumerator.Current;

                        sb.Append(string.Format
                        (
                            "INSERT INTO {0} (ResultSetID, PersonID, ColorIndex) SELECT {1}, {2}.PersonID, {3}.ColorIndex FROM {4};",
                            _tableName, tuple.resultSetID, tuple.resultSetTableName, tuple.resultSetTableName, tuple.resultSetTableName)
                        );
                    }

                    // A batch is run once the text reaches 100000 characters or the list ends,
                    // which keeps each multi-statement command bounded. The length check skips the
                    // final run when there was nothing to copy.
                    if (!hasMore || sb.Length >= 100000)
                    {
                        if (sb.Length > 0)
                        {
                            command.CommandText = sb.ToString();
                            command.ExecuteNonQuery();
                            sb.Clear();
                        }
                    }
                }
                while (hasMore);

                // The PersonID index serves the per-person color lookup and the delete by person.
                cmdText = $"CREATE INDEX INDEX_{_tableName} ON {_tableName} (PersonID)";
                command.CommandText = cmdText;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Cancellation and out-of-memory errors pass through unchanged. Any other failure,
        /// including one already wrapped, becomes DataIsNotAvailableException with an empty
        /// message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ExecuteCommandSync(Action<SQLiteConnection> action)
        {
            try
            {
                _databaseQueue.ExecuteSync(action);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DataIsNotAvailableException("", e);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected async Task ExecuteCommandAsync(Action<SQLiteConnection> action)
        {
            try
            {
                await _databaseQueue.ExecuteAsync(action);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DataIsNotAvailableException("", e);
            }
        }

        /// <summary>
        /// The first call casts the queue to ISQLiteCommandCacheManager, so a queue without that
        /// interface throws InvalidCastException here.
        /// </summary>
        protected ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
            {
                _privateCommandCache = ((ISQLiteCommandCacheManager)_databaseQueue).CreatePrivateCache();
            }
            return _privateCommandCache.GetCommand(cmdText);
        }

        #region _databaseManager event handlers
        private void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
        {
            // release the reference to the command which references connection
            // so the DOP can be garbage collected if required
            try
            {
                // The cache reference is released before the table is dropped, and the field is
                // cleared so later commands build a new cache.
                if (_privateCommandCache != null)
                {
                    _privateCommandCache.ReleaseRef();
                    _privateCommandCache = null;
                }
                // The drop runs only with a live connection and a known table. The name is cleared
                // afterwards either way, so the next EnsureCreated builds a new table.
                ExecuteCommandSync(delegate (SQLiteConnection conn)
                    {
                        if (conn == null || _tableName == null) return;
                        using(var command = conn.CreateCommand())
                        {
                            command.CommandText = $"DROP TABLE {_tableName}";
                            command.ExecuteNonQuery();
                        }
                    }
                );
                _tableName = null;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, leaves this handler as
                // DataIsNotAvailableException.
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// Rebuilds the united table immediately instead of waiting for the next query.
        /// </summary>
        private void DatabaseQueue_ConnectionReopened(object sender, System.EventArgs e)
        {
            ExecuteCommandSync(delegate (SQLiteConnection conn)
                {
                    if (conn == null) return;
                    EnsureCreated(conn);
                }
            );
        }
        #endregion

        #region DOP disposable
        private bool _disposedValue = false;

        /// <summary>
        /// Queue work is scheduled only when a cache exists to release. The united table itself is
        /// not dropped here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (_privateCommandCache != null)
                    {
                        ExecuteCommandSync(delegate (SQLiteConnection conn)
                            {
                                Dispose(conn);
                            }
                        );
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Safe to call repeatedly: a null cache is skipped and the field is always left null.
        /// </summary>
        public void Dispose(SQLiteConnection conn)
        {
            // Release references in order to prevent the lock
            // on a connection in case of
            // garbage collector
            _privateCommandCache?.ReleaseRef();
            _privateCommandCache = null;
        }
        #endregion
        /// <summary>
        /// Builds the table first if needed and returns 0 when there is no connection or the scalar
        /// comes back null or DBNull.
        /// </summary>
        internal long GetCount()
        {
            long res = 0;
            ExecuteCommandSync(delegate (SQLiteConnection conn)
                {
                    if (conn == null) return;
                    EnsureCreated(conn);
                    using (var cmd = new SQLiteCommand($"SELECT count() FROM {_tableName}", conn))
                    {
                        object tmp = cmd.ExecuteScalar();
                        if (tmp != null && !DBNull.Value.Equals(tmp))
                            res = tmp.ToInt64();
                    }
                }
            );
            return res;
        }
    }
}
