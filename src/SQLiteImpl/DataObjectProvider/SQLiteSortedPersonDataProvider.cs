/*
 * Keeps a sorted, optionally filtered view of the person table in SQLite temporary tables. Each
 * person appears once as a main row and again as an AKA row for each preferred AKA fact row, and a
 * list position is the table's RowID minus one. SortIntoTempTable commits the dependent providers
 * and then builds, in order: an AKA fact table, a per-fact copy of the person rows, an optional
 * formatted copy when a sort uses a formatter function, and the ordered ID/AKA table that every
 * index lookup and find reads. UpdateRecord and UpdateAKARecord refresh one row's sort values and
 * move its RowID within that table instead of rebuilding it. All SQL runs through DatabaseQueue;
 * when the connection is temporarily closed the tables are copied to persistent backups, and they
 * are restored under new names on reopen.
 */
using FTM.Data.DF.Utils;
using FTM.Shared;
using FTM.Shared.SortedList;
using System;
using System.Collections.Generic;
using System.Data;
using FTM.Data.DF.DataObjectProvider;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Positions in the list are zero-based and map to RowID - 1 of the table named by
    /// _tempTableName. While IsSorted is false (during a rebuild or while the connection is
    /// temporarily closed), FindAllIdx returns an empty list and GetIndexByPersonId without AKA
    /// returns -1.
    /// </summary>
    internal class SQLiteSortedPersonDataProvider : SQLiteSortedDataProviderBase, ISortedPersonDataProvider
    {
        /// <summary>
        /// Source of the person table name, its column list and single-object values, and the first
        /// provider committed before each sort.
        /// </summary>
        private SQLitePersonProvider _personDataProvider;
        /// <summary>
        /// Name of the ordered ID/AKA table. A fresh GUID-suffixed name is made on each sort and on
        /// reconnect, and null means no such table exists at the moment.
        /// </summary>
        private string _tempTableName;
        /// <summary>
        /// Table of preferred AKA facts keyed by person ID, rebuilt per sort. It holds FullName and
        /// FullNameReversed columns only when a sort option names them.
        /// </summary>
        private string _akaFactTempTableName;
        /// <summary>
        /// Copy of person rows, one per AKA fact row, whose name columns are overwritten from the
        /// AKA fact table.
        /// </summary>
        private string _akaPeopleTempTableName;
        /// <summary>
        /// Copy of the whole person table with formatter results written in. It is null when no
        /// sort option has a formatter function, and then the person table is read directly.
        /// </summary>
        private string _formattedPeopleTempTableName;
        private FilterMode _filterMode;
        /// <summary>
        /// Holds the filter IDs in a table of its own. Its TempTableName is null when no filter
        /// applies, which is how SortIntoTempTable tells filtered builds from unfiltered ones.
        /// </summary>
        private SQLiteIDsTempTable _filteredIds;
        /// <summary>
        /// Cache filled by GetObjectIdByIndex: the last index read and the AKA flag of that row.
        /// IsAKARecord uses it to skip a query when the same index is asked again, and
        /// ClearAllCaches resets both.
        /// </summary>
        private long? _lastReadIndex;
        private long? _lastRedAKA;

        /// <summary>
        /// Names of persistent copies made when the connection is temporarily closed. They are
        /// non-null only between ConnectionTemporaryClosed and ConnectionReopened.
        /// </summary>
        private string _backupTempTableName;
        private string _backupAkaFactTempTableName;
        private string _backupAkaPeopleTempTableName;
        private string _backupFormattedPeopleTempTableName;

        private readonly ISQLiteDatabaseManager _databaseManager;

        /// <summary>
        /// Providers whose Commit is called before a sort or a single-record update: the person
        /// provider, the fact provider and each distinct participant of the sort options' extra
        /// queries.
        /// </summary>
        private readonly IEnumerable<IDataObjectProvider> _dependentProviders;

        /// <summary>
        /// Column descriptions of the person table, read once on first use and kept for the life of
        /// this instance; used to pick collations.
        /// </summary>
        private string[] _sourceTableColumnsTextDescription;

        protected ISQLiteDatabaseManager DatabaseManager
        {
            get { return _databaseManager; }
        }

        /// <summary>
        /// Inputs are validated before they are stored. CheckSortDescription rejects sort
        /// descriptors that are null, empty or name an unsupported column.
        /// </summary>
        public SQLiteSortedPersonDataProvider(SQLitePersonProvider personDataProvider, IEnumerable<SortDescriptor> sortDescriptions,
            IDatabaseQueue databaseQueue, ISQLiteDatabaseManager databaseManager)
            : base(personDataProvider, databaseQueue)
        {
            if (personDataProvider == null)
            {
                throw new ArgumentNullException("personDataProvider");
            }
            if (databaseManager == null)
            {
                throw new ArgumentNullException("databaseManager");
            }

            _personDataProvider = personDataProvider;

            _databaseManager = databaseManager;

            CheckSortDescription(sortDescriptions);

            SortOptions = sortDescriptions;

            _filteredIds = new SQLiteIDsTempTable(databaseQueue, null);

            // Must run after _personDataProvider and _databaseManager are set, because the list
            // starts with the person provider and the manager's fact provider.
            _dependentProviders = CreateDependentProvidersList(sortDescriptions);

            // Lets the instance back up its temp tables when the connection closes temporarily and
            // restore them when it reopens.
            SubscribeDatabaseQueueConnectionEvents();
        }

        /// <summary>
        /// Duplicates are skipped with List.Contains, so a participant already present, such as the
        /// person provider itself, is committed once. Null or empty descriptor lists, query lists
        /// and participant lists add nothing.
        /// </summary>
        private IEnumerable<IDataObjectProvider> CreateDependentProvidersList(IEnumerable<SortDescriptor> sortDescriptions)
        {
            var providers = new List<IDataObjectProvider>();
            providers.Add(_personDataProvider);
            providers.Add(_databaseManager.FactProvider);

            if (sortDescriptions != null && sortDescriptions.Count() > 0)
                foreach (var dao in sortDescriptions)
                    if (dao.OrderedExtraQueriesToPassAsParameter != null && dao.OrderedExtraQueriesToPassAsParameter.Count() > 0)
                        foreach (var query in dao.OrderedExtraQueriesToPassAsParameter)
                            if (query.ParticipatingDataProviders != null && query.ParticipatingDataProviders.Count() > 0)
                                foreach (var participant in query.ParticipatingDataProviders)
                                    if (!providers.Contains(participant))
                                        providers.Add(participant);

            return providers;
        }

        /// <summary>
        /// Throws once disposed. The value is the mode stored by the last SetFilteredIds call that
        /// triggered a re-sort.
        /// </summary>
        public FilterMode FilterMode
        {
            get
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
                }
                return _filterMode;
            }
        }

        /// <summary>
        /// Runs on the thread pool and returns at once. The IDs are stored first; the table is
        /// re-sorted only if SetIDs reports a change or the filter mode differs. SQLite errors are
        /// swallowed, so in that case the task completes without a fault.
        /// </summary>
        public Task SetFilteredIds(IList<long> filteredIds, FilterMode filterMode = FilterMode.Include, bool emptyIdsListResetsFilter = true)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            return Task.Factory.StartNew(() =>
            {
                try
                {
                    bool needToUpdate = _filteredIds.SetIDs(filteredIds, emptyIdsListResetsFilter);

                    DatabaseQueue.ExecuteSync((conn) =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        if (needToUpdate || filterMode != _filterMode)
                        {
                            // The mode is stored inside the queued work, just before the sort that
                            // reads it through FilterMode.
                            _filterMode = filterMode;
                            SortIntoTempTable(conn);
                        }
                        else
                        {
                            // Same IDs and same mode: the sorted table stays as it is, and only
                            // cached row reads are dropped.
                            ClearAllCaches();
                        }
                    });
                }
                catch (SQLiteException)
                {
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// A read failure gives an empty list instead of an exception.
        /// </summary>
        public IList<long> FilteredIds
        {
            get
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
                }

                IList<long> res = null;
                try
                {
                    res = _filteredIds.GetIDs();
                }
                catch (SQLiteException)
                {
                    res = new List<long>();
                }
                return res;
            }
            // Always resets the filter on an empty list and keeps the current FilterMode. It
            // re-sorts synchronously on the queue only when the stored IDs changed, and it
            // swallows SQLite errors.
            set
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
                }

                try
                {
                    if (_filteredIds.SetIDs(value, true))
                    {
                        DatabaseQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                            {
                                return;
                            }
                            SortIntoTempTable(conn);
                        });
                    }
                }
                catch (SQLiteException)
                {
                }
            }
        }

        /// <summary>
        /// Queues a full rebuild of the sorted tables. A null connection skips the rebuild, and
        /// SQLite errors become DataIsNotAvailableException inside the queued work.
        /// </summary>
        public Task Update(CancellationToken ct = default(CancellationToken))
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            return DatabaseQueue.ExecuteAsync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }

                try
                {
                    SortIntoTempTable(conn);
                }
                catch (SQLiteException ex)
                {
                    throw new DataIsNotAvailableException("", ex);
                }
            });
        }

        /// <summary>
        /// Repositions one existing row after its data changed, without a rebuild. It finds the
        /// row's current RowID, refreshes the record's values in the formatted and AKA tables,
        /// finds the last row that sorts strictly before the new values, and shifts RowIDs so the
        /// row sits right after that row. A record with no row in the sorted table is left alone;
        /// SQLite errors surface as DataIsNotAvailableException.
        /// </summary>
        private void UpdateRecordImpl(long recordID, bool updateAKA)
        {
            foreach (var prov in _dependentProviders)
            {
                prov.Commit();
            }

            // Cached row reads no longer match once RowIDs move, so they are cleared before
            // anything changes.
            ClearAllCaches();

            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    long rowID = -1;
                    // updateAKA selects the AKA row (AKA = 1) instead of the main row, so the same
                    // ID is looked up in the right half of the list.
                    var cmdText = "SELECT RowID FROM " + _tempTableName + " WHERE ID = ? AND AKA = " + (updateAKA ? "1" : "0");
                    using (var dbReaderCommandWithRowID = GetSQLiteCommand(cmdText))
                    {
                        dbReaderCommandWithRowID.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                        var qresult = dbReaderCommandWithRowID.Object.ExecuteScalar();
                        if (qresult != null && !DBNull.Value.Equals(qresult))
                        {
                            rowID = IntegralUnboxing.ToInt64(qresult);
                        }
                    }

                    if (rowID <= 0) //record is missing in temp table
                    {
                        return;
                    }

                    // Providers are committed again inside the queued work, right before their
                    // tables are read.
                    if (_dependentProviders != null)
                    {
                        foreach (var prov in _dependentProviders)
                        {
                            prov.Commit();
                        }
                    }

                    //update rows only for custom sort columns values;
                    //rows for standard sort columns are to update on Commit() call

                    var cmdText2 = string.Empty;

                    // The formatter calls receive the person table's columns, each prefixed by the
                    // table name and joined by commas, as their argument text.
                    var sourceColumns = _personDataProvider.GetColumnsInfo().Keys.ToList();
                    // Without a formatted copy, sort columns are read from the person table
                    // itself.
                    var formattedListTableName = _formattedPeopleTempTableName != null ? _formattedPeopleTempTableName : _personDataProvider.TableName;
                    var columnsSQLParam = string.Join(",", sourceColumns.Select(colName => _personDataProvider.TableName + "." + colName));

                    foreach (var sortOption in SortOptions)
                    {
                        if (!string.IsNullOrWhiteSpace(sortOption.FormatterFunctionName))
                        {
                            var columnName = sortOption.ColumnName;
                            // A new GUID keys the formatter parameter registered below and is
                            // passed into the custom function call. The registration is removed in
                            // the finally block even if the update fails.
                            Guid parameterGuid = Guid.NewGuid();
                            var customFuncCall = SortDescriptorHelper.GetCustomFuncCall(sortOption, parameterGuid.ToString(), columnsSQLParam);

                            cmdText2 = "UPDATE " + _formattedPeopleTempTableName + " SET " + columnName + "="
                                     + "(SELECT " + customFuncCall + " FROM " + _personDataProvider.TableName + " WHERE " + _personDataProvider.TableName + ".ID = " + _formattedPeopleTempTableName + ".ID ) WHERE ID = ?";

                            using (var dbCommandWithID = GetSQLiteCommand(cmdText2))
                            {
                                dbCommandWithID.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                                // The parameter carries the source column list, the sort option's
                                // formatter parameter and the live connection.
                                CustomFunctionParameterProvider.Instance.AddParameter(parameterGuid, new FormattingFunctionParameter(sourceColumns.ToList(), sortOption.FormatterParameter) { Connection = conn });
                                try
                                {
                                    dbCommandWithID.Object.ExecuteNonQuery();
                                }
                                finally
                                {
                                    CustomFunctionParameterProvider.Instance.RemoveParameter(parameterGuid);
                                }
                            }
                            // Formatter columns are finished here, so the plain-column copy below
                            // is not applied to them.
                            continue;
                        }

                        // A plain column is copied into the formatted table so that it matches the
                        // person table. Without a formatted table the sort reads the person table
                        // directly, and CustomOrderBy columns are not refreshed here.
                        if (String.IsNullOrWhiteSpace(sortOption.CustomOrderBy) && !String.IsNullOrWhiteSpace(_formattedPeopleTempTableName))
                        {
                            var columnName = sortOption.ColumnName;
                            cmdText2 = "UPDATE " + _formattedPeopleTempTableName + " SET " + columnName + "="
                                     + "(SELECT " + columnName + " FROM " + _personDataProvider.TableName + " WHERE " + _personDataProvider.TableName + ".ID = " + _formattedPeopleTempTableName + ".ID ) WHERE ID = ?";

                            using (var dbCommandWithID = GetSQLiteCommand(cmdText2))
                            {
                                dbCommandWithID.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                                dbCommandWithID.Object.ExecuteNonQuery();
                            }
                        }
                    }

                    // The AKA fact table has these name columns only when a sort option uses them,
                    // so they are refreshed under the same conditions SortIntoTempTable used to
                    // create them.
                    var needUpdateFullNames = SortOptions.Where(so => so.ColumnName == "FullName").Select(so => true).Any();
                    var needUpdateFullNamesReversed = SortOptions.Where(so => so.ColumnName == "FullNameReversed").Select(so => true).Any();

                    // Correlated filter that picks the preferred fact, with the same fact type and
                    // link table constants as the build, for the AKA fact row being updated.
                    var factFromStringInitText = "FROM Fact " +
                                                 String.Format("WHERE Fact.FactTypeID = {0} AND Fact.LinkTableID = {1} ", 46, 5) +
                                                 "AND Fact.Preferred = 1 AND Fact.LinkID = " + _akaFactTempTableName + ".ID";

                    if (needUpdateFullNames)
                    {
                        var addFullNameSel = "SELECT PERSON_FULL_NAME_FROM_AKA(Fact.Text) AS FullName " + factFromStringInitText;
                        var addFullNameUpd = "UPDATE " + _akaFactTempTableName + " SET FullName=(" + addFullNameSel + ") WHERE ID = ?";
                        using (var dbCommandWithID = GetSQLiteCommand(addFullNameUpd))
                        {
                            dbCommandWithID.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                            dbCommandWithID.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                            dbCommandWithID.Object.ExecuteNonQuery();
                        }
                    }

                    if (needUpdateFullNamesReversed)
                    {
                        var addFullNameReversedSel = "SELECT PERSON_FULL_NAME_REVERSED_FROM_AKA(Fact.Text) AS FullNameReversed " + factFromStringInitText;
                        var addFullNameReversedUpd = "UPDATE " + _akaFactTempTableName + " SET FullNameReversed=(" + addFullNameReversedSel + ") WHERE ID = ?";
                        using (var dbCommandWithID = GetSQLiteCommand(addFullNameReversedUpd))
                        {
                            dbCommandWithID.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                            dbCommandWithID.Object.ExecuteNonQuery();
                        }
                    }

                    // The AKA people row, which the finds read, takes its names again from the
                    // refreshed AKA fact table, as when the list is built.
                    foreach (var nameColumn in new[] { "FullName", "FullNameReversed" }.Where(c => c == "FullName" ? needUpdateFullNames : needUpdateFullNamesReversed))
                    {
                        using (var dbCommandWithID = GetSQLiteCommand("UPDATE " + _akaPeopleTempTableName + " SET " + nameColumn + "=(SELECT " + nameColumn + " FROM " + _akaFactTempTableName + " WHERE " + _akaFactTempTableName + ".ID = " + _akaPeopleTempTableName + ".ID) WHERE ID = ?"))
                        {
                            dbCommandWithID.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                            dbCommandWithID.Object.ExecuteNonQuery();
                        }
                    }

                    //calculation of rowid for updated rows

                    using (var cmd_rowid = new SQLiteCommand(conn))
                    {
                        // Builds a condition that is true for each row sorting strictly before the
                        // record's new values. For sort columns A ascending and B descending it
                        // reads (A < @param0) OR (A = @param0 AND B > @param1). The largest RowID
                        // matching it is the row the record must follow.
                        var limitsOr = new List<string>(SortOptions.Count());
                        var equalsAnd = new StringBuilder();
                        int ind = 0;
                        foreach (var sortOption in SortOptions)
                        {
                            var param = String.Format("@param{0}", ind);
                            string colFullName = null;
                            object paramValue = null;
                            // For an alternate-name row the new names come from the AKA fact table
                            // refreshed above, other values from the AKA people table. Otherwise
                            // they come from the formatted copy or from the person object.
                            if (updateAKA)
                            {
                                colFullName = formattedListTableName + "." + sortOption.ColumnName;
                                var akaSource = sortOption.ColumnName == "FullName" || sortOption.ColumnName == "FullNameReversed" ? _akaFactTempTableName : _akaPeopleTempTableName;
                                using (var dbCommand = GetSQLiteCommand("SELECT " + sortOption.ColumnName + " FROM " + akaSource + " WHERE ID = ?"))
                                {
                                    dbCommand.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                                    paramValue = dbCommand.Object.ExecuteScalar();
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrWhiteSpace(sortOption.FormatterFunctionName))
                                {
                                    // Formatter columns read the value just written into the
                                    // formatted copy above.
                                    colFullName = _formattedPeopleTempTableName + "." + sortOption.ColumnName;
                                    using (var dbCommand = GetSQLiteCommand("SELECT " + colFullName + " FROM " + _formattedPeopleTempTableName + " WHERE Id = ?"))
                                    {
                                        dbCommand.Object.Parameters.Add(new SQLiteParameter() { Value = recordID });
                                        paramValue = dbCommand.Object.ExecuteScalar();
                                    }
                                }
                                else if (!String.IsNullOrWhiteSpace(sortOption.CustomOrderBy))
                                {
                                    // CustomOrderBy columns add no condition and do not advance
                                    // ind, so parameter numbers stay contiguous and later equality
                                    // prefixes leave these columns out.
                                    continue;
                                }
                                else
                                {
                                    colFullName = formattedListTableName + "." + sortOption.ColumnName;
                                    // The value comes from the person provider's object, read by
                                    // column name.
                                    paramValue = _personDataProvider.GetObject(recordID)[sortOption.ColumnName];
                                }
                            }

                            cmd_rowid.Parameters.Add(new SQLiteParameter(param, paramValue));
                            // When the helper names a collation for this column in the person
                            // table's description, each comparison for the column is written with
                            // COLLATE under that name.
                            var localeCollateName = SQLiteHelpers.GetCollateFunctionNameForColumn(GetSoutceTableColumnDescription(conn), sortOption.ColumnName);
                            string localeCastPart = null;
                            if (localeCollateName != null)
                            {
                                localeCastPart = " COLLATE " + localeCollateName + " ";
                            }

                            // Equality on all earlier sort columns, joined by AND, forms the
                            // prefix of this column's strictly-before term. The first column has
                            // no prefix.
                            var equalsAndString = ind > 0 ? equalsAnd.ToString() + " AND " : null;

                            // For a descending column, "before" means greater, so the operator
                            // flips.
                            char cmpChar = sortOption.Ascending ? '<' : '>';
                            // Name columns compare against different tables per row: main rows
                            // (AKA = 0) against the formatted or person table, and AKA rows
                            // against the AKA fact table joined in the query.
                            if (sortOption.ColumnName != "FullName" && sortOption.ColumnName != "FullNameReversed")
                                limitsOr.Add(String.Format("({0}{1} {2} {3}{4})", equalsAndString, colFullName, cmpChar, param, localeCastPart));
                            else
                                limitsOr.Add(String.Format("({0}(({1}.AKA=0 AND {2} {3} {4}{5}) OR ({6}.AKA=1 AND {7}.{8} {9} {10}{11})))", equalsAndString, _tempTableName, colFullName, cmpChar, param, localeCastPart,
                                    _tempTableName, _akaFactTempTableName, sortOption.ColumnName, cmpChar, param, localeCastPart));

                            // The equality prefix follows the same split, so later columns' terms
                            // hold only where all earlier columns tie.
                            if (sortOption.ColumnName != "FullName" && sortOption.ColumnName != "FullNameReversed")
                            {
                                if (ind > 0)
                                    equalsAnd.Append(" AND ");

                                equalsAnd.Append(colFullName + " = " + param + localeCastPart);
                            }
                            else
                            {
                                if (ind > 0)
                                    equalsAnd.Append(" AND ");

                                equalsAnd.Append("((" + _tempTableName + ".AKA=0 AND " + colFullName + " = " + param + localeCastPart + ") OR "
                                    + "(" + _tempTableName + ".AKA=1 AND " + _akaFactTempTableName + "." + sortOption.ColumnName + " = " + param + localeCastPart + "))");
                            }

                            ind++;
                        }
                        var limitsOr_concatenated = string.Join(" OR ", limitsOr);
                        // Joins each sorted row to its source values and, for AKA rows only, to
                        // its AKA fact row, then takes the largest RowID that sorts before the new
                        // values.
                        var cmdText_rowid = "SELECT max(" + _tempTableName + ".RowID) FROM " + _tempTableName + " JOIN " + formattedListTableName + " ON " + _tempTableName + ".ID = " + formattedListTableName + ".ID LEFT JOIN " + _akaFactTempTableName
                             + " ON " + _tempTableName + ".ID = " + _akaFactTempTableName + ".ID AND " + _tempTableName + ".AKA = 1 WHERE " + limitsOr_concatenated;

                        cmd_rowid.CommandText = cmdText_rowid;

                        var qresult = cmd_rowid.ExecuteScalar();
                        // No preceding row gives 0, meaning the record belongs at RowID 1.
                        long rowid = (qresult == null || DBNull.Value.Equals(qresult)) ? 0 : IntegralUnboxing.ToInt64(qresult);

                        // rowid + 1 is where the record belongs; when that is already its RowID,
                        // nothing moves.
                        if (rowid + 1 != rowID) //in case when rowids are not being exchanged (for reread)
                        {
                            using (var dbReaderCommandWithRowID = GetSQLiteCommand("SELECT max(RowID) FROM " + _tempTableName))
                            {
                                qresult = dbReaderCommandWithRowID.Object.ExecuteScalar();
                            }
                            // RowIDs must stay unique, so a block cannot simply be shifted by one.
                            // The block is first lifted above the highest RowID and then lowered
                            // into place.
                            long maxRowID = IntegralUnboxing.ToInt64(qresult);

                            using (var transaction = conn.BeginTransaction())
                            {
                                using (var dbReaderCommandWithRowID = GetSQLiteCommand("UPDATE " + _tempTableName + " SET RowID=? WHERE RowID=?"))
                                {
                                    // Parks the record at the unused RowID maxRowID + 1 while the
                                    // block between its old and new positions is shifted.
                                    dbReaderCommandWithRowID.Object.Parameters.Add(new SQLiteParameter() { Value = maxRowID + 1 });
                                    dbReaderCommandWithRowID.Object.Parameters.Add(new SQLiteParameter() { Value = rowID });
                                    dbReaderCommandWithRowID.Object.ExecuteNonQuery();
                                }

                                long localRowId;
                                // Moving down: rows after the old position, up to rowid, each move
                                // up one place (RowID - 1). Example with rowID 3, rowid 6,
                                // maxRowID 10: the record is parked at 11, rows 4..6 get +9 to
                                // become 13..15, then -10 to become 3..5, and the record is placed
                                // at 6.
                                if (rowid > rowID)
                                {
                                    localRowId = maxRowID + 2 - rowID;
                                    using (var command = new SQLiteCommand(string.Format("UPDATE {0} SET RowID=RowID+{1} WHERE RowID>? AND RowID<=?", _tempTableName, localRowId), conn, transaction))
                                    {
                                        command.Parameters.Add(new SQLiteParameter() { Value = rowID });
                                        command.Parameters.Add(new SQLiteParameter() { Value = rowid });
                                        command.ExecuteNonQuery();
                                    }
                                    localRowId += 1;
                                    using (var command = new SQLiteCommand(string.Format("UPDATE {0} SET RowID=RowID-{1} WHERE RowID>?", _tempTableName, localRowId), conn, transaction))
                                    {
                                        command.Parameters.Add(new SQLiteParameter() { Value = maxRowID + 1 });
                                        command.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    // Moving up: the target is rowid + 1, and rows from there to
                                    // just before the old position each move down one place (RowID
                                    // + 1). Example with rowID 7, rowid 2, maxRowID 10: the target
                                    // is 3, the record is parked at 11, rows 3..6 get +9 to become
                                    // 12..15, then -8 to become 4..7, and the record is placed at
                                    // 3.
                                    rowid = rowid + 1;
                                    localRowId = maxRowID + 2 - rowid;
                                    using (var command = new SQLiteCommand(string.Format("UPDATE {0} SET RowID=RowID+{1} WHERE RowID>=? AND RowID<?", _tempTableName, localRowId), conn, transaction))
                                    {
                                        command.Parameters.Add(new SQLiteParameter() { Value = rowid });
                                        command.Parameters.Add(new SQLiteParameter() { Value = rowID });
                                        command.ExecuteNonQuery();
                                    }
                                    localRowId -= 1;
                                    using (var command = new SQLiteCommand(string.Format("UPDATE {0} SET RowID=RowID-{1} WHERE RowID>?", _tempTableName, localRowId), conn, transaction))
                                    {
                                        command.Parameters.Add(new SQLiteParameter() { Value = maxRowID + 1 });
                                        command.ExecuteNonQuery();
                                    }
                                }

                                // Moves the parked record into the freed target RowID.
                                using (var dbReaderCommandWithRowID = GetSQLiteCommand("UPDATE " + _tempTableName + " SET RowID=? WHERE RowID=?"))
                                {
                                    dbReaderCommandWithRowID.Object.Parameters.Add(new SQLiteParameter() { Value = rowid });
                                    dbReaderCommandWithRowID.Object.Parameters.Add(new SQLiteParameter() { Value = maxRowID + 1 });
                                    dbReaderCommandWithRowID.Object.ExecuteNonQuery();
                                }
                                transaction.Commit();
                            }
                        }
                    }
                });
            }
            catch (SQLiteException ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// Repositions the main row of a person after its values changed.
        /// </summary>
        public void UpdateRecord(long recordID)
        {
            UpdateRecordImpl(recordID, false);
        }

        /// <summary>
        /// Reads the row at the index only when it is not the one last read. Any failure is
        /// swallowed, and the result then comes from whatever AKA flag is cached, or false when
        /// none is.
        /// </summary>
        public bool IsAKARecord(int index)
        {
            bool res = false;
            if (!_lastReadIndex.HasValue || (_lastReadIndex.Value != index))
            {
                try
                {
                    DatabaseQueue.ExecuteSync((conn) =>
                    {
                        if (conn == null)
                        {
                            return;
                        }
                        GetObjectIdByIndex(conn, index);
                    });
                }
                catch (SQLiteException)
                {
                }
                catch (InvalidCastException)
                {
                }
                catch (Exception)
                { }
            }

            if (_lastRedAKA.HasValue)
            {
                res = (_lastRedAKA.Value != 0);
            }

            return res;
        }

        /// <summary>
        /// Repositions the AKA row with this person ID, taking its values from the AKA tables.
        /// </summary>
        public void UpdateAKARecord(long akaRecordID)
        {
            UpdateRecordImpl(akaRecordID, true);
        }

        /// <summary>
        /// With considerAka the base lookup is used; otherwise only the person's main row is
        /// searched and its RowID - 1 is returned. The result is -1 when the list is unsorted, the
        /// ID is not positive, the row is absent, or a query fails.
        /// </summary>
        public long GetIndexByPersonId(long objectId, bool considerAka = true)
        {
            if (considerAka)
            {
                return GetIndexByObjectId(objectId);
            }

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

            long idx = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    string cmdText = string.Format("SELECT RowID FROM {0} WHERE ID = ? AND AKA = 0", TempTableName);
                    using (var dbReaderCommandWithID = GetSQLiteCommand(cmdText))
                    {
                        var param1 = new SQLiteParameter();
                        param1.Value = objectId;
                        dbReaderCommandWithID.Object.Parameters.Add(param1);

                        object qresult = dbReaderCommandWithID.Object.ExecuteScalar();
                        if (qresult != null && !DBNull.Value.Equals(qresult))
                        {
                            idx = IntegralUnboxing.ToInt64(qresult);
                            // RowID counts from 1, while the returned index counts from 0.
                            --idx;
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
            return idx;
        }

        /// <summary>
        /// Reports the AKA flag of a row with this ID. When both a main row and AKA rows exist,
        /// whichever row SQLite returns first decides. Query errors are not caught here, and a
        /// missing ID gives false.
        /// </summary>
        public bool IsObjectWithIdAKA(long objectId)
        {
            var res = false;
            DatabaseQueue.ExecuteSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }

                string cmdText = "SELECT AKA FROM " + TempTableName + " WHERE ID = ?";
                using (var dbReaderCommandWithID = GetSQLiteCommand(cmdText))
                {
                    dbReaderCommandWithID.Object.Parameters.Add(new SQLiteParameter() { Value = objectId });

                    object qresult = dbReaderCommandWithID.Object.ExecuteScalar();
                    if (qresult != null && !DBNull.Value.Equals(qresult))
                    {
                        res = (IntegralUnboxing.ToInt64(qresult) != 0);
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Drops the persistent backup tables left by a temporary close, unsubscribes from
        /// connection events, drops the sorted temp tables on the live connection, and then
        /// disposes the filter table. Each drop has its own catch because the database may already
        /// be closed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_backupTempTableName != null)
                {
                    try
                    {
                        DatabaseQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            using (var cmd = new SQLiteCommand(conn))
                            {
                                cmd.CommandText = "DROP TABLE IF EXISTS " + _backupTempTableName;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    );
                    }
                    catch (SQLiteException)
                    {
                        //can throw when db was closed
                    }
                    catch (ObjectDisposedException)
                    {
                        //can throw when db was closed
                    }
                }

                if (_backupAkaFactTempTableName != null)
                {
                    try
                    {
                        DatabaseQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            using (var cmd = new SQLiteCommand(conn))
                            {
                                cmd.CommandText = "DROP TABLE IF EXISTS " + _backupAkaFactTempTableName;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    );
                    }
                    catch (SQLiteException)
                    {
                        //can throw when db was closed
                    }
                    catch (ObjectDisposedException)
                    {
                        //can throw when db was closed
                    }
                }

                if (_backupAkaPeopleTempTableName != null)
                {
                    try
                    {
                        DatabaseQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            using (var cmd = new SQLiteCommand(conn))
                            {
                                cmd.CommandText = "DROP TABLE IF EXISTS " + _backupAkaPeopleTempTableName;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    );
                    }
                    catch (SQLiteException)
                    {
                        //can throw when db was closed
                    }
                    catch (ObjectDisposedException)
                    {
                        //can throw when db was closed
                    }
                }

                UnsubscribeDatabaseQueueConnectionEvents();

                if (_tempTableName != null)
                {
                    try
                    {
                        DatabaseQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                            {
                                return;
                            }

                            // Passing the connection makes the drops run now instead of being
                            // queued.
                            DropAllTemporaryTables(conn);
                        }
                    );
                    }
                    catch (SQLiteException)
                    {
                        //can throw when db was closed
                    }
                    catch (ObjectDisposedException)
                    {
                        //can throw when db was closed
                    }
                }

                if (_filteredIds != null)
                {
                    _filteredIds.Dispose();
                    _filteredIds = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds all sorted tables from scratch on the given connection. Order matters: the AKA
        /// fact table feeds the AKA people table, the sort descriptors are resolved before the
        /// optional formatted copy, and the final ID/AKA table is built last from those. An
        /// exception part way through leaves IsSorted false.
        /// </summary>
        protected override void SortIntoTempTable(SQLiteConnection conn)
        {
            IsSorted = false;

            // Dependent providers are committed before their tables are read below.
            foreach (var dao in _dependentProviders)
            {
                dao.Commit();
            }

            // With a null connection, the drops of the old tables are queued rather than run here.
            // The new tables get new GUID names, so a queued drop never removes them.
            DropAllTemporaryTables(null);
            ClearAllCaches();

            using (var cmd = new SQLiteCommand(conn))
            {
                var needUpdateFullNames = SortOptions.Where(so => so.ColumnName == "FullName").Select(so => true).Any();
                var needUpdateFullNamesReversed = SortOptions.Where(so => so.ColumnName == "FullNameReversed").Select(so => true).Any();

                _akaFactTempTableName = _personDataProvider.TableName + "_AKA_FACT_" + Guid.NewGuid().ToString("N");
                string buildTablesSQLCommonSelText = "SELECT Fact.LinkID AS ID, Fact.Text AS Text, Fact.ID as FactID ";
                if (needUpdateFullNames)
                {
                    buildTablesSQLCommonSelText += ", PERSON_FULL_NAME_FROM_AKA(Fact.Text) AS FullName ";
                }
                if (needUpdateFullNamesReversed)
                {
                    buildTablesSQLCommonSelText += ", PERSON_FULL_NAME_REVERSED_FROM_AKA(Fact.Text) AS FullNameReversed ";
                }
                // Placeholders: {0} is an optional join to the filter table, {1} an extra
                // condition, and {2} and {3} the fact type and link table constants. Facts with
                // null or empty text are left out.
                string buildTablesSQLCommonSelText2 = buildTablesSQLCommonSelText +
                                                      "FROM Fact {0} WHERE Fact.FactTypeID = {2} AND Fact.LinkTableID = {3} " +
                                                      "AND Fact.Preferred = 1 {1} AND Fact.Text IS NOT NULL AND Fact.Text <> ''";

                // Three variants: with no filter, all matching facts are kept. Include keeps only
                // facts of filtered IDs through an inner join. Otherwise facts of filtered IDs are
                // excluded by a left join with an IS NULL test.
                if (_filteredIds.TempTableName == null)
                {
                    cmd.CommandText = String.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS {1}", _akaFactTempTableName,
                        String.Format(buildTablesSQLCommonSelText2,
                            null,
                            null, 46, 5));
                }
                else if (FilterMode == FilterMode.Include)
                {
                    cmd.CommandText = String.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS {1}", _akaFactTempTableName,
                        String.Format(buildTablesSQLCommonSelText2,
                            String.Format("INNER JOIN {0} ON Fact.LinkID = {0}.ID", _filteredIds.TempTableName)
                            , null, 46, 5));
                }
                else
                {
                    cmd.CommandText = String.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS {1}", _akaFactTempTableName,
                        String.Format(buildTablesSQLCommonSelText2,
                            String.Format("LEFT JOIN {0} ON Fact.LinkID = {0}.ID", _filteredIds.TempTableName)
                            , String.Format("AND {0}.ID IS NULL", _filteredIds.TempTableName), 46, 5));
                }
                cmd.ExecuteNonQuery();
                // The ID index supports the joins on ID done by the later builds and updates.
                cmd.CommandText = String.Format("CREATE INDEX IF NOT EXISTS IX_Sorted_{0}_ID ON {1} (ID ASC)"
                    , _akaFactTempTableName, _akaFactTempTableName);
                cmd.ExecuteNonQuery();

                _akaPeopleTempTableName = _personDataProvider.TableName + "_AKA_PEOPLE_" + Guid.NewGuid().ToString("N");
                // Copies each person row once per matching AKA fact row, so a person with two such
                // facts gets two rows.
                cmd.CommandText = String.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS SELECT {1}.* FROM {1} JOIN {2} ON {1}.ID = {2}.ID",
                    _akaPeopleTempTableName, _personDataProvider.TableName, _akaFactTempTableName);
                cmd.ExecuteNonQuery();

                // The copies take their name columns from the AKA fact table, so AKA rows sort and
                // search by the AKA name rather than the person's own name.
                if (needUpdateFullNames || needUpdateFullNamesReversed)
                {
                    string updateExpression = "SET {0} = (SELECT {1}.{0} FROM {1} WHERE {1}.ID = {2}.ID )";
                    var sb = new StringBuilder();
                    if (needUpdateFullNames)
                        sb.Append(string.Format(updateExpression, "FullName", _akaFactTempTableName, _akaPeopleTempTableName));
                    if (needUpdateFullNamesReversed)
                    {
                        if (sb.Length > 0)
                            sb.Append(',');

                        sb.Append(string.Format(updateExpression, "FullNameReversed", _akaFactTempTableName, _akaPeopleTempTableName));
                    }
                    cmd.CommandText = String.Format("UPDATE {0} {1}", _akaPeopleTempTableName, sb.ToString());
                    cmd.ExecuteNonQuery();
                }

                SortDescriptorHelper.ResultSet rSet = null;
                string orderByPartString = null;
                var sourceColumns = _personDataProvider.GetColumnsInfo().Keys.ToList();
                try
                {

                    var sourceTableDesc = GetSoutceTableColumnDescription(conn);

                    var newSortDescriptors = new List<SortDescriptor>();
                    foreach (var sortOpt in SortOptions)
                    {
                        // Only descriptors with the default sort order are adjusted; all others
                        // pass through unchanged.
                        if (sortOpt.SortOrder == SortDescriptorSortOrder.Default)
                        {
                            // Finds the first column description containing the column name
                            // followed by a space, ignoring case. If it declares NOCASE or
                            // localized_caseinsensitive, the descriptor is copied with
                            // ForceCaseInsensetive and that collation, and NOCASE wins when both
                            // appear.
                            var sourceColumnDescription = sourceTableDesc
                                .Where(colmnDescript => colmnDescript.IndexOf(sortOpt.ColumnName + " ", StringComparison.OrdinalIgnoreCase) != -1).Take(1);
                            if (sourceColumnDescription.Count() == 1
                                && (sourceColumnDescription.First().IndexOf(" NOCASE", StringComparison.OrdinalIgnoreCase) != -1
                                || sourceColumnDescription.First().IndexOf(" localized_caseinsensitive", StringComparison.OrdinalIgnoreCase) != -1))
                            {
                                string customCollate = null;
                                if (sourceColumnDescription.First().IndexOf(" NOCASE", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    customCollate = "NOCASE";
                                }
                                else if (sourceColumnDescription.First().IndexOf(" localized_caseinsensitive", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    customCollate = "localized_caseinsensitive";
                                }
                                var sortCopy = new SortDescriptor(sortOpt.ColumnName, sortOpt.Ascending, sortOpt.FormatterFunctionName, sortOpt.FormatterParameter, sortOpt.OrderedExtraQueriesToPassAsParameter,
                                    SortDescriptorSortOrder.ForceCaseInsensetive, customCollate);
                                newSortDescriptors.Add(sortCopy);
                            }
                            else
                            {
                                newSortDescriptors.Add(sortOpt);
                            }
                        }
                        else
                        {
                            newSortDescriptors.Add(sortOpt);
                        }
                    }

                    // The ORDER BY text comes from the adjusted descriptors.
                    orderByPartString = GetSQLSortRepresentation(newSortDescriptors);

                    // A result set is built only when a sort option uses a formatter function, and
                    // only then is the formatted copy created below.
                    if (SortOptions.FirstOrDefault(sd => !string.IsNullOrWhiteSpace(sd.FormatterFunctionName)) != null)
                    {
                        rSet = SortDescriptorHelper.GetSQLClauseRepresentationIncludeFormattingFunction(newSortDescriptors,
                            GetFromClause(),
                            sourceColumns);
                    }
                }
                catch
                {
                    // Fallback after any failure in the block above: the descriptors as given,
                    // without the collation copies.
                    orderByPartString = GetSQLSortRepresentation(SortOptions);

                    if (SortOptions.FirstOrDefault(sd => !string.IsNullOrWhiteSpace(sd.FormatterFunctionName)) != null)
                    {
                        rSet = SortDescriptorHelper.GetSQLClauseRepresentationIncludeFormattingFunction(SortOptions,
                            GetFromClause(),
                            sourceColumns);
                    }
                }

                if (rSet != null)
                {
                    // Full copy of the person table. Formatted values are written into it below,
                    // only for FullName and FullNameReversed.
                    _formattedPeopleTempTableName = _personDataProvider.TableName + "_FORMATTED_PEOPLE_" + Guid.NewGuid().ToString("N");
                    cmd.CommandText = String.Format("CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS SELECT {1}.* FROM {1}",
                        _formattedPeopleTempTableName, _personDataProvider.TableName);
                    cmd.ExecuteNonQuery();

                    if (needUpdateFullNames || needUpdateFullNamesReversed)
                    {
                        // {3} is the result set's function call list, or the column itself when
                        // that list is null.
                        string updateExpression = "SET {0} = (SELECT {3} FROM {1} WHERE {1}.ID = {2}.ID)";
                        var sb = new StringBuilder();
                        if (needUpdateFullNames)
                            sb.Append(string.Format(updateExpression, "FullName", _personDataProvider.TableName, _formattedPeopleTempTableName, rSet?.FunctionCallList != null ? rSet.FunctionCallList : "FullName"));
                        if (needUpdateFullNamesReversed)
                        {
                            if (sb.Length > 0)
                                sb.Append(',');

                            sb.Append(string.Format(updateExpression, "FullNameReversed", _personDataProvider.TableName, _formattedPeopleTempTableName, rSet?.FunctionCallList != null ? rSet.FunctionCallList : "FullNameReversed"));
                        }
                        cmd.CommandText = String.Format("UPDATE {0} {1}", _formattedPeopleTempTableName, sb.ToString());
                        if (rSet != null)
                        {
                            // Each parameter GUID in the result set is registered before the
                            // update so the custom functions can find their parameters, and each
                            // is removed in the finally block.
                            foreach (var customFuncArg in rSet.GlobalParameterGuids)
                            {
                                CustomFunctionParameterProvider.Instance.AddParameter(customFuncArg.Key, new FormattingFunctionParameter(sourceColumns, customFuncArg.Value.FormatterParameter) { Connection = conn });
                            }
                        }
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        finally
                        {
                            if (rSet != null)
                            {
                                foreach (var customFuncArg in rSet.GlobalParameterGuids)
                                {
                                    CustomFunctionParameterProvider.Instance.RemoveParameter(customFuncArg.Key);
                                }
                            }
                        }
                    }
                }

                _tempTableName = _personDataProvider.TableName + Guid.NewGuid().ToString("N");

                string filteredIdsClause = null;
                // The filter join is added only to the main-row part of the union, because AKA
                // rows were already filtered when the AKA fact table was built. In exclude mode
                // the clause carries its own WHERE.
                if (_filteredIds.TempTableName != null)
                {
                    if (FilterMode == FilterMode.Include)
                    {
                        filteredIdsClause = String.Format("INNER JOIN {0} ON {1}.ID = {0}.ID", _filteredIds.TempTableName,
                            _formattedPeopleTempTableName != null ? _formattedPeopleTempTableName : _personDataProvider.TableName);
                    }
                    else
                    {
                        filteredIdsClause = String.Format("LEFT JOIN {0} ON {1}.ID = {0}.ID WHERE {0}.ID IS NULL", _filteredIds.TempTableName,
                            _formattedPeopleTempTableName != null ? _formattedPeopleTempTableName : _personDataProvider.TableName);
                    }
                }

                // Rows are inserted in ORDER BY order, so RowID 1 is the first list item and an
                // index is RowID - 1 throughout this class. AKA is 1 for rows from the AKA people
                // table and 0 for main rows.
                cmd.CommandText =
                    String.Format(
                        "CREATE TEMPORARY TABLE IF NOT EXISTS {0} AS SELECT ID, AKA FROM (SELECT * FROM (SELECT 1 AS AKA, * FROM {1} UNION ALL SELECT 0 AS AKA, {2}.* FROM {2} {3})) AS Person {4}"
                        , _tempTableName
                        , _akaPeopleTempTableName
                        , _formattedPeopleTempTableName != null ? _formattedPeopleTempTableName : _personDataProvider.TableName
                        , filteredIdsClause
                        , orderByPartString);
                cmd.ExecuteNonQuery();

                cmd.CommandText = String.Format(
                        "CREATE INDEX IF NOT EXISTS IX_Sorted_{0}_ID ON {1} (ID ASC)"
                        , _tempTableName, _tempTableName);
                // The ID index serves the lookups by person ID in UpdateRecordImpl,
                // GetIndexByPersonId and IsObjectWithIdAKA.
                cmd.ExecuteNonQuery();

                // Set only after every table was built.
                IsSorted = true;
            }
        }

        /// <summary>
        /// Null whenever no sorted table exists, for example after DropAllTemporaryTables or while
        /// the connection is temporarily closed.
        /// </summary>
        protected override string TempTableName
        {
            get { return _tempTableName; }
        }

        /// <summary>
        /// Returns the ID at a zero-based index, or -1 when no row has RowID index + 1. A
        /// successful read also caches the index and its AKA flag for IsAKARecord.
        /// </summary>
        protected override long GetObjectIdByIndex(SQLiteConnection conn, long index)
        {
            long id = -1;

            string cmdText = string.Format("SELECT ID, AKA FROM {0} WHERE RowID = ?", TempTableName);

            using (var dbReaderCommandWithRowID = GetSQLiteCommand(cmdText))
            {
                var param1 = new SQLiteParameter();
                param1.Value = index + 1; // RowID starts from 1, index starts from 0
                dbReaderCommandWithRowID.Object.Parameters.Add(param1);
                using (SQLiteDataReader dbReader = dbReaderCommandWithRowID.Object.ExecuteReader())
                {
                    if (dbReader.HasRows)
                    {
                        dbReader.Read();
                        _lastReadIndex = index;
                        _lastRedAKA = dbReader.GetInt64(1);
                        id = dbReader.GetInt64(0);
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// Returns IDs, not indexes, in list order. A main row is matched on the person's own
        /// values and an alternate-name row on its AKA people row, so a person with alternate names
        /// can appear more than once. An unsorted list gives an empty result, and query failures
        /// give whatever was read so far.
        /// </summary>
        public override Task<List<long>> FindAllIdx(string columnName, string predicateString)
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

            // The query runs on a thread-pool task that waits on the database queue.
            return Task.Run(() =>
            {
                var res = new List<long>();
                try
                {
                    DatabaseQueue.ExecuteSync((conn) =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        // Wildcards choose LIKE, otherwise a prefix test is used: 'Sm%' gives
                        // Column like @predicate, and 'Sm' gives STARTSWITH(@predicate, Column). A
                        // null predicate is bound as an empty string and uses the prefix test.
                        var str_condition = predicateString?.IndexOf('%') >= 0 || predicateString?.IndexOf('_') >= 0
                                    ? "{0}." + columnName + " like @predicate"
                                    : "STARTSWITH(@predicate, {0}." + columnName + ")";

                        // {0} in the condition is filled with Source for main rows and with
                        // SourceAKA for AKA rows; the AKA people join matches only rows with AKA =
                        // 1. Without a formatted copy, the base class's FROM clause is the source.
                        string cmdText = "SELECT " + TempTableName + ".ID FROM " + TempTableName + " JOIN " + (_formattedPeopleTempTableName != null ? _formattedPeopleTempTableName : GetFromClause()) + " AS Source ON "
                            + TempTableName + ".ID = Source.ID LEFT JOIN " + _akaPeopleTempTableName + " AS SourceAKA ON " + TempTableName + ".ID = SourceAKA.ID AND " + TempTableName + ".AKA = 1 WHERE ("
                            + TempTableName + ".AKA = 0 AND " + string.Format(str_condition, "Source") + ") OR (" + TempTableName + ".AKA = 1 AND " + string.Format(str_condition, "SourceAKA") + ") ORDER BY " + TempTableName + ".RowID";
                        using (var cmd = new SQLiteCommand(cmdText, conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@predicate", predicateString ?? string.Empty));
                            using (SQLiteDataReader rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    res.Add(rdr.GetInt64(0));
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
        /// Works like the one-pair overload, but every pair must match (AND), and each value gets
        /// its own wildcard choice. Passing no pairs, or a null, empty or blank column name in any
        /// pair, throws ArgumentException.
        /// </summary>
        public override Task<List<long>> FindAllIdx(params (string, string)[] parameters)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("SQLiteSortedPersonDataProvider");
            }

            if (parameters == null || parameters.Length == 0 || parameters.Any(a => string.IsNullOrWhiteSpace(a.Item1)))
            {
                throw new ArgumentException("parameters");
            }

            if (!IsSorted)
            {
                return Task.FromResult(new List<long>());
            }

            return Task.Run(() =>
            {
                var res = new List<long>();
                try
                {
                    DatabaseQueue.ExecuteSync((conn) =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        var str_conditions = new List<string>();
                        var str_values = new List<string>();
                        foreach (var param in parameters)
                        {
                            var columnName = param.Item1;
                            var value = param.Item2;
                            // Parameters are numbered in pair order, @value0, @value1 and so on,
                            // matching the binding loop below.
                            var paramName = "@value" + str_conditions.Count;
                            var str_condition = value?.IndexOf('%') >= 0 || value?.IndexOf('_') >= 0
                                    ? "{0}." + columnName + " like " + paramName
                                    : "STARTSWITH(" + paramName + ", {0}." + columnName + ")";
                            str_conditions.Add(str_condition);
                            str_values.Add(value ?? string.Empty);
                        }

                        // As in the one-pair overload, an alternate-name row is matched on its AKA people row.
                        var conditions = string.Join(" AND ", str_conditions);
                        // The joined conditions still hold the {0} placeholder, which is filled
                        // with Source or SourceAKA for each half of the WHERE.
                        string cmdText = "SELECT " + TempTableName + ".ID FROM " + TempTableName + " JOIN " + (_formattedPeopleTempTableName != null ? _formattedPeopleTempTableName : GetFromClause()) + " AS Source ON "
                            + TempTableName + ".ID = Source.ID LEFT JOIN " + _akaPeopleTempTableName + " AS SourceAKA ON " + TempTableName + ".ID = SourceAKA.ID AND " + TempTableName + ".AKA = 1 WHERE ("
                            + TempTableName + ".AKA = 0 AND " + string.Format(conditions, "Source") + ") OR (" + TempTableName + ".AKA = 1 AND " + string.Format(conditions, "SourceAKA") + ") ORDER BY " + TempTableName + ".RowID";
                        using (var cmd = new SQLiteCommand(cmdText, conn))
                        {
                            for (int i = 0; i < str_values.Count; i++)
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@value" + i, str_values[i]));
                            }
                            using (SQLiteDataReader rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    res.Add(rdr.GetInt64(0));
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
        /// Returns the zero-based index of the first matching row in the list, or -1 when none
        /// matches or a query fails.
        /// </summary>
        protected override long FindFirstIndexImpl(string columnName, string sqlOperator, string predicateString)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            long index = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // The >= bound bound to 0 makes the whole list the search range.
                    using (var cmd = GetUnpreparedFindSQLCommand(columnName, sqlOperator, predicateString, isRowIDGreaterOrEqualThanOperator: true))
                    {
                        var param0 = new SQLiteParameter();
                        param0.Value = 0;
                        cmd.Object.Parameters.Add(param0);

                        object qresult = cmd.Object.ExecuteScalar();
                        if (qresult != null && !DBNull.Value.Equals(qresult))
                        {
                            index = IntegralUnboxing.ToInt64(qresult);
                            --index;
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
            return index;
        }

        /// <summary>
        /// The RowID bound is &gt;= the row at index, so the row at index is itself a candidate,
        /// and the nearest match at or after it is returned.
        /// </summary>
        protected override long FindNextIndexImpl(string columnName, string sqlOperator, string predicateString, long index)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            long found_index = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    using (var cmd = GetUnpreparedFindSQLCommand(columnName, sqlOperator, predicateString, isRowIDGreaterOrEqualThanOperator: true))
                    {
                        var param0 = new SQLiteParameter();
                        param0.Value = index + 1; // '= index + 1' within conditions, and then '- 1' below, because records in temp table have RowID starting from 1, but idx MUST start from 0.
                        cmd.Object.Parameters.Add(param0);

                        object qresult = cmd.Object.ExecuteScalar();
                        if (qresult != null && !DBNull.Value.Equals(qresult))
                        {
                            found_index = IntegralUnboxing.ToInt64(qresult);
                            --found_index;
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
            return found_index;
        }

        /// <summary>
        /// The mirror of FindNextIndexImpl: the bound is &lt;= the row at index, in descending
        /// order, so the result is the nearest match at or before it, the row itself included.
        /// </summary>
        protected override long FindPrevIndexImpl(string columnName, string sqlOperator, string predicateString, long index)
        {
            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            long index_found = -1;
            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    using (var cmd = GetUnpreparedFindSQLCommand(columnName, sqlOperator, predicateString, isRowIDGreaterOrEqualThanOperator: false))
                    {
                        var param0 = new SQLiteParameter();
                        param0.Value = index + 1; // '= index + 1' within conditions, and then '- 1' below, because records in temp table have RowID starting from 1, but idx MUST start from 0.
                        cmd.Object.Parameters.Add(param0);

                        object qresult = cmd.Object.ExecuteScalar();
                        if (qresult != null && !DBNull.Value.Equals(qresult))
                        {
                            index_found = IntegralUnboxing.ToInt64(qresult);
                            --index_found;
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
            return index_found;
        }


        /// <summary>
        /// Null throws ArgumentNullException and an empty sequence throws ArgumentException.
        /// Emptiness is tested with one MoveNext, without enumerating further.
        /// </summary>
        private void CheckSortDescription(IEnumerable<SortDescriptor> sortDescriptions)
        {
            if (sortDescriptions == null)
            {
                throw new ArgumentNullException("sortDescriptions");
            }

            if (!sortDescriptions.GetEnumerator().MoveNext())
            {
                throw new ArgumentException("'sortDescriptions' is empty");
            }

            // Sorting on any of these four columns is refused with ArgumentException.
            var invalidColumns = new string[] { "Title", "GivenName", "FamilyName", "NameSuffix" };
            foreach (var sortOpt in sortDescriptions)
            {
                if (invalidColumns.Contains(sortOpt.ColumnName))
                {
                    throw new ArgumentException("'sortDescriptions' contains unsupported column name");
                }
            }
        }

        /// <summary>
        /// Drops each sorted table that exists and nulls its name. With a connection the drops run
        /// at once; with null they are queued on DatabaseQueue without waiting, which is how
        /// SortIntoTempTable calls it from work already on the queue.
        /// </summary>
        private void DropAllTemporaryTables(SQLiteConnection conn)
        {
            Action<SQLiteConnection, string> executeCommandAction = (conn2, cmdText) =>
            {
                using (var cmd = new SQLiteCommand(conn2))
                {
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            };

            if (_tempTableName != null)
            {
                string cmdText = "DROP TABLE IF EXISTS " + _tempTableName;
                if (conn == null)
                {
                    DatabaseQueue.ExecuteAsync((conn2) =>
                    {
                        executeCommandAction(conn2, cmdText);
                    }
                    );
                }
                else
                {
                    executeCommandAction(conn, cmdText);
                }
                // The name is cleared right away, so later code sees no table even while the drop
                // is still queued.
                _tempTableName = null;
            }

            if (_akaFactTempTableName != null)
            {
                string cmdText = "DROP TABLE IF EXISTS " + _akaFactTempTableName;
                if (conn == null)
                {
                    DatabaseQueue.ExecuteAsync((conn2) =>
                    {
                        executeCommandAction(conn2, cmdText);
                    }
                    );
                }
                else
                {
                    executeCommandAction(conn, cmdText);
                }
                _akaFactTempTableName = null;
            }

            if (_akaPeopleTempTableName != null)
            {
                string cmdText = "DROP TABLE IF EXISTS " + _akaPeopleTempTableName;
                if (conn == null)
                {
                    DatabaseQueue.ExecuteAsync((conn2) =>
                    {
                        executeCommandAction(conn2, cmdText);
                    }
                    );
                }
                else
                {
                    executeCommandAction(conn, cmdText);
                }
                _akaPeopleTempTableName = null;
            }

            if (_formattedPeopleTempTableName != null)
            {
                string cmdText = "DROP TABLE IF EXISTS " + _formattedPeopleTempTableName;
                if (conn == null)
                {
                    DatabaseQueue.ExecuteAsync((conn2) =>
                    {
                        executeCommandAction(conn2, cmdText);
                    }
                    );
                }
                else
                {
                    executeCommandAction(conn, cmdText);
                }
                _formattedPeopleTempTableName = null;
            }
        }

        private ICacheSlot<SQLiteCommand> GetUnpreparedFindSQLCommand(string columnName, string sqlOperator, string predicateString, bool isRowIDGreaterOrEqualThanOperator)
        {
            string cmdText = string.Format("SELECT {0}.RowID FROM {0} JOIN {1} AS PeopleSource ON {0}.ID = PeopleSource.ID LEFT JOIN {2} AS SourceAKA ON {0}.ID = SourceAKA.ID AND {0}.AKA = 1 WHERE " +
                "({0}.AKA = 0 AND ({4}(@predicate, PeopleSource.{3})) OR ({0}.AKA = 1 AND {4}(@predicate, SourceAKA.{3}))) AND ({0}.RowID{5}?) ORDER BY {0}.RowID {6} LIMIT 1",
                TempTableName, _formattedPeopleTempTableName != null ? _formattedPeopleTempTableName : _personDataProvider.TableName, _akaPeopleTempTableName, columnName,
                sqlOperator, isRowIDGreaterOrEqualThanOperator ? ">=" : "<=", isRowIDGreaterOrEqualThanOperator ? "ASC" : "DESC");
            var cmd = GetSQLiteCommand(cmdText);
            // A null predicate is bound as an empty string.
            cmd.Object.Parameters.Add(new SQLiteParameter("@predicate", predicateString ?? string.Empty));
            return cmd;
        }

        /// <summary>
        /// Also forgets the last read index and its AKA flag, which may no longer describe the same
        /// row.
        /// </summary>
        protected override void ClearAllCaches()
        {
            base.ClearAllCaches();
            _lastReadIndex = null;
            _lastRedAKA = null;
        }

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

        private void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
        {
            //Copy data from temp table to normal table "backupTableName" when SQLiteConnection is about to close
            try
            {
                // The filter table is converted to a persistent table alongside the sorted tables.
                _filteredIds.ConvertToPersistentTable();

                if (IsSorted)
                {
                    // IsSorted turns false while only backups exist, so FindAllIdx returns an
                    // empty list until the connection reopens.
                    IsSorted = false;

                    // An existing backup name is reused rather than replaced.
                    if (_backupTempTableName == null)
                    {
                        _backupTempTableName = "Backup_" + _personDataProvider.TableName + "_" + Guid.NewGuid().ToString("N");
                    }
                    CreatePersistentTableFromTempTable(DatabaseQueue, _backupTempTableName, _tempTableName);
                    // The temp name is cleared because SQLite temporary tables belong to the
                    // connection that is closing.
                    _tempTableName = null;

                    if (_akaFactTempTableName != null)
                    {
                        if (_backupAkaFactTempTableName == null)
                        {
                            _backupAkaFactTempTableName = "Backup_" + _personDataProvider.TableName + "_AKA_FACT_" + Guid.NewGuid().ToString("N");
                        }
                        CreatePersistentTableFromTempTable(DatabaseQueue, _backupAkaFactTempTableName, _akaFactTempTableName);
                        _akaFactTempTableName = null;
                    }

                    if (_akaPeopleTempTableName != null)
                    {
                        if (_backupAkaPeopleTempTableName == null)
                        {
                            _backupAkaPeopleTempTableName = "Backup_" + _personDataProvider.TableName + "_AKA_PEOPLE_" + Guid.NewGuid().ToString("N");
                        }
                        CreatePersistentTableFromTempTable(DatabaseQueue, _backupAkaPeopleTempTableName, _akaPeopleTempTableName);
                        _akaPeopleTempTableName = null;
                    }

                    if (_formattedPeopleTempTableName != null)
                    {
                        if (_backupFormattedPeopleTempTableName == null)
                        {
                            _backupFormattedPeopleTempTableName = "Backup_" + _personDataProvider.TableName + "_FORMATTED_PEOPLE_" + Guid.NewGuid().ToString("N");
                        }
                        CreatePersistentTableFromTempTable(DatabaseQueue, _backupFormattedPeopleTempTableName, _formattedPeopleTempTableName);
                        _formattedPeopleTempTableName = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during backup is rethrown as DataIsNotAvailableException.
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// Restores each backup under a new GUID temp name with an index on ID, and clears the
        /// backup name so Dispose does not drop it again. IsSorted is set true after the restores,
        /// and any failure becomes DataIsNotAvailableException.
        /// </summary>
        private void DatabaseQueue_ConnectionReopened(object sender, EventArgs e)
        {
            try
            {
                _filteredIds.ConvertToTempTable();

                if (_backupTempTableName != null)
                {
                    string tempTableName = _personDataProvider.TableName + Guid.NewGuid().ToString("N");
                    CreateTempTableFromPersistantTable(DatabaseQueue, tempTableName, _backupTempTableName, "ID");
                    _tempTableName = tempTableName;
                    _backupTempTableName = null;
                }

                if (_backupAkaFactTempTableName != null)
                {
                    string akaFactTempTableName = _personDataProvider.TableName + "_AKA_FACT_" + Guid.NewGuid().ToString("N");
                    CreateTempTableFromPersistantTable(DatabaseQueue, akaFactTempTableName, _backupAkaFactTempTableName, "ID");
                    _akaFactTempTableName = akaFactTempTableName;
                    _backupAkaFactTempTableName = null;
                }

                if (_backupAkaPeopleTempTableName != null)
                {
                    string akaPeopleTempTableName = _personDataProvider.TableName + "_AKA_PEOPLE_" + Guid.NewGuid().ToString("N");
                    CreateTempTableFromPersistantTable(DatabaseQueue, akaPeopleTempTableName, _backupAkaPeopleTempTableName, "ID");
                    _akaPeopleTempTableName = akaPeopleTempTableName;
                    _backupAkaPeopleTempTableName = null;
                }

                if (_backupFormattedPeopleTempTableName != null)
                {
                    string formattedPeopleTempTableName = _personDataProvider.TableName + "_FORMATTED_PEOPLE_" + Guid.NewGuid().ToString("N");
                    CreateTempTableFromPersistantTable(DatabaseQueue, formattedPeopleTempTableName, _backupFormattedPeopleTempTableName, "ID");
                    _formattedPeopleTempTableName = formattedPeopleTempTableName;
                    _backupFormattedPeopleTempTableName = null;
                }

                IsSorted = true;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// The person table's column descriptions are read on the first call and reused afterwards,
        /// including after a re-sort or reconnect.
        /// </summary>
        private string[] GetSoutceTableColumnDescription(SQLiteConnection conn)
        {
            if (_sourceTableColumnsTextDescription == null)
            {
                _sourceTableColumnsTextDescription = SQLiteHelpers.GetColumnsTextDescription(conn, _personDataProvider.TableName);
            }
            return _sourceTableColumnsTextDescription;
        }
    }
}
