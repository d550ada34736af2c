/*
 * Base class for sorted, index-addressable lists whose rows live in a SQLite temporary table named
 * by the subclass. Row position maps to RowID as index + 1, so the table is expected to hold rows
 * numbered 1 to Count in display order. Every query runs on the connection handed out by
 * IDatabaseQueue.ExecuteSync, and a null connection leaves the default result. SQLite and cast
 * errors are swallowed and turn into -1, null or an empty list. State kept across calls is the
 * cached row count, cleared by ResetCash, and a lazily created private command cache. That cache
 * is released when the queue reports its connection temporarily closed, and on Dispose.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomTables
{
    #region Class SQLiteSortedCustomTableDataProvider

    internal abstract class SQLiteSortedCustomTableDataProvider: ISortedDataProvider
    {
        #region Construction/finalization



        /// <summary>
        /// Rejects a null queue, then subscribes to the queue's ConnectionTemporaryClosed event
        /// through WeakEventManagerHelper; Dispose(true) removes the same handler.
        /// </summary>
        protected SQLiteSortedCustomTableDataProvider(IDatabaseQueue databaseQueue) 
        {

            if (databaseQueue == null)
                throw new ArgumentNullException("'databaseQueue' parameter is null");

            _databaseQueue = databaseQueue;
            WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(
                _databaseQueue,
                "ConnectionTemporaryClosed",
                DatabaseQueue_ConnectionTemporaryClosed);

        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected bool _disposed;
        private readonly IDatabaseQueue _databaseQueue;
        /// <summary>
        /// Cached row count of the temp table. Null means it has not been read yet or the last read
        /// failed, so Count queries again.
        /// </summary>
        private long? _count = null;
        /// <summary>
        /// Command cache obtained from the queue; null until GetSQLiteCommand first needs it, and
        /// set back to null whenever its reference is released.
        /// </summary>
        private ISQLitePrivateCommandCache _privateCommandCache;
        protected IDatabaseQueue DbQueue => _databaseQueue;

        /// <summary>
        /// When disposing and not yet disposed, releases the command cache and drops the temp table
        /// on the queue. DROP TABLE IF EXISTS makes a missing table harmless, and SQLite or
        /// ObjectDisposedException failures from a queue already shut down are ignored. _disposed
        /// is set on both the disposing and the non-disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(
                        _databaseQueue,
                        "ConnectionTemporaryClosed",
                        DatabaseQueue_ConnectionTemporaryClosed);

                    _privateCommandCache?.ReleaseRef();
                    _privateCommandCache = null;

                    //Удалить временную таблицу				
                    if (TempTableName != null)
                    {
                        try
                        {
                            _databaseQueue.ExecuteSync(conn =>
                            {
                                if (conn == null)
                                    return;

                                using (var delCmd = new SQLiteCommand(conn))
                                {
                                    delCmd.CommandText = "DROP TABLE IF EXISTS " + TempTableName;
                                    delCmd.ExecuteNonQuery();
                                }
                            });
                        }
                        catch (SQLiteException)
                        {
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                }
            }
            _disposed = true;
        }
        #endregion Construction/finalization

        #region DatabaseQueue_ConnectionTemporaryClosed

        /// <summary>
        /// Releasing the cache here means the next GetSQLiteCommand builds a new one, so commands
        /// prepared on the closed connection are not reused.
        /// </summary>
        private void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
        {
            if (_privateCommandCache == null)
                return;
            _privateCommandCache.ReleaseRef();
            _privateCommandCache = null;
        }

        #endregion DatabaseQueue_ConnectionTemporaryClosed

        #region Interface IDataList Members

        #region SortOptions

        public IEnumerable<SortDescriptor> SortOptions { get; protected set; }

        #endregion SortOptions

        #region Count

        /// <summary>
        /// Returns 0 while not ready. Otherwise the first read runs SELECT count() and caches the
        /// result. Later reads return the cached value even if the temp table changes, until
        /// ResetCash clears it.
        /// </summary>
        public long Count
        {
            get
            {
                if (!IsReady)
                    return 0;

                if (!_count.HasValue)
                {
                    try
                    {
                        _databaseQueue.ExecuteSync(
                            conn =>
                            {
                                if (conn == null)
                                    return;

                                var strBld = new StringBuilder(1000);
                                strBld.AppendFormat("SELECT count() FROM {0}", TempTableName);

                                using (var cmd = new SQLiteCommand(conn))
                                {
                                    cmd.CommandText = strBld.ToString();
                                    var val = cmd.ExecuteScalar();
                                    _count = IntegralUnboxing.ToInt64(val);
                                }
                            }
                        );
                    }
                    catch (SQLiteException)
                    {
                    }
                    catch (InvalidCastException)
                    {
                    }
                }
                if (!_count.HasValue)
                    return 0;
                return _count.Value;
            }
        }

        #endregion Count

        /// <summary>
        /// Maps a 0-based index to the row's ID, so index 0 reads RowID 1. Returns -1 when not
        /// ready, for a negative index, when no row has that RowID, when the ID is NULL, or on a
        /// query error.
        /// </summary>
        public long GetObjectIdByIndex(long index)
        {
            if (!IsReady)
                return -1;

            if (index < 0)
                return -1;

            long res = -1;
            try
            {
                _databaseQueue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;

                        using (var cmd = new SQLiteCommand(conn))
                        {
                            var strBld = new StringBuilder(1000);
                            strBld.AppendFormat("SELECT ID FROM {0} WHERE RowID = ?", TempTableName);
                            cmd.CommandText = strBld.ToString();

                            var param = new SQLiteParameter();
                            param.Value = index + 1;
                            cmd.Parameters.Add(param);

                            var val = cmd.ExecuteScalar();
                            if (val != null && !DBNull.Value.Equals(val))
                                res = IntegralUnboxing.ToInt64(val);
                        }
                    }
                );
            }
            catch (SQLiteException)
            {
            }
            catch (InvalidCastException)
            {
            }
            return res;
        }

        /// <summary>
        /// Reads the whole row at RowID index + 1 and lets the subclass turn it into a data object.
        /// Returns null when not ready, for a negative index, when the row is missing, or on error.
        /// </summary>
        public IDataObject GetObjectByIndex(long index)
        {
            if (!IsReady)
                return null;

            if (index < 0)
                return null;

            IDataObject res = null;
            try
            {
                _databaseQueue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;

                        using (var cmd = new SQLiteCommand(conn))
                        {
                            var strBld = new StringBuilder(1000);
                            strBld.AppendFormat("SELECT * FROM {0} WHERE RowID = ?", TempTableName);
                            cmd.CommandText = strBld.ToString();

                            var param = new SQLiteParameter();
                            param.Value = index + 1;
                            cmd.Parameters.Add(param);

                            using (var dr = cmd.ExecuteReader())
                            {
                                if (dr.HasRows)
                                {
                                    dr.Read();
                                    res = CreateDataObjectFromSQLReader(dr);
                                }
                            }
                        }
                    }
                );
            }
            catch (SQLiteException)
            {
            }
            catch (InvalidCastException)
            {
            }
            return res;
        }


        /// <summary>
        /// Reads rows with RowID from startIndex + 1 to startIndex + count inclusive: startIndex 10
        /// and count 5 select RowIDs 11 to 15, the rows at indexes 10 to 14. A count of zero or
        /// less gives an empty list. Not ready gives null, a negative start gives an empty list,
        /// and a failure part-way keeps the rows already read.
        /// </summary>
        public IList<IDataObject> FetchRange(int startIndex, int count)
        {
            if (!IsReady)
                return null;

            var res = new List<IDataObject>();

            if (startIndex < 0)
                return res;

            try
            {
                _databaseQueue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;

                        var cmdText = "SELECT * " +
                                      "FROM " + TempTableName + " WHERE RowID >= @start AND RowID <= @end";

                        // The command comes from the private cache keyed by its text; the slot is
                        // disposed once the reader is finished.
                        using (var cmdCache = GetSQLiteCommand(cmdText))
                        {
                            cmdCache.Object.Parameters.Add(new SQLiteParameter("@start", startIndex + 1));
                            cmdCache.Object.Parameters.Add(new SQLiteParameter("@end", startIndex + count));

                            using (var dr = cmdCache.Object.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    res.Add(CreateDataObjectFromSQLReader(dr));
                                }
                            }
                        }
                    }
                );
            }
            catch (SQLiteException)
            {
            }
            catch (InvalidCastException)
            {
            }
            return res;
        }

        public bool HasRowsByRegExp(string columnName, string predicateString)
        {
            throw new NotImplementedException();
        }

        #endregion Interface IDataList Members

        /// <summary>
        /// Returns the IDs in RowID order, which is the list's sort order. The list is empty when
        /// not ready, and may be partial if a query error occurs.
        /// </summary>
        public IList<Int64> GetOrderedIDs()
        {
            var res = new List<Int64>();
            if (!IsReady)
                return res;

            try
            {
                _databaseQueue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;

                        var cmdText = string.Format("SELECT ID FROM {0} ORDER BY RowID", TempTableName);
                        using (var cmdCache = GetSQLiteCommand(cmdText))
                        {
                            using (var dr = cmdCache.Object.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    res.Add(dr.GetInt64(0));
                                }
                            }
                        }
                    }
                );
            }
            catch (SQLiteException)
            {
            }
            catch (InvalidCastException)
            {
            }
            return res;
        }

        private static string GetSQLSortRepresentation(IEnumerable<SortDescriptor> options)
        {
            var strBld = new StringBuilder("ORDER BY ");
            bool order = false;
            foreach (SortDescriptor op in options)
            {
                strBld.AppendFormat("{0} {1} {2}", order ? "," : null, op.ColumnName, op.Ascending ? "ASC" : "DESC");
                order = true;
            }

            return strBld.ToString();
        }

        #region ISortedDataProvider Members

        /// <summary>
        /// Inverse of GetObjectIdByIndex: finds the row whose ID equals objectId and returns its
        /// RowID minus one. IDs of zero or below get -1 before any query runs.
        /// </summary>
        public long GetIndexByObjectId(long objectId)
        {
            if (!IsReady)
                return -1;

            if (objectId <= 0)
                return -1;

            long res = -1;
            try
            {
                _databaseQueue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;

                        using (var cmd = new SQLiteCommand(conn))
                        {
                            var strBld = new StringBuilder(1000);
                            strBld.AppendFormat("SELECT RowID FROM {0} WHERE ID = ?", TempTableName);
                            cmd.CommandText = strBld.ToString();

                            var param = new SQLiteParameter();
                            param.Value = objectId;
                            cmd.Parameters.Add(param);

                            var val = cmd.ExecuteScalar();
                            if (val != null && !DBNull.Value.Equals(val))
                            {
                                res = IntegralUnboxing.ToInt64(val);
                                res--;
                            }
                        }
                    }
                );
            }
            catch (SQLiteException)
            {
            }
            catch (InvalidCastException)
            {
            }
            return res;
        }

        /// <summary>
        /// Unlike the index lookups, the Find methods do not check IsReady. The column name is
        /// inserted into the SQL text as is, while the pattern is bound as a parameter and matched
        /// with SQLite LIKE. There, % and _ are wildcards and ASCII letters compare without case. A
        /// null pattern becomes the empty string, which matches only empty values.
        /// </summary>
        public long FindFirstIndex(string columnName, string predicateString)
        {
            if (columnName == null)
                throw new ArgumentNullException(nameof(columnName));

            long res = -1;

            try
            {
                _databaseQueue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;

                        using (var cmd = new SQLiteCommand(conn))
                        {
                            var cmdText = $"SELECT RowID FROM {TempTableName} WHERE {columnName} like ?";

                            cmd.CommandText = cmdText;
                            cmd.Parameters.Add(new SQLiteParameter { Value = predicateString ?? string.Empty });
                            // The RowID of the row ExecuteScalar returns becomes a 0-based index;
                            // no match gives -1.
                            var val = cmd.ExecuteScalar();
                            if (val != null && !DBNull.Value.Equals(val))
                            {
                                res = IntegralUnboxing.ToInt64(val);
                                res--;
                            }
                        }
                    });
            }
            catch (SQLiteException)
            {
            }
            catch (InvalidCastException)
            {
            }

            return res;
        }

        public long FindNextIndex(string columnName, string predicateString, long index)
        {
            if (columnName == null)
                throw new ArgumentNullException(nameof(columnName));

            long res = -1;

            try
            {
                _databaseQueue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;

                        using (var cmd = new SQLiteCommand(conn))
                        {
                            // The search is inclusive: index 4 checks RowID 5 onward, so the row
                            // at index 4 itself can be returned. MIN over no rows yields NULL,
                            // which becomes -1.
                            var cmdText =
                                $"SELECT MIN(RowID) FROM {TempTableName} WHERE RowID >= ? AND {columnName} like ?";

                            cmd.CommandText = cmdText;

                            var param = new SQLiteParameter();
                            param.Value = index + 1;
                            cmd.Parameters.Add(param);
                            cmd.Parameters.Add(new SQLiteParameter { Value = predicateString ?? string.Empty });

                            var val = cmd.ExecuteScalar();
                            if (val != null && !DBNull.Value.Equals(val))
                            {
                                res = IntegralUnboxing.ToInt64(val);
                                res--;
                            }
                        }
                    }
                );
            }
            catch (SQLiteException)
            {
            }
            catch (InvalidCastException)
            {
            }

            return res;
        }

        public long FindPrevIndex(string columnName, string predicateString, long index)
        {
            if (columnName == null)
                throw new ArgumentNullException(nameof(columnName));

            long res = -1;

            try
            {
                _databaseQueue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;

                        using (var cmd = new SQLiteCommand(conn))
                        {
                            // Mirror of FindNextIndex: takes MAX over RowIDs up to index + 1, so
                            // the row at index itself is included.
                            var cmdText =
                                $"SELECT MAX(RowID) FROM {TempTableName} WHERE RowID <= ? AND {columnName} like ?";

                            cmd.CommandText = cmdText;

                            var param = new SQLiteParameter();
                            param.Value = index + 1;
                            cmd.Parameters.Add(param);
                            cmd.Parameters.Add(new SQLiteParameter { Value = predicateString ?? string.Empty });

                            var val = cmd.ExecuteScalar();
                            if (val != null && !DBNull.Value.Equals(val))
                            {
                                res = IntegralUnboxing.ToInt64(val);
                                res--;
                            }
                        }
                    }
                );
            }
            catch (SQLiteException)
            {
            }
            catch (InvalidCastException)
            {
            }

            return res;
        }

        /// <summary>
        /// Returns values of the ID column, not row positions, for all rows matching the LIKE
        /// pattern, in RowID order. The null check runs before Task.Run, so a null column name
        /// throws from the call itself rather than from the task. The query then runs on a pool
        /// thread that waits on ExecuteSync.
        /// </summary>
        public Task<List<long>> FindAllIdx(string columnName, string predicateString)
        {
            if (columnName == null)
                throw new ArgumentNullException(nameof(columnName));

            return Task.Run(() =>
            {
                List<long> res = new List<long>();

                try
                {
                    _databaseQueue.ExecuteSync(
                        conn =>
                        {
                            if (conn == null)
                                return;

                            using (var cmd = new SQLiteCommand(conn))
                            {
                                var cmdText =
                                    $"SELECT ID FROM {TempTableName} WHERE {columnName} like ? ORDER BY RowID";

                                cmd.CommandText = cmdText;
                                cmd.Parameters.Add(new SQLiteParameter { Value = predicateString ?? string.Empty });
                                using (var dr = cmd.ExecuteReader())
                                {
                                    while (dr.Read())
                                    {
                                        res.Add(dr.GetInt64(0));
                                    }
                                }
                            }
                        });
                }
                catch (SQLiteException)
                {
                }
                catch (InvalidCastException)
                {
                }

                return res;
            });
        }

        /// <summary>
        /// Gives the same kind of result as the single-column overload, with all conditions joined
        /// by AND. Throws ArgumentException, whose message is the text "parameters", when the array
        /// is null, empty or has a blank column name.
        /// </summary>
        public Task<List<long>> FindAllIdx(params (string columnName, string predicateString)[] parameters)
        {
            if (parameters == null || parameters.Length == 0 || parameters.Any(a => string.IsNullOrWhiteSpace(a.columnName)))
                throw new ArgumentException(nameof(parameters));

            return Task.Run(() =>
            {
                List<long> res = new List<long>();

                try
                {
                    _databaseQueue.ExecuteSync(
                        conn =>
                        {
                            if (conn == null)
                                return;

                            var wheres = new List<string>();
                            var values = new List<SQLiteParameter>();

                            foreach (var (columnName, predicateValue) in parameters)
                            {
                                // Parameters are named @p0, @p1 and so on from the current count,
                                // so names stay unique. A predicate containing % or _ is matched
                                // with LIKE; any other, including null, is passed to the
                                // STARTSWITH SQL function. For ("Name","Jo%") and ("City","Par")
                                // the condition reads T.Name like @p0 AND STARTSWITH(@p1, T.City),
                                // where T is the temp table name.
                                var paramName = "@p" + values.Count;
                                var whereClause = predicateValue?.IndexOf('%') >= 0 ||
                                                  predicateValue?.IndexOf('_') >= 0
                                    ? $"{TempTableName}.{columnName} like {paramName}"
                                    : $"STARTSWITH({paramName}, {TempTableName}.{columnName})";
                                wheres.Add(whereClause);
                                values.Add(new SQLiteParameter(paramName, predicateValue ?? string.Empty));
                            }

                            using (var cmd = new SQLiteCommand(
                                $"SELECT ID FROM {TempTableName} WHERE {string.Join(" AND ", wheres)} ORDER BY RowID",
                                conn))
                            {
                                cmd.Parameters.AddRange(values.ToArray());
                                using (var dr = cmd.ExecuteReader())
                                {
                                    while (dr.Read())
                                    {
                                        res.Add(dr.GetInt64(0));
                                    }
                                }
                            }
                        });
                }
                catch (SQLiteException)
                {
                }
                catch (InvalidCastException)
                {
                }

                return res;
            });
        }

        public long FindFirstIndexRegexp(string columnName, string regexp)
        {
            throw new NotImplementedException("FindFirstIndexRegexp");
        }

        public long FindNextIndexRegexp(string columnName, string regexp, long index)
        {
            throw new NotImplementedException("FindNextIndexRegexp");
        }

        public long FindPrevIndexRegexp(string columnName, string regexp, long index)
        {
            throw new NotImplementedException("FindPrevIndexRegexp");
        }

        #endregion ISortedDataProvider Members

        #region Abstract Properties

        /// <summary>
        /// Name of the temp table that every query reads. It is spliced into SQL text, and Dispose
        /// drops the table of this name when it is not null.
        /// </summary>
        protected abstract string TempTableName { get; }

        #endregion Abstract Properties

        #region Methods

        /// <summary>
        /// Creates the private cache on first use by casting the queue to
        /// ISQLiteCommandCacheManager, so the queue passed to the constructor must implement that
        /// interface. Only FetchRange and GetOrderedIDs use cached commands; the other queries
        /// build new SQLiteCommand objects.
        /// </summary>
        private ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
            {
                _privateCommandCache =
                    (_databaseQueue as ISQLiteCommandCacheManager).CreatePrivateCache();
            }

            return _privateCommandCache.GetCommand(cmdText);
        }

        /// <summary>
        /// Forgets the cached count. After the temp table is refilled this must be called,
        /// otherwise Count keeps reporting the old number.
        /// </summary>
        protected virtual void ResetCash()
        {
            _count = null;
        }

        #endregion Methods

        /// <summary>
        /// Builds one data object from the current reader row; it is called only after Read has
        /// positioned the reader on a row.
        /// </summary>
        protected abstract IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlDataReader);

        /// <summary>
        /// When false, most reading members return their empty result (0, -1, null or an empty
        /// list) without touching the database.
        /// </summary>
        public abstract bool IsReady { get; }
    }

    #endregion Class SQLiteSortedCustomTableDataProvider
}
