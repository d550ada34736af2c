using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared;
using FTM.Shared.SortedList;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteSortedDataProvider : IUpdatableSortedDataProvider
    {
        private bool _disposed;
        private readonly SQLiteDataObjectProvider _sqliteDataProvider;

        private readonly IEnumerable<IDataObjectProvider> _dependentProviders;

        protected IDatabaseQueue DatabaseQueue { get; }

        private string _tempTableName;
        private long? _count;
        private string _tempTableWithFilteredIDs;
        private ISQLitePrivateCommandCache _privateCommandCache;
        private FilterMode _filterMode;

        private string _backupSortedTableName;
        private string _backupFilterTableName;

        private string[] _sourceTableColumnsTextDescription;

        public SQLiteSortedDataProvider(SQLiteDataObjectProvider dataProvider,
            IEnumerable<SortDescriptor> sortDescriptions,
            IDatabaseQueue databaseQueue,
            IEnumerable<IDataObjectProvider> dependentProviders = null)
        {
            if (dataProvider == null)
            {
                throw new ArgumentNullException("'" + nameof(dataProvider) + "' parameter is null");
            }

            if (sortDescriptions == null)
            {
                throw new ArgumentNullException("'" + nameof(sortDescriptions) + "' parameter is null");
            }

            if (!sortDescriptions.GetEnumerator().MoveNext())
            {
                throw new ArgumentException("'" + nameof(sortDescriptions) + "' is empty");
            }

            if (databaseQueue == null)
            {
                throw new ArgumentNullException("'" + nameof(databaseQueue) + "' parameter is null");
            }

            _sqliteDataProvider = dataProvider;
            _dependentProviders = CreateDependentProvidersList(dependentProviders, sortDescriptions);
            SortOptions = sortDescriptions;
            DatabaseQueue = databaseQueue;

            SubscribeDatabaseQueueConnectionEvents();
        }

        public SQLiteSortedDataProvider(SQLiteDataObjectProvider dataProvider,
            IEnumerable<SortDescriptor> sortDescriptions,
            IDatabaseQueue databaseQueue,
            string tempTableWithFilteredIDs,
            IEnumerable<IDataObjectProvider> dependentProviders = null)
        {
            if (dataProvider == null)
            {
                throw new ArgumentNullException("'" + nameof(dataProvider) + "' parameter is null");
            }

            if (sortDescriptions == null)
            {
                throw new ArgumentNullException("'" + nameof(sortDescriptions) + "' parameter is null");
            }

            if (!sortDescriptions.GetEnumerator().MoveNext())
            {
                throw new ArgumentException("'" + nameof(sortDescriptions) + "' is empty");
            }

            if (databaseQueue == null)
            {
                throw new ArgumentNullException("'" + nameof(databaseQueue) + "' parameter is null");
            }

            if (tempTableWithFilteredIDs == null)
            {
                throw new ArgumentNullException("'" + nameof(tempTableWithFilteredIDs) + "' parameter is null");
            }

            _sqliteDataProvider = dataProvider;
            _dependentProviders = CreateDependentProvidersList(dependentProviders, sortDescriptions);
            SortOptions = sortDescriptions;
            DatabaseQueue = databaseQueue;
            _tempTableWithFilteredIDs = tempTableWithFilteredIDs;

            SubscribeDatabaseQueueConnectionEvents();
        }

        #region IDisposable Support

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException(ex.Message, ex);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (!DatabaseQueue.IsDisposed)
                    {
                        if (_backupSortedTableName != null)
                        {
                            // remove backup table
                            try
                            {
                                DatabaseQueue.ExecuteSync(conn =>
                                {
                                    if (conn == null)
                                    {
                                        return;
                                    }

                                    using (var removeCommand = new SQLiteCommand(conn))
                                    {
                                        removeCommand.CommandText = "DROP TABLE IF EXISTS " + _backupSortedTableName;
                                        removeCommand.ExecuteNonQuery();
                                    }
                                });
                            }
                            catch (SQLiteException)
                            {
                                // option 'No such table' is acceptable
                            }
                            catch (ObjectDisposedException)
                            {
                                // option 'object disposed' is acceptable too
                            }
                        }

                        if (_backupFilterTableName != null)
                        {
                            // remove backup table
                            try
                            {
                                DatabaseQueue.ExecuteSync(conn =>
                                {
                                    if (conn == null)
                                    {
                                        return;
                                    }

                                    using (var removeCommand = new SQLiteCommand(conn))
                                    {
                                        removeCommand.CommandText = "DROP TABLE IF EXISTS " + _backupFilterTableName;
                                        removeCommand.ExecuteNonQuery();
                                    }
                                });
                            }
                            catch (SQLiteException)
                            {
                                // option 'No such table' is acceptable
                            }
                            catch (ObjectDisposedException)
                            {
                                // option 'object disposed' is acceptable too
                            }
                        }

                        UnsubscribeDatabaseQueueConnectionEvents();

                        if (_privateCommandCache != null)
                        {
                            _privateCommandCache.ReleaseRef();
                            _privateCommandCache = null;
                        }

                        if (_tempTableName != null)
                        {
                            try
                            {
                                DatabaseQueue.ExecuteSync(conn =>
                                {
                                    if (conn == null)
                                    {
                                        return;
                                    }

                                    using (var removeCommand = new SQLiteCommand(conn))
                                    {
                                        removeCommand.CommandText = "DROP TABLE IF EXISTS " + _tempTableName;
                                        removeCommand.ExecuteNonQuery();
                                    }
                                });
                            }
                            catch (SQLiteException)
                            {
                                // option 'No such table' is acceptable
                            }
                            catch (ObjectDisposedException)
                            {
                                // option 'object disposed' is acceptable too
                            }
                        }
                    }
                }
            }

            _disposed = true;
        }

        #endregion

        private static IEnumerable<IDataObjectProvider> CreateDependentProvidersList(
            IEnumerable<IDataObjectProvider> dependentProviders,
            IEnumerable<SortDescriptor> sortDescriptions)
        {
            List<IDataObjectProvider> ret = null;
            if (dependentProviders != null && dependentProviders.Count() > 0)
            {
                ret = new List<IDataObjectProvider>(dependentProviders);
            }
            if (sortDescriptions != null && sortDescriptions.Count() > 0)
            {
                foreach (var item in sortDescriptions)
                {
                    if (item.OrderedExtraQueriesToPassAsParameter?.Count() > 0)
                    {
                        foreach (var extraQuery in item.OrderedExtraQueriesToPassAsParameter)
                        {
                            if (extraQuery.ParticipatingDataProviders?.Count() > 0)
                            {
                                foreach (var itemExtraQuery in extraQuery.ParticipatingDataProviders)
                                {
                                    if (ret != null)
                                    {
                                        if (!ret.Contains(itemExtraQuery))
                                        {
                                            ret.Add(itemExtraQuery);
                                        }
                                    }
                                    else
                                    {
                                        ret = new List<IDataObjectProvider>();
                                        ret.Add(itemExtraQuery);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        #region ISortedDataProvider Members

        public bool IsSorted { get; private set; }

        public Task Sort(CancellationToken ct = default(CancellationToken))
        {
            return DatabaseQueue.ExecuteAsync(c => FullResortTable(c, ct));

        }

        public IEnumerable<SortDescriptor> SortOptions { get; private set; }

        public long Count
        {
            get
            {
                if (!IsSorted)
                {
                    return 0; //indicate that the SortedList should be assigned with an empty IList<IDataObject> instance
                }

                if (!_count.HasValue)
                {
                    // requery count value
                    try
                    {
                        DatabaseQueue.ExecuteSync(conn =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            var cmdText = string.Format("SELECT count() FROM {0}", _tempTableName);
                            using (var cacheSlot = GetSQLiteCommand(cmdText))
                            {
                                var obj = cacheSlot.Object.ExecuteScalar();
                                _count = IntegralUnboxing.ToInt64(obj);
                            }
                        });
                    }
                    catch (SQLiteException)
                    {
                    }
                    catch (InvalidCastException)
                    {
                    }
                }

                // the value is probably changed after the requery; validate it
                if (!_count.HasValue)
                {
                    return 0; //indicate that the SortedList should be assigned with an empty IList<IDataObject> instance
                }

                return _count.Value;
            }
        }

        public long GetObjectIdByIndex(long index)
        {
            if (!IsSorted)
            {
                return -1;
            }

            if (index < 0)
            {
                return -1;
            }

            var ret = -1L;

            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cmdText = string.Format("SELECT ID FROM {0} WHERE RowID = ?", _tempTableName);
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    {
                        var param = new SQLiteParameter();
                        param.Value = index + 1;
                        cacheSlot.Object.Parameters.Add(param);

                        var obj = cacheSlot.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            ret = IntegralUnboxing.ToInt64(obj);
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

            return ret;
        }

        public IDataObject GetObjectByIndex(long index)
        {
            if (!IsSorted)
            {
                return null;
            }

            if (index < 0)
            {
                return null;
            }

            IDataObject ret = null;

            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    if (_tempTableName == null)
                    {
                        return;
                    }

                    var cmdText = string.Format("SELECT Source.* FROM {0},({1}) AS Source WHERE {0}.RowID = ? AND {0}.ID = Source.ID",
                        _tempTableName,
                        _sqliteDataProvider.TableName);
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    {
                        if (cacheSlot?.Object == null || _sqliteDataProvider == null)
                        {
                            return;
                        }

                        var param = new SQLiteParameter();
                        param.Value = index + 1;
                        cacheSlot.Object.Parameters.Add(param);


                        using (var rdr = cacheSlot.Object.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                rdr.Read();
                                ret = _sqliteDataProvider.CreateDataObjectFromSQLReader(rdr, false);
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

            return ret;
        }

        public IList<IDataObject> FetchRange(int startIndex, int count)
        {
            if (!IsSorted)
            {
                return null;
            }

            var ret = new List<IDataObject>();

            if (startIndex < 0)
            {
                return ret;
            }

            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cmdText = string.Format("SELECT Source.* FROM {0},({1}) AS Source WHERE {0}.RowID >= @start AND {0}.RowID <= @end AND {0}.ID = Source.ID",
                        _tempTableName,
                        _sqliteDataProvider.TableName);
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    {
                        if (cacheSlot?.Object == null || _sqliteDataProvider == null)
                        {
                            return;
                        }

                        cacheSlot.Object.Parameters.Add(new SQLiteParameter("@start", startIndex + 1));
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter("@end", startIndex + count));

                        using (var rdr = cacheSlot.Object.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                ret.Add(_sqliteDataProvider.CreateDataObjectFromSQLReader(rdr, false));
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

            return ret;
        }
        #endregion

        private static string GetSQLSortRepresentation(IEnumerable<SortDescriptor> options)
        {
            return "ORDER BY " + SortDescriptorHelper.GetSQLClauseRepresentation(options);
        }

        public long GetIndexByObjectId(long objectId)
        {
            if (!IsSorted)
            {
                return -1;
            }

            if (objectId <= 0)
            {
                return -1;
            }

            var ret = -1L;

            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cmdText = string.Format("SELECT RowID FROM {0} WHERE ID = ?", _tempTableName);
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    {
                        var param = new SQLiteParameter();
                        param.Value = objectId;
                        cacheSlot.Object.Parameters.Add(param);

                        var obj = cacheSlot.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            ret = IntegralUnboxing.ToInt64(obj);
                            ret--;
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

            return ret;
        }

        public IList<long> GetOrderedIDs()
        {
            List<long> ret = new List<long>();

            if (!IsSorted)
            {
                return ret;
            }

            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cmdText = string.Format("SELECT ID FROM {0} ORDER BY RowID", _tempTableName);
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    using (var rdr = cacheSlot.Object.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            ret.Add(rdr.GetInt64(0));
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

            return ret;
        }

        protected virtual string GetSourceTableName(CancellationToken ct = default(CancellationToken))
        {
            return _sqliteDataProvider.TableName;
        }

        private long FindFirstIndexImpl(string columnName, string sqlOperator, string predicateString)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            var ret = -1L;

            try
            {
                var sortDescItem = SortOptions?.FirstOrDefault(sd => !string.IsNullOrWhiteSpace(sd.FormatterFunctionName) && sd.ColumnName == columnName);
                var customColumn = SortDescriptorHelper.GetCustomColumnName(sortDescItem);
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cmdText = customColumn != null ? 
                        String.Concat("SELECT tempTable.RowID FROM ",
                        _tempTableName,
                        " AS tempTable JOIN (",
                        GetSourceTableName(), ") AS dataTable ON tempTable.ID = dataTable.ID WHERE ", sqlOperator, "(?, tempTable.", customColumn,
                        ") ORDER BY tempTable.RowID") :
                        String.Concat("SELECT ", _tempTableName, ".RowID FROM ", _tempTableName, ",(",
                        GetSourceTableName(), ") AS Source WHERE ", _tempTableName, ".ID = Source.ID AND ", sqlOperator, "(?, Source.", columnName,
                        ") ORDER BY ", _tempTableName, ".RowID");
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    {
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = predicateString ?? string.Empty });

                        var obj = cacheSlot.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            ret = IntegralUnboxing.ToInt64(obj);
                            ret--;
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

            return ret;
        }

        public bool HasRowsByRegExp(string columnName, string predicateString)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            var ret = false;

            try
            {
                var sortDescItem = SortOptions?.FirstOrDefault(sd => !string.IsNullOrWhiteSpace(sd.FormatterFunctionName) && sd.ColumnName == columnName);
                var customColumn = SortDescriptorHelper.GetCustomColumnName(sortDescItem);
                if (customColumn != null)
                {
                    return FindFirstIndexImpl(columnName, "REGEXP", predicateString) >= 0;
                }

                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    var cmdText = String.Concat("SELECT EXISTS(SELECT RowID FROM (", GetSourceTableName(), ")",
                        "WHERE REGEXP(?, ", columnName, ") AND ID in (SELECT ID FROM ", _tempTableName, "))");
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    {
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = predicateString ?? string.Empty });

                        var obj = cacheSlot.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            ret = IntegralUnboxing.ToInt64(obj) == 1;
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

            return ret;
        }

        public long FindFirstIndex(string columnName, string predicateString)
        {
            return FindFirstIndexImpl(columnName, "STARTSWITH", predicateString);
        }

        private long FindNextIndexImpl(string columnName, string sqlOperator, string predicateString, long index)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            var ret = -1L;

            try
            {
                var sortDescItem = SortOptions?.FirstOrDefault(sd => !string.IsNullOrWhiteSpace(sd.FormatterFunctionName) && sd.ColumnName == columnName);
                var customColumn = SortDescriptorHelper.GetCustomColumnName(sortDescItem);
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cmdText = customColumn != null ? 
                        String.Concat("SELECT tempTable.RowID FROM ",
                        _tempTableName,
                        " AS tempTable JOIN (",
                        GetSourceTableName(), ") AS dataTable ON tempTable.ID = dataTable.ID WHERE ",
                        "tempTable.RowID >= ? AND ", sqlOperator, "(?, tempTable.", customColumn,
                        ") ORDER BY tempTable.RowID ASC LIMIT 1") :
                        String.Concat(
                            "SELECT ", _tempTableName, ".RowID FROM ", _tempTableName, ",(",
                        GetSourceTableName(), ") AS Source WHERE ",
                        _tempTableName, ".RowID >= ? AND ", _tempTableName, ".ID = Source.ID AND ", sqlOperator, "(?, Source.", columnName, ") ORDER BY ",
                        _tempTableName, ".RowID ASC LIMIT 1");
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    {
                        var param = new SQLiteParameter();
                        param.Value = index + 1;
                        cacheSlot.Object.Parameters.Add(param);
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = predicateString ?? string.Empty });

                        var obj = cacheSlot.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            ret = IntegralUnboxing.ToInt64(obj);
                            ret--;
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

            return ret;
        }

        public long FindNextIndex(string columnName, string predicateString, long index)
        {
            return FindNextIndexImpl(columnName, "STARTSWITH", predicateString, index);
        }

        public long FindPrevIndexImpl(string columnName, string sqlOperator, string predicateString, long index)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            var ret = -1L;

            try
            {
                var sortDescItem = SortOptions?.FirstOrDefault(sd => !string.IsNullOrWhiteSpace(sd.FormatterFunctionName) && sd.ColumnName == columnName);
                var customColumn = SortDescriptorHelper.GetCustomColumnName(sortDescItem);
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cmdText = customColumn != null ? 
                        String.Concat("SELECT tempTable.RowID FROM ",
                        _tempTableName,
                        " AS tempTable JOIN (",
                        GetSourceTableName(), ") AS dataTable ON tempTable.ID = dataTable.ID WHERE ",
                        "tempTable.RowID <= ? AND ", sqlOperator, "(?, tempTable.", customColumn, ") ORDER BY tempTable.RowID DESC LIMIT 1") :
                        String.Concat("SELECT ", _tempTableName, ".RowID FROM ", _tempTableName, ",(",
                        GetSourceTableName(), ") AS Source WHERE ", _tempTableName, ".RowID <= ? AND ", _tempTableName, ".ID = Source.ID AND ", sqlOperator, "(?",
                        ", Source.", columnName, ") ORDER BY ", _tempTableName, ".RowID DESC LIMIT 1");
                    using (var cacheSlot = GetSQLiteCommand(cmdText))
                    {
                        var param = new SQLiteParameter();
                        param.Value = index + 1;
                        cacheSlot.Object.Parameters.Add(param);
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = predicateString ?? string.Empty });

                        var obj = cacheSlot.Object.ExecuteScalar();
                        if (obj != null && !DBNull.Value.Equals(obj))
                        {
                            ret = IntegralUnboxing.ToInt64(obj);
                            ret--;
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

            return ret;
        }

        public long FindPrevIndex(string columnName, string predicateString, long index)
        {
            return FindPrevIndexImpl(columnName, "STARTSWITH", predicateString, index);
        }

        public Task<List<long>> FindAllIdx(string columnName, string predicateString)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            return Task.Run(() =>
            {
                var ret = new List<long>();

                try
                {
                    var sortDescItem = SortOptions?.FirstOrDefault(sd => !string.IsNullOrWhiteSpace(sd.FormatterFunctionName) && sd.ColumnName == columnName);
                    var customColumn = SortDescriptorHelper.GetCustomColumnName(sortDescItem);
                    DatabaseQueue.ExecuteSync(conn =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        var cmdText = customColumn != null ?
                           (String.Concat("SELECT tempTable.ID FROM ", _tempTableName, " AS tempTable JOIN (",
                            GetSourceTableName(), ") AS dataTable ON tempTable.ID = dataTable.ID WHERE " +
                            (!string.IsNullOrWhiteSpace(predicateString) && (predicateString.IndexOf('%') >= 0 || predicateString.IndexOf('_') >= 0)
                            ? "tempTable." + customColumn + " like ?"
                            : "STARTSWITH(?, tempTable." + customColumn + ")") +
                            " ORDER BY tempTable.RowID")) :
                            (String.Concat("SELECT ", _tempTableName, ".ID FROM ", _tempTableName, ",(",
                            GetSourceTableName(), ") AS Source WHERE ", _tempTableName,
                            ".ID = Source.ID AND " +
                            (!string.IsNullOrWhiteSpace(predicateString) && (predicateString.IndexOf('%') >= 0 || predicateString.IndexOf('_') >= 0)
                            ? "Source." + columnName + " like ?"
                            : "STARTSWITH(?, Source." + columnName + ")") + " ORDER BY ",
                            _tempTableName, ".RowID"));
                        using (var cmd = new SQLiteCommand(cmdText, conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter() { Value = predicateString ?? string.Empty });

                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    ret.Add(rdr.GetInt64(0));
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

                return ret;
            });
            
        }

        public Task<List<long>> FindAllIdx(params (string, string)[] parameters)
        {
            if (parameters == null || parameters.Length == 0 || parameters.Any(a => string.IsNullOrWhiteSpace(a.Item1)))
            {
                throw new ArgumentException(nameof(parameters));
            }

            if (!IsSorted)
            {
                return Task.FromResult(new List<long>());
            }

            return Task.Run(() =>
            {
                var ret = new List<long>();

                try
                {
                    DatabaseQueue.ExecuteSync(conn =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        var whereClauseList = new List<string>();
                        var predicateValues = new List<string>();

                        foreach (var parameter in parameters)
                        {
                            var columnName = parameter.Item1;
                            var predicateString = parameter.Item2;
                            var expression = (!string.IsNullOrWhiteSpace(predicateString) && (predicateString.IndexOf('%') >= 0 || predicateString.IndexOf('_') >= 0)) ?
                                "Source." + columnName + " like ?" :
                                "STARTSWITH(?, Source." + columnName + ")";
                            whereClauseList.Add(expression);
                            predicateValues.Add(predicateString ?? string.Empty);
                        }

                        using (var cmd = new SQLiteCommand(string.Concat(
                            "SELECT ", TempTableName, ".ID FROM ", TempTableName, ",", GetSourceTableName(), " AS Source WHERE ",
                            TempTableName, ".ID = Source.ID AND ",
                            string.Join(" AND ", whereClauseList), " ORDER BY ", TempTableName,".RowID"), conn))
                        {
                            foreach (var predicateValue in predicateValues)
                            {
                                cmd.Parameters.Add(new SQLiteParameter() { Value = predicateValue });
                            }

                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    ret.Add(rdr.GetInt64(0));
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

                return ret;
            });

        }

        public long FindFirstIndexRegexp(string columnName, string regexp)
        {
            return FindFirstIndexImpl(columnName, "REGEXP", regexp);
        }

        public long FindNextIndexRegexp(string columnName, string regexp, long index)
        {
            return FindNextIndexImpl(columnName, "REGEXP", regexp, index);
        }

        public long FindPrevIndexRegexp(string columnName, string regexp, long index)
        {
            return FindPrevIndexImpl(columnName, "REGEXP", regexp, index);
        }

        public IList<long> FilteredIds
        {
            get
            {
                return GetFilteredIds();
            }
            set
            {
                SetFilteredIds(value).Wait();
            }
        }

        public Task Update(CancellationToken ct = default(CancellationToken))
        {
            return DatabaseQueue.ExecuteAsync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                try
                {
                    FullResortTable(conn, ct);
                }
                catch (SQLiteException e)
                {
                    throw new DataIsNotAvailableException("", e);
                }
            });
        }

        public void UpdateRecord(long recordId)
        {
            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var currentIndexOnSortedList = GetIndexByObjectId(recordId) + 1;
                    // if the current index was < 0 (no record was yet in sorted list) then perhaps the temp table is not present or even created
                    if (currentIndexOnSortedList <= 0)
                    {
                        return;
                    }

                    FlushCached();
                    UpdateRecordInTempTable(recordId, conn);
                    var newRowId = GetNewRowId(recordId, currentIndexOnSortedList, conn);

                    // Move block of rows
                    if (newRowId + 1 != currentIndexOnSortedList)
                    {
                        UpdateRowIds(currentIndexOnSortedList, newRowId, GetMaxRowId(), conn);
                    }
                });
            }
            catch (SQLiteException ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        private void FlushCached()
        {
            _sqliteDataProvider.Commit();

            if (_dependentProviders != null)
            {
                foreach (var provider in _dependentProviders)
                {
                    provider.Commit();
                }
            }
        }

        private void UpdateRecordInTempTable(long recordId, SQLiteConnection conn)
        {
            var columnsList = GetSourceTableNameColumns();
            var columns = string.Join(",", columnsList.Select(colName => GetSourceTableName() + '.' + colName));

            foreach (var sortDescItem in SortOptions.Where(sortDesc => !string.IsNullOrWhiteSpace(sortDesc.FormatterFunctionName)))
            {
                var columnName = SortDescriptorHelper.GetCustomColumnName(sortDescItem);
                var extraParamGuid = Guid.NewGuid();
                var sortCall = SortDescriptorHelper.GetCustomFuncCall(sortDescItem, extraParamGuid.ToString(), columns);
                var updateCMDText = String.Concat("UPDATE ", _tempTableName, " SET ", columnName, "=(SELECT ", sortCall, " FROM ", GetSourceTableName(), " WHERE ",
                    GetSourceTableName() + ".ID = " + _tempTableName + ".ID " + ") WHERE ID = ?");

                using (var updateCommandToRun = GetSQLiteCommand(updateCMDText))
                {
                    updateCommandToRun.Object.Parameters.Add(new SQLiteParameter() { Value = recordId });
                    CustomFunctionParameterProvider.Instance.AddParameter(extraParamGuid, new FormattingFunctionParameter(columnsList.ToList(), sortDescItem.FormatterParameter) { Connection = conn });
                    try
                    {
                        updateCommandToRun.Object.ExecuteNonQuery();
                    }
                    finally
                    {
                        CustomFunctionParameterProvider.Instance.RemoveParameter(extraParamGuid);
                    }
                }
            }
        }

        private long GetNewRowId(long recordId, long rowId, SQLiteConnection conn)
        {
            using (var findNewRowIdForUpdatedRecord = new SQLiteCommand(conn))
            {
                var orWhereClaosesList = new List<string>(SortOptions.Count());
                StringBuilder equalWhereClause = new StringBuilder();
                int paramNumber = 0;
                foreach (var sortDescItem in SortOptions)
                {
                    var paramName = string.Format("@param{0}", paramNumber);

                    var columnName = !string.IsNullOrWhiteSpace(sortDescItem.FormatterFunctionName) ?
                        SortDescriptorHelper.GetCustomColumnName(sortDescItem) :
                        (!string.IsNullOrEmpty(sortDescItem.CustomOrderBy) ? sortDescItem.CustomOrderBy : GetSourceTableName() + "." + sortDescItem.ColumnName);

                    if (string.IsNullOrWhiteSpace(sortDescItem.FormatterFunctionName) && !string.IsNullOrEmpty(sortDescItem.CustomOrderBy))
                    {
                        //skip, custom order by clause alredy uses a custom function
                        continue;
                    }

                    object parameterValue = !string.IsNullOrWhiteSpace(sortDescItem.FormatterFunctionName) ?
                        GetColumnValue(columnName, rowId) :
                        _sqliteDataProvider.GetObject(recordId)[sortDescItem.ColumnName];
                    findNewRowIdForUpdatedRecord.Parameters.Add(new SQLiteParameter(paramName, parameterValue));

                    var collateName = SQLiteHelpers.GetCollateFunctionNameForColumn(GetSoutceTableColumnDescription(conn), sortDescItem.ColumnName);

                    var collateApply = collateName != null ? (" COLLATE " + collateName + " ") : null;

                    var equalPart = (paramNumber > 0 ? equalWhereClause + " AND " : null) + columnName + " " + (sortDescItem.Ascending ? '<' : '>') + " " + paramName + collateApply;
                    orWhereClaosesList.Add(
                        String.Concat("(",
                        equalPart,
                        ")")
                    );
                    if (paramNumber >= 1)
                    {
                        equalWhereClause.Append(" AND ");
                    }
                    equalWhereClause.Append(columnName + " = " + paramName + collateApply);
                    paramNumber++;

                }
                findNewRowIdForUpdatedRecord.CommandText = String.Concat(
                            "SELECT max(",
                            _tempTableName, ".RowID) FROM ", _tempTableName, " JOIN ", GetSourceTableName(), " ON ", _tempTableName,
                            ".ID = ", GetSourceTableName(), ".ID WHERE ", string.Join(" OR ", orWhereClaosesList));
                var scalarObj = findNewRowIdForUpdatedRecord.ExecuteScalar();
                return (scalarObj == null || DBNull.Value.Equals(scalarObj)) ? 0 : IntegralUnboxing.ToInt64(scalarObj);
            }
        }

        private object GetColumnValue(string columnName, long rowId)
        {
            var cmdText = String.Concat("SELECT ", columnName, " FROM ", _tempTableName, " WHERE RowId = ?");
            using (var cacheSlot = GetSQLiteCommand(cmdText))
            {
                if (cacheSlot.Object.Parameters.Count > 0)
                {
                    cacheSlot.Object.Parameters[0].Value = rowId;
                }
                else
                {
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = rowId });
                }
                return cacheSlot.Object.ExecuteScalar();
            }
        }

        private long GetMaxRowId()
        {
            var commandText = "SELECT max(RowID) FROM " + _tempTableName;
            using (var maxRowIdCalculator = GetSQLiteCommand(commandText))
            {
                return IntegralUnboxing.FromDbToNInt64(maxRowIdCalculator.Object.ExecuteScalar()) ?? 0;
            }
        }

        private void UpdateRowIds(long currentRowId, long newRowId, long maxRowId, SQLiteConnection conn)
        {
            using (var transact = conn.BeginTransaction())
            {
                ChangeRowId(currentRowId, maxRowId + 1, transact);

                if (newRowId >= currentRowId)
                {
                    var delta = (maxRowId + 1) - currentRowId;
                    MoveRowIdForBlock(currentRowId, newRowId + 1, delta, transact);
                    MoveRowIdBackForBlock((maxRowId + 1), delta + 1, transact);
                }
                else
                {
                    newRowId = newRowId + 1;
                    var delta = (maxRowId + 2) - newRowId;
                    MoveRowIdForBlock(newRowId - 1, currentRowId, delta, transact);
                    MoveRowIdBackForBlock((maxRowId + 1), delta - 1, transact);
                }

                ChangeRowId(maxRowId + 1, newRowId, transact);
                transact.Commit();
            }
        }

        private void MoveRowIdForBlock(long fromRowId, long toRowId, long delta, SQLiteTransaction trans)
        {
            using (var cmd = new SQLiteCommand(string.Format("UPDATE {0} SET RowID=RowID+{1} WHERE RowID>? AND RowID<?", _tempTableName, delta), trans.Connection, trans))
            {
                cmd.Parameters.Add(new SQLiteParameter() { Value = fromRowId });
                cmd.Parameters.Add(new SQLiteParameter() { Value = toRowId });
                cmd.ExecuteNonQuery();
            }
        }

        private void MoveRowIdBackForBlock(long fromRowId, long delta, SQLiteTransaction trans)
        {
            using (var cmd = new SQLiteCommand(string.Format("UPDATE {0} SET RowID=RowID-{1} WHERE RowID>?", _tempTableName, delta), trans.Connection, trans))
            {
                cmd.Parameters.Add(new SQLiteParameter() { Value = fromRowId });
                cmd.ExecuteNonQuery();
            }
        }

        private void ChangeRowId(long oldRowId, long newRowId, SQLiteTransaction trans)
        {
            using (var cmd = new SQLiteCommand(String.Concat("UPDATE ", _tempTableName, " SET RowID=? WHERE RowID=?"), trans.Connection, trans))
            {
                cmd.Parameters.Add(new SQLiteParameter() { Value = newRowId });
                cmd.Parameters.Add(new SQLiteParameter() { Value = oldRowId });
                cmd.ExecuteNonQuery();
            }
        }

        public IList<long> GetFilteredIds()
        {
            var ret = new List<long>();
            if (_tempTableWithFilteredIDs != null)
            {
                try
                {
                    DatabaseQueue.ExecuteSync(conn =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        var cmdText = "SELECT ID FROM " + _tempTableWithFilteredIDs;
                        using (var cacheSlot = GetSQLiteCommand(cmdText))
                        using (var rdr = cacheSlot.Object.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                ret.Add(rdr.GetInt64(0));
                            }
                        }
                    });
                }
                catch (SQLiteException)
                {
                }
            }
            return ret;
        }

        public Task SetFilteredIds(IList<long> filteredIds,
            FilterMode filterMode = FilterMode.Include,
            bool emptyIdsListResetsFilter = true)
        {
            var filterModeChanged = _filterMode != filterMode;
            _filterMode = filterMode;
            return DatabaseQueue.ExecuteAsync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                IsSorted = false;
                var resortNeeded = true;
                if (filteredIds != null && filteredIds.Count == 0 && emptyIdsListResetsFilter)
                {
                    filteredIds = null;
                }

                // remove FIltering
                if (filteredIds != null && filteredIds.Count == 0)
                {
                    if (_tempTableWithFilteredIDs != null)
                    {
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = "DELETE FROM " + _tempTableWithFilteredIDs;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    ClearTempTable(conn);
                    CreateEmptyTempTable(conn, CancellationToken.None);
                    filteredIds = null;
                    IsSorted = true;
                    resortNeeded = false;
                }
                else
                {
                    // Check whether filter updating is needed
                    if (_tempTableWithFilteredIDs != null && filteredIds != null)
                    {
                        long count = 0;
                        var cmdText = "SELECT COUNT() FROM " + _tempTableWithFilteredIDs;
                        using (var cacheSlot = GetSQLiteCommand(cmdText))
                        {
                            var obj = cacheSlot.Object.ExecuteScalar();
                            if (obj != null)
                            {
                                count = IntegralUnboxing.ToInt64(obj);
                            }
                        }
                        if (count == filteredIds.Count && count < int.MaxValue)
                        {
                            List<long> oldListOfIDs = new List<long>((int)count);
                            cmdText = "SELECT ID FROM " + _tempTableWithFilteredIDs;
                            using (var cacheSlot = GetSQLiteCommand(cmdText))
                            using (var rdr = cacheSlot.Object.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    oldListOfIDs.Add(rdr.GetInt64(0));
                                }
                            }

                            // check whether IDs in lists or the filter mode changed
                            resortNeeded = filterModeChanged ||
                                filteredIds.Except(oldListOfIDs).Any() || // try to resort if any ids are missing
                                oldListOfIDs.Except(filteredIds).Any();   // try to resort if there are any differences
                            if (!resortNeeded)   // there is no diff between old and current list
                            {
                                filteredIds = null; // no need to update temporary table
                            }
                        }

                        if (resortNeeded)
                        {
                            cmdText = "DELETE FROM " + _tempTableWithFilteredIDs;
                            using (var cacheSlot = GetSQLiteCommand(cmdText))
                            {
                                cacheSlot.Object.ExecuteNonQuery();
                            }
                        }
                    }
                    else if (_tempTableWithFilteredIDs == null && filteredIds != null)
                    {
                        // creaate intermediate temporary table
                        _tempTableWithFilteredIDs = "FILTERED_FOR_SORTEDLIST_" + Guid.NewGuid().ToString("N");
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = string.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} (ID INTEGER)", _tempTableWithFilteredIDs);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else if (_tempTableWithFilteredIDs != null && filteredIds == null)
                    {
                        // drop intermediate temporary table
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = "DROP TABLE IF EXISTS " + _tempTableWithFilteredIDs;
                            cmd.ExecuteNonQuery();
                        }
                        _tempTableWithFilteredIDs = null;
                        resortNeeded = true; // the list should be sorted anyway of there is no more filter
                    }
                    else
                    {
                        resortNeeded = false;
                    }
                }

                // update the filtered IDs table if neccessary
                if (_tempTableWithFilteredIDs != null && filteredIds != null)
                {
                    SQLiteHelpers.WriteListIntoTemporaryTable(conn, filteredIds, _tempTableWithFilteredIDs);
                }

                if (resortNeeded)
                {
                    FullResortTable(conn, CancellationToken.None);
                }
                else
                {
                    _count = null;
                }

                IsSorted = true;
            });
        }

        /// <summary>
        /// Creates new TEMPORARY TABLE and writes data to the table one the basis of results from source table 
        /// applying current sortings and filtering
        /// </summary>
        /// <param name="conn">SQLiteConnection instance</param>
        private void FullResortTable(SQLiteConnection conn, CancellationToken ct)
        {
            // remove prev table
            IsSorted = false;
            _count = null;
            ClearTempTable(null); // overload without conn; async!

            // flush writeback cache to the source table, so that the temp table will contain up-to-date information
            _sqliteDataProvider.Commit();
            ct.ThrowIfCancellationRequested();

            // also flush dependant tables
            if (_dependentProviders != null)
            {
                foreach (var provider in _dependentProviders)
                {
                    provider.Commit();
                    ct.ThrowIfCancellationRequested();
                }
            }
            try
            {
                SortIntoTempTable(conn, ct);
            }
            catch (OperationCanceledException)
            {
                ClearTempTable(null);
                throw;
            }
            IsSorted = true;
        }

        protected virtual void ClearTempTable(SQLiteConnection conn)
        {
            // remove prev table
            Action<SQLiteConnection, string> executeCommandAction = (conn2, cmdText) =>
            {
                using (var removeCommand = new SQLiteCommand(conn2))
                {
                    removeCommand.CommandText = cmdText;
                    removeCommand.ExecuteNonQuery();
                }
            };
            if (_tempTableName != null)
            {
                var cmdText = "DROP TABLE IF EXISTS " + _tempTableName;
                if (conn == null)
                {
                    DatabaseQueue.ExecuteAsync(conn2 => executeCommandAction(conn2, cmdText));
                }
                else
                {
                    executeCommandAction(conn, cmdText);
                }
                _tempTableName = null;
            }
        }

        private void CreateEmptyTempTable(SQLiteConnection conn, CancellationToken ct)
        {
            _tempTableName = _sqliteDataProvider.TableName + Guid.NewGuid().ToString("N");

            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = string.Format("CREATE TABLE IF NOT EXISTS {0} (ID INTEGER)", _tempTableName);
                cmd.ExecuteNonQuery(ct);
            }
        }

        private void SortIntoTempTable(SQLiteConnection conn, CancellationToken ct)
        {
            // Sort source table data
            _tempTableName = _sqliteDataProvider.TableName + Guid.NewGuid().ToString("N");
            SortDescriptorHelper.ResultSet resultSet = null;
            string simpleSortDesc = null;
            if (SortOptions.FirstOrDefault(sd => !string.IsNullOrWhiteSpace(sd.FormatterFunctionName)) == null)
            {
                simpleSortDesc = GetSQLSortRepresentation(SortOptions);
            }
            else
            {
                resultSet = SortDescriptorHelper.GetSQLClauseRepresentationIncludeFormattingFunction(SortOptions, GetSourceTableName(), GetSourceTableNameColumns());
            }
            using (var cmdSortTable = new SQLiteCommand(conn))
            {
                if (_tempTableWithFilteredIDs == null)
                {
                    cmdSortTable.CommandText = string.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS SELECT ID{3} FROM ({1}) {2}",
                        _tempTableName,
                        GetSourceTableName(ct),
                        resultSet?.OrderByClause ?? simpleSortDesc,
                        resultSet != null ? ", " + resultSet.FunctionCallList : null);
                }
                else
                {
                    if (FilterMode == FilterMode.Include)
                    {
                        cmdSortTable.CommandText = string.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS SELECT {1}.ID AS ID{4} FROM ({1}) INNER JOIN {3} ON {1}.ID = {3}.ID {2}",
                            _tempTableName,
                            GetSourceTableName(ct),
                            resultSet?.OrderByClause ?? simpleSortDesc,
                            _tempTableWithFilteredIDs,
                            resultSet != null ? ", " + resultSet.FunctionCallList : null);
                    }
                    else
                    {
                        cmdSortTable.CommandText = string.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS SELECT {1}.ID AS ID{4} FROM ({1}) LEFT JOIN {3} ON {1}.ID = {3}.ID WHERE {3}.ID IS NULL {2}",
                            _tempTableName,
                            GetSourceTableName(ct),
                            resultSet?.OrderByClause ?? simpleSortDesc,
                            _tempTableWithFilteredIDs,
                            resultSet != null ? ", " + resultSet.FunctionCallList : null);
                    }
                }
                ct.ThrowIfCancellationRequested();
                if (resultSet != null)
                {
                    foreach (var item in resultSet.GlobalParameterGuids)
                    {
                        CustomFunctionParameterProvider.Instance.AddParameter(item.Key,
                            new FormattingFunctionParameter(
                                GetSourceTableNameColumns().ToList(),
                                item.Value.FormatterParameter) { Connection = conn });
                    }
                }

                try
                {
                    cmdSortTable.ExecuteNonQuery(ct);
                }
                finally
                {
                    if (resultSet != null)
                    {
                        foreach (var item in resultSet.GlobalParameterGuids)
                        {
                            CustomFunctionParameterProvider.Instance.RemoveParameter(item.Key);
                        }
                    }
                }

                // create index on ID column; it speeds up filtering the list by ID value
                cmdSortTable.CommandText = string.Format("CREATE INDEX IF NOT EXISTS IX_Sorted_{0}_ID ON {1} (ID ASC)", _tempTableName, _tempTableName);
                cmdSortTable.ExecuteNonQuery(ct);
            }
        }

        protected ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
            {
                _privateCommandCache = (DatabaseQueue as ISQLiteCommandCacheManager).CreatePrivateCache();
            }
            return _privateCommandCache.GetCommand(cmdText);
        }

        public FilterMode FilterMode
        {
            get
            {
                return _filterMode;
            }
        }

        protected virtual IList<string> GetSourceTableNameColumns()
        {
            return _sqliteDataProvider.GetColumnsInfo().Keys.ToList();
        }

        #region Database queue's connection events handling

        private void SubscribeDatabaseQueueConnectionEvents()
        {
            WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(DatabaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);
            WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(DatabaseQueue, "ConnectionReopened", DatabaseQueue_ConnectionReopened);
        }

        private void UnsubscribeDatabaseQueueConnectionEvents()
        {
            WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(DatabaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);
            WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(DatabaseQueue, "ConnectionReopened", DatabaseQueue_ConnectionReopened);
        }

        protected virtual void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
        {
            try
            {
                if (IsSorted)
                {
                    var tempTablename = _backupSortedTableName ?? ("Backup_SordetDataProvider_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        SQLiteSortedDataProviderBase.CreatePersistentTableFromTempTableOnly(DatabaseQueue, tempTablename, _tempTableName);
                        _backupSortedTableName = tempTablename;
                    }
                    catch (SQLiteException ex) when (ex.ErrorCode == 8)
                    {
#if DEBUG
                        throw;
#endif
                    }

                    try
                    {
                        SQLiteSortedDataProviderBase.DeleteTable(DatabaseQueue, _tempTableName);
                    }
                    catch (SQLiteException ex) when (ex.ErrorCode == 8)
                    {
#if DEBUG
                        throw;
#endif
                    }

                    IsSorted = false;
                    _tempTableName = null;
                }

                if (_tempTableWithFilteredIDs != null)
                {
                    var tempTablename = _backupFilterTableName ?? ("Backup_SordetDataProvider_Filter_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        SQLiteSortedDataProviderBase.CreatePersistentTableFromTempTableOnly(DatabaseQueue, tempTablename, _tempTableWithFilteredIDs);
                        _backupFilterTableName = tempTablename;
                    }
                    catch (SQLiteException ex) when (ex.ErrorCode == 8)
                    {
#if DEBUG
                        throw;
#endif
                    }

                    try
                    {
                        SQLiteSortedDataProviderBase.DeleteTable(DatabaseQueue, _tempTableWithFilteredIDs);
                    }
                    catch (SQLiteException ex) when (ex.ErrorCode == 8)
                    {
#if DEBUG
                        throw;
#endif
                    }

                    _tempTableWithFilteredIDs = null;
                }

                if (_privateCommandCache != null)
                {
                    _privateCommandCache.ReleaseRef();
                    _privateCommandCache = null;
                }

            }
            catch (Exception ex)
            {
                _backupSortedTableName = null;
                _backupFilterTableName = null;
                throw new DataIsNotAvailableException("", ex);
            }
        }

        protected virtual void DatabaseQueue_ConnectionReopened(object sender, EventArgs e)
        {
            try
            {
                if (_backupSortedTableName != null)
                {
                    IsSorted = false;
                    var tempTablename = _sqliteDataProvider.TableName + Guid.NewGuid().ToString("N");
                    SQLiteSortedDataProviderBase.CreateTempTableFromPersistantTableOnly(DatabaseQueue, tempTablename, _backupSortedTableName, "ID");
                    _tempTableName = tempTablename;
                    try
                    {
                        SQLiteSortedDataProviderBase.DeleteTable(DatabaseQueue, _backupSortedTableName);
                    }
                    catch (SQLiteException ex) when (ex.ErrorCode == 8)
                    {
#if DEBUG
                        throw;
#endif
                    }

                    _backupSortedTableName = null;
                    IsSorted = true;
                }

                if (_backupFilterTableName != null)
                {
                    var tempTablename = "FILTERED_FOR_SORTEDLIST_" + Guid.NewGuid().ToString("N");
                    SQLiteSortedDataProviderBase.CreateTempTableFromPersistantTableOnly(DatabaseQueue, tempTablename, _backupFilterTableName, "ID");
                    _tempTableWithFilteredIDs = tempTablename;

                    try
                    {
                        SQLiteSortedDataProviderBase.DeleteTable(DatabaseQueue, _backupFilterTableName);
                    }
                    catch (SQLiteException ex) when (ex.ErrorCode == 8)
                    {
#if DEBUG
                        throw;
#endif
                    }

                    _backupFilterTableName = null;
                }


            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        #endregion

        private string[] GetSoutceTableColumnDescription(SQLiteConnection conn)
        {
            if (this._sourceTableColumnsTextDescription == null)
            {
                _sourceTableColumnsTextDescription = SQLiteHelpers.GetColumnsTextDescription(conn, _sqliteDataProvider.TableName);
            }
            return this._sourceTableColumnsTextDescription;
        }

        protected string TempTableName
        {
            get { return _tempTableName; }
        }
    }
}
