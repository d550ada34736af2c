/*
 * Sorts the rows of any caller-supplied SELECT by copying them into a uniquely named SQLite
 * temporary table and binding the caller's parameters positionally. The temp table name and the
 * column list are built lazily and cached. Both are dropped when the connection temporarily closes
 * or the temp table is cleared, and rebuilt when the connection reopens. Index lookups map a
 * position to an ID through the base class, then read that row from the temp table. Bulk field
 * reads join the base class's TempTableName on ID and return values in its RowId order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Runtime.CompilerServices;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Sorted;
using System.Threading.Tasks;
using System.Threading;
using FTM.Data.DF.Utils;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// The select clause must produce an ID column, because every lookup and join in this class
    /// matches rows on it.
    /// </summary>
    class SQLiteSortedWithSelectionDataProvider : SQLiteSortedDataProvider, ICustomSelectedSortedDataExtension, ISortedListGetFieldValuesExtension
    {
        #region Constructors

        /// <summary>
        /// Each value in parameters is bound, in array order, to the next "?" in selectClause. A
        /// null selectClause is rejected.
        /// </summary>
        public SQLiteSortedWithSelectionDataProvider(string selectClause, SQLiteDataObjectProvider dataProvider, IEnumerable<SortDescriptor> sortDescriptions, IDatabaseQueue databaseQueue, IEnumerable<IDataObjectProvider> dependentProviders = null, params object[] parameters)
            : base(dataProvider, sortDescriptions, databaseQueue, dependentProviders)
        {
            if (selectClause == null)
            {
                throw new ArgumentNullException(nameof(selectClause));
            }

            this._selectClause = selectClause;
            this._parameters = parameters;
        }

        #endregion // Constructors


        #region SQLiteSortedDataProvider methods Implementation

        /// <summary>
        /// Returns the cached name if there is one; otherwise it creates the temp table. On
        /// cancellation the name is reset and the exception rethrown. OutOfMemoryException is
        /// rethrown. Any other error resets the name and is swallowed, so callers get null; a null
        /// connection also leaves null.
        /// </summary>
        protected override string GetSourceTableName(CancellationToken ct = default)
        {
            if (this._selectClauseTempTableName != null)
            {
                return this._selectClauseTempTableName;
            }

            try
            {
                this.DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    using (var command = new SQLiteCommand(conn))
                    {
                        // A new GUID in "N" format (32 hex digits, no hyphens) forms a valid,
                        // unique identifier. The name is stored before the CREATE runs, which is
                        // why the catch blocks reset it.
                        this._selectClauseTempTableName = "SelectClauseTemp_" + Guid.NewGuid().ToString("N");
                        command.CommandText = "CREATE TEMPORARY TABLE IF NOT EXISTS " + this._selectClauseTempTableName + " AS " + this._selectClause;
                        foreach (var parameter in _parameters)
                        {
                            var param = new SQLiteParameter()
                            {
                                Value = parameter,
                            };
                            command.Parameters.Add(param);
                        }

                        command.ExecuteNonQuery(ct);
                    }
                });
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                this._selectClauseTempTableName = null;
                throw;
            }
            catch (Exception)
            {
                this._selectClauseTempTableName = null;
            }

            return this._selectClauseTempTableName;
        }

        /// <summary>
        /// Reads column names from one row of the temp table and caches them. If the table is
        /// empty, an empty list is cached and returned. On an error the cache is set to null, so
        /// the next call retries.
        /// </summary>
        protected override IList<string> GetSourceTableNameColumns()
        {
            if (this._columnsFromClause != null)
            {
                return this._columnsFromClause;
            }

            this._columnsFromClause = new List<string>();
            this._columnsDefinition = new Dictionary<string, string>();

            try
            {
                this.DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // This call may create the temp table. If creation fails, the name is null,
                    // the query text becomes invalid, SQLite throws, and the catch below leaves
                    // the list null.
                    var sourceTableName = this.GetSourceTableName();
                    string cmdText = "SELECT * FROM " + sourceTableName + " LIMIT 1";
                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = cmdText;
                        using (var reader = command.ExecuteReader())
                        {

                            if (!reader.HasRows)
                            {
                                return;
                            }

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var name = reader.GetName(i);
                                this._columnsFromClause.Add(name);
                                // Each column's type entry stays null, so ReadObject receives
                                // names without declared types.
                                this._columnsDefinition[name] = null;
                            }
                        }
                    }
                });
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception)
            {
                this._columnsFromClause = null;
            }

            return this._columnsFromClause;
        }

        /// <summary>
        /// Runs the base cleanup first, then drops this class's own temp table. With a connection
        /// the drop runs inline; without one it is queued asynchronously and not awaited. Any error
        /// except OutOfMemoryException is wrapped in DataIsNotAvailableException.
        /// </summary>
        protected override void ClearTempTable(SQLiteConnection conn)
        {
            base.ClearTempTable(conn);

            try
            {
                Action<SQLiteConnection, string> executeCommandAction = (conn2, cmd) =>
                {
                    using (var selectClauseTempTableCommand = new SQLiteCommand(conn2))
                    {
                        selectClauseTempTableCommand.CommandText = cmd;
                        selectClauseTempTableCommand.ExecuteNonQuery();
                    }
                };

                if (this._selectClauseTempTableName != null)
                {
                    // The text is built before the fields are cleared below, so a queued drop
                    // still targets the old table name.
                    var commandText = "DROP TABLE IF EXISTS " + this._selectClauseTempTableName;
                    if (conn == null)
                    {
                        this.DatabaseQueue.ExecuteAsync(conn2 => executeCommandAction(conn2, commandText));
                    }
                    else
                    {
                        executeCommandAction(conn, commandText);
                    }
                }

                // Clearing both caches makes the next access create a fresh temp table and read
                // its columns again.
                this._selectClauseTempTableName = null;
                this._columnsFromClause = null;
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// SQLite temporary tables belong to a single connection, so after a reopen the table and
        /// its column list are rebuilt at once.
        /// </summary>
        protected override void DatabaseQueue_ConnectionReopened(object sender, EventArgs e)
        {
            base.DatabaseQueue_ConnectionReopened(sender, e);

            this.GetSourceTableName();
            this.GetSourceTableNameColumns();
        }

        protected override void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
        {
            base.DatabaseQueue_ConnectionTemporaryClosed(sender, e);

            // The temp table is gone with the closed connection, so the cached name and columns
            // are discarded.
            this._selectClauseTempTableName = null;
            this._columnsFromClause = null;
        }

        #endregion // SQLiteSortedDataProvider methods Implementation


        #region ICustomSelectedSortedDataExtension Members

        /// <summary>
        /// Returns null if the data is unsorted, the index is negative, no row matches or the read
        /// fails. SQLite and cast errors are swallowed and also give null.
        /// </summary>
        IDataObject ICustomSelectedSortedDataExtension.GetCustomObjectByIndex(long index)
        {
            if (!this.IsSorted)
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
                this.DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // Called first because it also creates the temp table when it is missing, and
                    // the query below uses the table field directly.
                    var columns = this.GetSourceTableNameColumns();
                    var objId = this.GetObjectIdByIndex(index);
                    var cmdText = "SELECT * FROM " + this._selectClauseTempTableName + " WHERE " + this._selectClauseTempTableName + ".ID = ?";

                    using (var cacheSlot = this.GetSQLiteCommand(cmdText))
                    {
                        if (cacheSlot?.Object == null)
                        {
                            return;
                        }

                        var param = new SQLiteParameter()
                        {
                            Value = objId,
                        };
                        cacheSlot.Object.Parameters.Add(param);

                        using (var reader = cacheSlot.Object.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                reader.Read();
                                // Builds the object from the single matching row, using the cached
                                // column names.
                                result = SQLiteHelpers.ReadObject(reader, columns, this._columnsDefinition);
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

            return result;
        }

        #endregion // ICustomSelectedSortedDataExtension Members


        #region Members

        private readonly string _selectClause;
        private string _selectClauseTempTableName;
        /// <summary>
        /// Null means not yet read or reset. An empty list means the source had no rows when it was
        /// read.
        /// </summary>
        private IList<string> _columnsFromClause;
        private Dictionary<string, string> _columnsDefinition;
        /// <summary>
        /// Bound in order to the "?" placeholders of _selectClause each time the temp table is
        /// created.
        /// </summary>
        private object[] _parameters;

        #endregion // Members

        #region Async Methods

        public Task<IList<long>> GetLongFieldValuesAsync(string fieldName)
        {
            return this.GetFieldValuesAsync(fieldName, (reader, index) => reader.GetInt64(index));
        }

        public Task<IList<int>> GetIntFieldValuesAsync(string fieldName)
        {
            return this.GetFieldValuesAsync(fieldName, (reader, index) => reader.GetInt32(index));
        }

        /// <summary>
        /// Ensures the temp table exists and returns an empty list if it cannot be created.
        /// fieldName is inserted into the SQL unquoted, so it must be a plain column name from the
        /// select clause. Example: if TempTableName holds RowId 1 with ID 7 and RowId 2 with ID 3,
        /// the result is the field for ID 7, then for ID 3. Errors other than OutOfMemoryException
        /// are wrapped in DataIsNotAvailableException.
        /// </summary>
        private async Task<IList<T>> GetFieldValuesAsync<T>(string fieldName, Func<SQLiteDataReader, int, T> valueReader)
        {
            var result = new List<T>();

            var selectClauseTempTableName = this.GetSourceTableName();
            if (selectClauseTempTableName != null)
            {
                try
                {
                    await this.DatabaseQueue.ExecuteAsync(conn =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        string sql = "SELECT " + this._selectClauseTempTableName + "." + fieldName + " FROM "
                                        + this.TempTableName + " JOIN " + this._selectClauseTempTableName + " ON "
                                         + this._selectClauseTempTableName
                                         + ".ID = " + this.TempTableName + ".ID "
                                          + "ORDER BY " + this.TempTableName + ".RowId";

                        using (var command = new SQLiteCommand(sql, conn))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Only column 0 is selected, so the reader callback always reads
                                // index 0.
                                result.Add(valueReader(reader, 0));
                            }
                        }
                    });
                }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new DataIsNotAvailableException("", ex);
                }
            }

            return result;
        }

        #endregion //Async Methods
    }
}
