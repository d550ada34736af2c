/*
 * Keeps a sorted view of data objects in a temporary SQLite table and answers positional queries
 * against it: row counts, index↔ID lookups, page fetches and searches. A subclass fills the table
 * named by TempTableName in SortIntoTempTable; Sort runs that on the database queue and only then
 * sets IsSorted, which every query checks first. Until then, queries return 0, -1, null or empty
 * results. Zero-based indices map to the temp table's one-based RowID, so the code relies on
 * RowIDs running from 1 upward in sort order. Commands come from a lazily created private command
 * cache that is dropped when the queue reports a temporary connection close and on Dispose. Static
 * helpers copy sorted tables between temporary and persistent storage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Most query members swallow SQLiteException and InvalidCastException and return their default
    /// result (-1, null, false, 0 or an empty list), so callers cannot tell a failed query from one
    /// with no match.
    /// </summary>
    internal abstract class SQLiteSortedDataProviderBase : ISortedDataProvider, IDisposable
    {
        #region Fields
        /// <summary>
        /// Supplies the source table name for GetFromClause and builds IDataObject instances from
        /// reader rows.
        /// </summary>
        private ISQLiteDataObjectProvider _dataProvider;
        /// <summary>
        /// Created on the first GetSQLiteCommand call and released, then set to null, by Dispose or
        /// when the queue's connection is temporarily closed; the next command request creates a
        /// new one.
        /// </summary>
        private ISQLitePrivateCommandCache _privateCommandCache;
        /// <summary>
        /// Cached row count of the temp table; null means it is not known yet, and ClearAllCaches
        /// resets it so the next Count read queries again.
        /// </summary>
        private long? _count;
        #endregion //Fields

        #region ctor
        public SQLiteSortedDataProviderBase(ISQLiteDataObjectProvider slimDataProvider, IDatabaseQueue databaseQueue)
        {
            if (slimDataProvider == null)
            {
                throw new ArgumentNullException("'slimDataProvider' parameter is null");
            }

            if (databaseQueue == null)
            {
                throw new ArgumentNullException("'databaseQueue' parameter is null");
            }

            _dataProvider = slimDataProvider;
            DatabaseQueue = databaseQueue;

            // The subscription is what lets the command cache be discarded when the connection
            // closes; Dispose removes it unless the queue is already disposed.
            SubscribeDatabaseQueueConnectionEvents();
        }
        #endregion //ctor


        #region ISortedDataProvider
        /// <summary>
        /// Set only after SortIntoTempTable completes without throwing, so a failed or skipped sort
        /// leaves every query in its empty-result state.
        /// </summary>
        public bool IsSorted { get; protected set; }

        protected IDatabaseQueue DatabaseQueue { get; private set; }

        public Task Sort()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            // Runs asynchronously on the queue; if the queue hands over a null connection, the
            // lambda returns and IsSorted stays unchanged.
            return DatabaseQueue.ExecuteAsync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }

                try
                {
                    SortIntoTempTable(conn);
                    IsSorted = true;
                }
                catch (SQLiteException sqlEx)
                {
                    // Unlike the query methods, a sort failure is not swallowed: it is wrapped and
                    // surfaces through the returned task.
                    throw new DataIsNotAvailableException("Sort()", sqlEx);
                }
            });
        }

        public virtual long Count
        {
            get
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
                }

                if (!IsSorted)
                {
                    return 0;
                }

                // The count is computed once per cache lifetime; later reads reuse _count until
                // ClearAllCaches sets it back to null.
                if (!_count.HasValue)
                {
                    try 
                    {
                        DatabaseQueue.ExecuteSync(conn =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            string cmdText = string.Format("SELECT count() FROM {0}", TempTableName);
                            using (var scope = GetSQLiteCommand(cmdText))
                            {
                                object cntPeople = scope.Object.ExecuteScalar();
                                _count = cntPeople.ToInt64();
                            }
                        });
                    }
                    catch (SQLiteException) { }
                    catch (InvalidCastException) { }
                }

                // Still null when the connection was null or the query threw, in which case 0 is
                // reported and the query is retried on the next read.
                if (!_count.HasValue)
                {
                    return 0;
                }
                return _count.Value;
            }
        }

        public IEnumerable<SortDescriptor> SortOptions { get; protected set; }

        public virtual long GetIndexByObjectId(long objectId)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return -1;
            }

            if (objectId <= 0)
            {
                return -1;
            }

            long result = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    // The parameter is positional ('?'), bound by the single SQLiteParameter added
                    // below.
                    string sqlCmd = string.Format("SELECT RowID FROM {0} WHERE ID = ?", TempTableName);
                    using (var scope = GetSQLiteCommand(sqlCmd))
                    {
                        var paramId = new SQLiteParameter();
                        paramId.Value = objectId;
                        scope.Object.Parameters.Add(paramId);

                        object obj = scope.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            result = obj.ToInt64();
                            // RowID is one-based while indices are zero-based: an object stored at
                            // RowID 3 is reported as index 2. A missing ID leaves result at -1.
                            --result;
                        }
                    }
                });
            }
            catch(SQLiteException) {}
            catch (InvalidCastException) { }

            return result;
        }

        public virtual IDataObject GetObjectByIndex(long index)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return null;
            }

            if (index < 0)
            {
                return null;
            }

            IDataObject result = null;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // The temp table is joined to the source (table name or FROM text from
                    // GetFromClause, aliased Source) on ID, and only Source columns are returned,
                    // so the object is built from the full source row rather than the temp table's
                    // copy.
                    string sqlCmd = string.Format("SELECT Source.* FROM {0},{1} AS Source WHERE {0}.RowID = ? AND {0}.ID = Source.ID", TempTableName, GetFromClause());
                    using (var scope = GetSQLiteCommand(sqlCmd))
                    {
                        var paramId = new SQLiteParameter();
                        // Index 0 maps to RowID 1; an index past the last row matches nothing and
                        // returns null.
                        paramId.Value = index + 1;
                        scope.Object.Parameters.Add(paramId);

                        using (SQLiteDataReader reader = scope.Object.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                reader.Read();
                                result = _dataProvider.CreateDataObjectFromSQLReader(reader, false);
                            }
                        }
                    }
                });
            }
            catch  (SQLiteException)  {}
            catch (InvalidCastException) { }

            return result;
        }

        public IList<IDataObject> FetchRange(int startIndex, int count)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                // Returns null when unsorted but an empty list for a negative start, so callers
                // must handle both.
                return null;
            }

            var result = new List<IDataObject>();
            if (startIndex < 0)
            {
                return result;
            }

            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // Reads the temp table only, without joining the source, so the data objects
                    // are built from whatever columns the subclass copied into the temp table.
                    string cmdText
                        = "SELECT * FROM " + TempTableName + " WHERE RowID >= @start AND RowID <= @end";
                    using (var scope = GetSQLiteCommand(cmdText))
                    {
                        scope.Object.Parameters.Add(new SQLiteParameter("@start", startIndex + 1)); 
                        // Inclusive RowID range: startIndex 10 with count 5 selects RowIDs 11
                        // through 15, that is indices 10 to 14. A count of 0 gives @end below
                        // @start and an empty list.
                        scope.Object.Parameters.Add(new SQLiteParameter("@end", startIndex + count));

                        using (SQLiteDataReader reader = scope.Object.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(_dataProvider.CreateDataObjectFromSQLReader(reader, false));
                            }
                        }
                    }
                });
            }
            catch  (SQLiteException)  {}
            catch (InvalidCastException) { }

            return result;
        }

        public virtual long GetObjectIdByIndex(long index)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return -1;
            }

            if (index < 0)
            {
                return -1;
            }

            long result = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    // Delegates to the protected overload, which runs on the connection already
                    // supplied by the queue.
                    result = GetObjectIdByIndex(conn, index);
                });
            }
            catch (SQLiteException) { }
            catch (InvalidCastException) { }
            return result;
        }

        public virtual long FindFirstIndex(string columnName, string predicateString)
        { 
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return -1;
            }

            if (string.IsNullOrEmpty(predicateString))
            {
                return -1;
            }

            // Empty or null text yields -1 before any query; the search goes through the
            // STARTSWITH SQL function with the text as first argument and the source column as
            // second.
            return FindFirstIndexImpl(columnName, "STARTSWITH", predicateString);
        }
        public virtual long FindNextIndex(string columnName, string predicateString, long index)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return -1;
            }

            if (string.IsNullOrEmpty(predicateString))
            {
                return -1;
            }

            // The index is where the forward search begins, and that position itself can match;
            // see FindNextIndexImpl.
            return FindNextIndexImpl(columnName, "STARTSWITH", predicateString, index);
        }
        public virtual long FindPrevIndex(string columnName, string predicateString, long index)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return -1;
            }

            if (string.IsNullOrEmpty(predicateString))
            {
                return -1;
            }

            // Searches backward from and including the given index; see FindPrevIndexImpl.
            return FindPrevIndexImpl(columnName, "STARTSWITH", predicateString, index);
        }

        public virtual long FindFirstIndexRegexp(string columnName, string regexp)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return -1;
            }

            // Unlike the STARTSWITH variants, an empty pattern is not rejected here, and a null
            // one is bound as an empty string by the Impl method.
            return FindFirstIndexImpl(columnName, "REGEXP", regexp);
        }
        public virtual long FindNextIndexRegexp(string columnName, string regexp, long index)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return -1;
            }

            return FindNextIndexImpl(columnName, "REGEXP", regexp, index);
        }
        public virtual long FindPrevIndexRegexp(string columnName, string regexp, long index)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (!IsSorted)
            {
                return -1;
            }

            return FindPrevIndexImpl(columnName, "REGEXP", regexp, index);
        }

        /// <summary>
        /// Returns the IDs, not the indices, of all matching objects, in sorted order. The query
        /// runs in Task.Run, which then blocks on the queue's synchronous execution.
        /// </summary>
        public virtual Task<List<long>> FindAllIdx(string columnName, string predicateString)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            if (!IsSorted)
            {
                return Task.FromResult(new List<long>());
            }

            Task<List<long>> task = Task.Run(() =>
            {
                var result = new List<long>();
                try
                {
                    DatabaseQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            // Text containing '%' or '_' is treated as a LIKE pattern, otherwise
                            // as a STARTSWITH prefix: "Sm%" gives "Source.Name like @predicate",
                            // "Smith" gives "STARTSWITH(@predicate, Source.Name)". For null text,
                            // both '?.' checks yield null, the lifted comparison is false, and
                            // STARTSWITH is used with an empty string.
                            string predicate =
                                predicateString?.IndexOf('%') >= 0 || predicateString?.IndexOf('_') >= 0
                                ? "Source." + columnName + " like @predicate"
                                : "STARTSWITH(@predicate, Source." + columnName + ")";

                            // A fresh SQLiteCommand is built here instead of a cached one. The
                            // column name is inserted as SQL text, and only the predicate value is
                            // bound as a parameter.
                            using (var cmd = new SQLiteCommand("SELECT " + TempTableName + ".ID FROM " + TempTableName + "," + GetFromClause() + " AS Source WHERE " + TempTableName + ".ID = Source.ID AND " + predicate + " ORDER BY " + TempTableName + ".RowID", conn))
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@predicate", predicateString ?? string.Empty));

                                using (SQLiteDataReader reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        result.Add(reader.GetInt64(0));
                                    }
                                }
                            }
                        }
                    );
                }
                catch (SQLiteException) { }
                catch (InvalidCastException) { }

                return result;
            });

            return task;
        }

        /// <summary>
        /// Same matching as the single-column overload, but every (column, text) pair must match,
        /// since the conditions are joined with AND.
        /// </summary>
        public virtual Task<List<long>> FindAllIdx(params (string columnName, string predicateString)[] parameters)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            // Any blank column name rejects the whole call before the sort state is even checked.
            if (parameters == null 
                || parameters.Length == 0 
                || parameters.Any(a => string.IsNullOrWhiteSpace(a.columnName)))
            {
                throw new ArgumentException("parameters");
            }

            if (!IsSorted)
            {
                return Task.FromResult(new List<long>());
            }

            var task = Task.Run(() =>
            {
                var result = new List<long>();
                try
                {
                    DatabaseQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            var predicates = new List<string>();
                            var sqlParameters = new List<SQLiteParameter>();
                            foreach(var param in parameters)
                            {
                                string column = param.columnName;
                                string predicateString = param.predicateString;
                                // Names are numbered by how many predicates exist so far, giving
                                // @predicate0, @predicate1 and so on, so each pair binds its own
                                // value.
                                string paramName = "@predicate" + predicates.Count;

                                string predicate =
                                    predicateString?.IndexOf('%') >= 0 || predicateString?.IndexOf('_') >= 0
                                        ? "Source." + column + " like " + paramName
                                        : "STARTSWITH(" + paramName + ", Source." + column + ")";
                                predicates.Add(predicate);
                                sqlParameters.Add(new SQLiteParameter(paramName, predicateString ?? string.Empty));
                            }


                            // Two pairs give "... WHERE T.ID = Source.ID AND
                            // STARTSWITH(@predicate0, Source.A) AND Source.B like @predicate1
                            // ORDER BY T.RowID".
                            string cmdText = "SELECT " + TempTableName + ".ID FROM " + TempTableName + "," + GetFromClause() + " AS Source WHERE " + TempTableName + ".ID = Source.ID AND " + string.Join(" AND ", predicates) + " ORDER BY " + TempTableName + ".RowID";
                            using (var cmd = new SQLiteCommand(cmdText, conn))
                            {
                                foreach (var sqlParameter in sqlParameters)
                                {
                                    cmd.Parameters.Add(sqlParameter);
                                }

                                using (SQLiteDataReader reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        result.Add(reader.GetInt64(0));
                                    }
                                }
                            }
                        }
                    );
                }
                catch (SQLiteException) { }
                catch (InvalidCastException) { }

                return result;
            });

            return task;
        }

        /// <summary>
        /// Unlike the other queries, this one checks neither IsDisposed nor IsSorted before
        /// querying.
        /// </summary>
        public bool HasRowsByRegExp(string columnName, string predicateString)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            bool result = false;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // GetFromClause is wrapped in parentheses, so the source can be a table name
                    // or a subquery text. Only source rows whose ID is also present in the temp
                    // table are tested.
                    string sqlCmd
                        = "SELECT EXISTS(SELECT RowID FROM (" + GetFromClause()
                        + ")WHERE REGEXP(?, " + columnName + ") AND ID in (SELECT ID FROM " + TempTableName + "))";
                    using (var scope = GetSQLiteCommand(sqlCmd))
                    {
                        var paramPredicate = new SQLiteParameter();
                        paramPredicate.Value = predicateString ?? string.Empty;
                        scope.Object.Parameters.Add(paramPredicate);

                        object obj = scope.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            // EXISTS yields 1 or 0, so the result is true only when at least one
                            // row matched.
                            result = obj.ToInt64() == 1;
                        }
                    }
                });
            }
            catch (SQLiteException) { }
            catch (InvalidCastException) { }

            return result;
        }

        public virtual IList<long> GetOrderedIDs()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            var result = new List<long>();
            if (!IsSorted)
            {
                return result;
            }

            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // Ordering by RowID returns IDs in sorted order, so position i in the list
                    // equals index i for the other methods.
                    string cmdText = string.Format("SELECT ID FROM {0} ORDER BY RowID", TempTableName);
                    using (var scope = GetSQLiteCommand(cmdText))
                    {
                        using (SQLiteDataReader reader = scope.Object.ExecuteReader())
                        {
                            while (reader.Read())
                            {

                                result.Add(reader.GetInt64(0));
                            }
                        }
                    }
                });
            }
            catch (SQLiteException) { }
            catch (InvalidCastException) { }

            return result;
        }
        #endregion //ISortedDataProvider


        #region IDisposable
        protected bool IsDisposed { get; private set; }

        /// <summary>
        /// Returns early when called without disposing or once the queue is disposed; in that case
        /// neither the event handler nor the command cache is released, yet Dispose still marks the
        /// object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (DatabaseQueue.IsDisposed)
            {
                return;
            }

            UnsubscribeDatabaseQueueConnectionEvents();

            if (_privateCommandCache != null)
            {
                _privateCommandCache.ReleaseRef();
                _privateCommandCache = null;
            }
        }

        /// <summary>
        /// Repeated calls are ignored because IsDisposed is set after the first Dispose(true).
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            Dispose(true);
            IsDisposed = true;
        }
        #endregion //IDisposable

        /// <summary>
        /// Returns a cache slot that callers dispose with 'using'. The private cache comes from
        /// casting DatabaseQueue to ISQLiteCommandCacheManager, so the queue must implement that
        /// interface.
        /// </summary>
        protected ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
            {
                _privateCommandCache = (DatabaseQueue as ISQLiteCommandCacheManager).CreatePrivateCache();
            }
            return _privateCommandCache.GetCommand(cmdText);
        }

        /// <summary>
        /// Must create and fill TempTableName so that RowID order equals the sort order; it runs on
        /// the queue's connection inside Sort.
        /// </summary>
        protected abstract void SortIntoTempTable(SQLiteConnection conn);

        /// <summary>
        /// Adds the "ORDER BY " keyword to the column list built by SortDescriptorHelper, for use
        /// by subclass sort statements.
        /// </summary>
        protected static string GetSQLSortRepresentation(IEnumerable<SortDescriptor> options)
        {
            return "ORDER BY " + SortDescriptorHelper.GetSQLClauseRepresentation(options);
        }

        /// <summary>
        /// Must be called with a queue connection already in hand, as the public overload does.
        /// Index 0 reads RowID 1; a missing row leaves -1.
        /// </summary>
        protected virtual long GetObjectIdByIndex(SQLiteConnection conn, long index)
        {
            long result = -1;

            string sqlCmd = string.Format("SELECT ID FROM {0} WHERE RowID = ?", TempTableName);
            using (var scope = GetSQLiteCommand(sqlCmd))
            {
                var paramIndex = new SQLiteParameter();
                paramIndex.Value = index + 1;
                scope.Object.Parameters.Add(paramIndex);

                object obj = scope.Object.ExecuteScalar();
                if (obj != null && !DBNull.Value.Equals(obj))
                {
                    result = obj.ToInt64();
                }
            }
            return result;
        }
        /// <summary>
        /// Subclasses may override this to search a different source; FindAllIdx and the Find*Impl
        /// methods alias the returned text as Source, and HasRowsByRegExp wraps it in parentheses.
        /// </summary>
        protected virtual string GetFromClause()
        {
            return _dataProvider.TableName;
        }

        /// <summary>
        /// sqlOperator names the SQL function applied as operator(predicate, Source.column), for
        /// example STARTSWITH or REGEXP.
        /// </summary>
        protected virtual long FindFirstIndexImpl(string columnName, string sqlOperator, string predicateString)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            long result = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // No LIMIT is used: ExecuteScalar takes the first column of the first row,
                    // which by the ORDER BY is the lowest matching RowID.
                    string sqlCmd
                        = "SELECT " + TempTableName + ".RowID FROM " + TempTableName + ","
                        + GetFromClause() + " AS Source WHERE "
                        + TempTableName + ".ID = Source." + "ID AND "
                        + sqlOperator + "(?, Source." + columnName + ")"
                        + " ORDER BY " + TempTableName + ".RowID";
                    using (var scope = GetSQLiteCommand(sqlCmd))
                    {
                        var paramPredicate = new SQLiteParameter();
                        paramPredicate.Value = predicateString ?? string.Empty;
                        scope.Object.Parameters.Add(paramPredicate);

                        object obj = scope.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            result = obj.ToInt64();
                            // Converts the one-based RowID to a zero-based index; no match leaves
                            // -1.
                            --result;
                        }
                    }
                });
            }
            catch (SQLiteException) { }
            catch (InvalidCastException) { }
            return result;
        }
        protected virtual long FindNextIndexImpl(string columnName, string sqlOperator, string predicateString, long index)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            long result = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // "RowID >= ?" is inclusive: from index 4 the search starts at RowID 5, so the
                    // object at index 4 itself can be returned. A match at RowID 7 gives index 6.
                    string sqlCmd
                        = "SELECT " + TempTableName + ".RowID FROM " + TempTableName + ","
                        + GetFromClause() + " AS Source WHERE "
                        + TempTableName + ".RowID >= ? AND "
                        + TempTableName + ".ID = Source." + "ID AND "
                        + sqlOperator + "(?, Source." + columnName + ")"
                        + " ORDER BY " + TempTableName + ".RowID ASC LIMIT 1";
                    using (var scope = GetSQLiteCommand(sqlCmd))
                    {
                        // Parameters are positional, so the index must be added before the
                        // predicate to follow the order of the '?' marks in the SQL text.
                        var idx = new SQLiteParameter();
                        idx.Value = index + 1;
                        scope.Object.Parameters.Add(idx);

                        var paramPredicate = new SQLiteParameter();
                        paramPredicate.Value = predicateString ?? string.Empty;
                        scope.Object.Parameters.Add(paramPredicate);

                        object obj = scope.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            result = obj.ToInt64();
                            --result;
                        }
                    }
                });
            }
            catch (SQLiteException) { }
            catch (InvalidCastException) { }
            return result;
        }
        protected virtual long FindPrevIndexImpl(string columnName, string sqlOperator, string predicateString, long index)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            long result = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // The mirror of FindNextIndexImpl: "RowID <= ?" with DESC LIMIT 1 returns the
                    // nearest match at or before the given index.
                    string sqlCmd
                        = "SELECT " + TempTableName + ".RowID FROM " + TempTableName + ","
                        + GetFromClause() + " AS Source WHERE "
                        + TempTableName + ".RowID <= ? AND "
                        + TempTableName + ".ID = Source." + "ID AND "
                        + sqlOperator + "(?, Source." + columnName + ")"
                        + " ORDER BY " + TempTableName + ".RowID DESC LIMIT 1";
                    using (var scope = GetSQLiteCommand(sqlCmd))
                    {
                        // As in the forward search, the bound index is index + 1 and must precede
                        // the predicate parameter.
                        var idx = new SQLiteParameter();
                        idx.Value = index + 1;
                        scope.Object.Parameters.Add(idx);

                        var paramPredicate = new SQLiteParameter();
                        paramPredicate.Value = predicateString ?? string.Empty;
                        scope.Object.Parameters.Add(paramPredicate);

                        object obj = scope.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            result = obj.ToInt64();
                            --result;
                        }
                    }
                });
            }
            catch (SQLiteException) { }
            catch (InvalidCastException) { }

            return result;

        }


        /// <summary>
        /// Inserted unquoted into every SQL statement, so it must be a valid SQLite identifier.
        /// </summary>
        protected abstract string TempTableName { get; }

        /// <summary>
        /// The base version only forgets the count, so the next Count read queries the table again;
        /// overrides can clear their own caches too.
        /// </summary>
        protected virtual void ClearAllCaches()
        {
            _count = null;
        }
        private void SubscribeDatabaseQueueConnectionEvents()
        {
            // The event is named by string, so a rename on IDatabaseQueue would not be caught at
            // compile time.
            WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(DatabaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);
        }

        private void UnsubscribeDatabaseQueueConnectionEvents()
        {
            WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(DatabaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);
        }

        /// <summary>
        /// Cached commands are tied to the closed connection, so the cache is released and a new
        /// one is created on the next GetSQLiteCommand call.
        /// </summary>
        private void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
        {
            _privateCommandCache?.ReleaseRef();
            _privateCommandCache = null;
        }

        /// <summary>
        /// Note the argument order: persistent name first, temp name second, while the private
        /// helper takes them the other way round. The copy runs before the temp table is dropped,
        /// in one queue call with one command.
        /// </summary>
        internal static void CreatePersistentTableFromTempTable(IDatabaseQueue databaseQueue, string persistentTableName, string tempTableName)
        {
            ExecuteSync(databaseQueue, (SQLiteCommand cmd) =>
            {
                CreatePersistantTableFromTempTableOnly(cmd, tempTableName, persistentTableName);
                DeleteTable(cmd, tempTableName);
            });
        }

        /// <summary>
        /// Copies without dropping the source temp table.
        /// </summary>
        internal static void CreatePersistentTableFromTempTableOnly(IDatabaseQueue databaseQueue, string persistentTableName, string tempTableName)
        {
            ExecuteSync(databaseQueue, (SQLiteCommand cmd) =>
            {
                CreatePersistantTableFromTempTableOnly(cmd, tempTableName, persistentTableName);
            });
        }

        /// <summary>
        /// Restores a temporary table from a persistent one and indexes it, then drops the
        /// persistent table. Because the create uses IF NOT EXISTS, an existing temp table is kept
        /// as it is, and the persistent table is still dropped.
        /// </summary>
        internal static void CreateTempTableFromPersistantTable(IDatabaseQueue databaseQueue, string tempTableName, string persistentTableName, string indexColumnName)
        {
            ExecuteSync(databaseQueue, (SQLiteCommand cmd) =>
            {
                CreateTempTableFromPersistantTableOnly(cmd, tempTableName, persistentTableName, indexColumnName);
                DeleteTable(cmd, persistentTableName);
            });
        }

        /// <summary>
        /// Same restore without dropping the persistent table.
        /// </summary>
        internal static void CreateTempTableFromPersistantTableOnly(IDatabaseQueue databaseQueue, string tempTableName, string persistentTableName, string indexColumnName)
        {
            ExecuteSync(databaseQueue, (SQLiteCommand cmd) =>
            {
                CreateTempTableFromPersistantTableOnly(cmd, tempTableName, persistentTableName, indexColumnName);
            });
        }

        internal static void DeleteTable(IDatabaseQueue databaseQueue, string tableName)
        {
            ExecuteSync(databaseQueue, (SQLiteCommand cmd) =>
            {
                DeleteTable(cmd, tableName);
            });
        }

        /// <summary>
        /// Runs every statement in action on one SQLiteCommand, changing CommandText between them;
        /// a null connection means nothing runs and no error is raised.
        /// </summary>
        private static void ExecuteSync(IDatabaseQueue databaseQueue, Action<SQLiteCommand> action)
        {
            databaseQueue.ExecuteSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                using (var cmd = new SQLiteCommand(conn))
                {
                    action(cmd);
                }
            });
        }

        private static void CreatePersistantTableFromTempTableOnly(SQLiteCommand cmd, string tempTableName, string persistentTableName)
        {
            // The ORDER BY RowID makes SQLite insert rows in sorted order, so the new table's own
            // RowIDs follow the same sequence.
            cmd.CommandText
                = "CREATE TABLE " + persistentTableName + " AS SELECT * FROM " + tempTableName + " ORDER BY " + tempTableName + ".RowID";
            cmd.ExecuteNonQuery();
        }

        private static void CreateTempTableFromPersistantTableOnly(SQLiteCommand cmd, string tempTableName, string persistentTableName, string indexColumnName)
        {
            cmd.CommandText
                = "CREATE TEMPORARY TABLE IF NOT EXISTS " + tempTableName + " AS SELECT * FROM "
                + persistentTableName + " ORDER BY " + persistentTableName + ".RowID";
            cmd.ExecuteNonQuery();

            // The index is named IX_Sorted_<temp table>_ID whatever indexColumnName is, so
            // restoring one temp table with a different column hits IF NOT EXISTS and keeps the
            // old index.
            cmd.CommandText
                = "CREATE INDEX IF NOT EXISTS IX_Sorted_" + tempTableName + "_ID ON "
                    + tempTableName + " (" + indexColumnName + " ASC)";
            cmd.ExecuteNonQuery();
        }

        private static void DeleteTable(SQLiteCommand cmd, string persistentTableName)
        {
            cmd.CommandText
                = "DROP TABLE IF EXISTS " + persistentTableName;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Creates a temporary table with the same columns as the Person table by rewriting that
        /// table's creation SQL.
        /// </summary>
        internal static void CreatePeopleTempTable(SQLiteConnection conn, string tempTableName)
        {
            // create from create statement
            string createPeopleTempTableStmt = SQLiteHelpers.GetCreationStatement(conn, "Person");
            int idx = createPeopleTempTableStmt.IndexOf("create", StringComparison.OrdinalIgnoreCase);
            if (idx == -1)
            {
                string msg = "create statement is incorrect at 'create'";
                throw new DataIsNotAvailableException(msg);
            }

            // "CREATE TABLE Person (...)" becomes "CREATE TEMPORARY  TABLE Person (...)"; the
            // inserted text lands right after the first "create", in any letter case.
            createPeopleTempTableStmt = createPeopleTempTableStmt.Insert(idx + "create".Length, " TEMPORARY ");

            // The search runs over the rewritten text, so the first "person" in any case, usually
            // the table name, is the one replaced.
            idx = createPeopleTempTableStmt.IndexOf("person", StringComparison.OrdinalIgnoreCase);
            if (idx == -1)
            {
                string msg = "create statement is incorrect at 'people'";
                throw new DataIsNotAvailableException(msg);
            }

            // Removes exactly the six characters of "person" and puts tempTableName in their
            // place; with "Tmp" the text becomes "CREATE TEMPORARY  TABLE Tmp (...)".
            createPeopleTempTableStmt = createPeopleTempTableStmt.Remove(idx, 6);
            createPeopleTempTableStmt = createPeopleTempTableStmt.Insert(idx, tempTableName);

            bool created = false;
            using (SQLiteCommand createCmd = new SQLiteCommand(conn))
            {
                createCmd.CommandText = createPeopleTempTableStmt;
                createCmd.ExecuteNonQuery();
                created = true;
            }

            if (!created)
            {
                string msg = "create statement doesn't find";
                throw new DataIsNotAvailableException(msg);
            }
        }
    }
}
