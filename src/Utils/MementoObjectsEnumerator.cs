using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// Walks a table in blocks while other code keeps changing it. Temp triggers save rows as they
    /// were before each update or delete, and a temp view joins them back in, so one walk keeps the
    /// row set fixed when it started.
    /// </summary>
    internal class MementoObjectsEnumerator<T> : IEnumerator<T>, IDisposable
    {
        // available for constructor
        private readonly ITableDataProvider<T> _tblDataProvider;
        private List<string> _columnsToRead;

        // available for MoveNext()
        private ISQLitePrivateCommandCache _privateCommandCache;

        // available for Current
        private T _currentObject;

        // count of "virtual" objects showed in current enumeration
        // null - enumeration was not initialized yet
        private long? _count;

        // index of current "virtual" objects showed in current enumeration
        // null - MoveNext() was not run yet
        private long? _currentIndex;

        // block of "virtual" objects, which are read from in-memory temp table or View
        private long _blockIndex;
        private int _itemsInBlock;
        private const int MinItemsInBlock = 100;
        private const int MaxItemsInBlock = 5000;
        private List<T> _readDataObjects;

        private const int _maxNumberOfSelect = 1000;
        private string _selectClauseWithLimit;

        // names of temp entities
        private string _deletedUpdatedRecordsTableName;
        private string _insertedRecordsTableName;
        private string _viewTableName;
        private string _insertTriggerName;
        private string _updateTriggerName;
        private string _deleteTriggerName;

        private bool _disposedValue; // To detect redundant calls

        /// <summary>
        /// A null or empty columnsToRead means whole objects are read. Otherwise the caller's list
        /// is changed in place so that it holds ID.
        /// </summary>
        public MementoObjectsEnumerator(ITableDataProvider<T> tblDataProvider, List<string> columnsToRead = null)
        {
            // fill readonly fields
            _tblDataProvider = tblDataProvider;
            _columnsToRead = columnsToRead;

            // We need to add ID as the first column to read - for the MementoObjectEnumerator to work correctly
            if ((_columnsToRead?.Count ?? 0) > 0) // only if _colunmnsToRead defined (not null), meaning we are reading incomplete objects
            {
                // ID must be read because the insert trigger and the view both match rows by ID.
                if (_columnsToRead.FindIndex(item => item.Equals("ID", StringComparison.OrdinalIgnoreCase)) == -1)
                    _columnsToRead.Insert(0, "ID");
            }

            // fill fields that are in-use
            _count = null;
            _currentIndex = null;
            _readDataObjects = new List<T>();
        }

        public T Current { get { return _currentObject; } }

        object IEnumerator.Current { get { return _currentObject; } }

        /// <summary>
        /// The first call, or the first call after Reset, creates the temp objects, counts the rows
        /// and loads block 0. Every call runs on the queue's connection, so the temp objects live
        /// on that connection.
        /// </summary>
        public bool MoveNext()
        {
            var result = false;
            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null) return;
                    // first call or required after table crearion or removing of all records?
                    if (_count == null)
                    {
                        // Creates table to collect deleted and updated records

                        // Table definition for this purpose - should have no constraints
                        // We are using ID column to filter out deleted and updated data while enumarating
                        // So, ID cannot be omited

                        var tempDelUpdTableGuid = Guid.NewGuid().ToString("N");

                        // All temp objects share one GUID suffix, so several enumerators over the
                        // same table never collide on names.
                        _deletedUpdatedRecordsTableName = "ENUM_" + _tblDataProvider.TableName + "_DELETED_" + tempDelUpdTableGuid;
                        string createTblStmnt;
                        // The capture table is built from the columns' definitions (name, type, NOT
                        // NULL, default), so it keeps no key or REFERENCES of the source table. With
                        // chosen columns, only those columns are taken. UNIQUE(ID) keeps the first
                        // saved version of a row that changes more than once.
                        if (_columnsToRead == null) // all columns used
                        {
                            createTblStmnt = "CREATE TEMP TABLE " + _deletedUpdatedRecordsTableName + " (" +
                                string.Join(",", SQLiteHelpers.GetColumnsInfo(conn, _tblDataProvider.TableName).Select(item => item.definition)) +
                                ",OriginalRowId INT NOT NULL,UNIQUE(ID))";
                        }
                        else // only non-empty columns
                        {
                            var clmnFullDescr = SQLiteHelpers.GetColumnsInfo(conn, _tblDataProvider.TableName);
                            var idColIdx = clmnFullDescr.FindIndex(item => item.Item1.Equals("ID", StringComparison.OrdinalIgnoreCase));

                            var stringBuilder = new StringBuilder("CREATE TEMP TABLE " + _deletedUpdatedRecordsTableName + " (");
                            bool oneDefAdded = false; // so that separators are added only between definitions
                            // Requested columns not found in the table info are left out of the
                            // capture table.
                            _columnsToRead.Aggregate(stringBuilder, (sb, clmn) =>
                            {
                                var descrIdx = clmnFullDescr.FindIndex(item => item.Item1.Equals(clmn, StringComparison.OrdinalIgnoreCase));
                                if (descrIdx >= 0) // have found corresponding column
                                {
                                    if (oneDefAdded)
                                        sb.Append(',');
                                    else
                                        oneDefAdded = true;
                                    sb.Append(clmnFullDescr[descrIdx].Item5);
                                }

                                return sb;
                            });
                            // OriginalRowId holds the source RowID, so saved old rows sort into
                            // the same place the live rows held.
                            stringBuilder.Append(",OriginalRowId INT NOT NULL,UNIQUE(ID))");

                            createTblStmnt = stringBuilder.ToString();
                        }
                        // this will create table with all fieldnames copied from _tblDataProvider.TableName, but constraints should be removed
                        using (var cmd = new SQLiteCommand(createTblStmnt, conn))
                        {
                            cmd.ExecuteScalar();
                        }

                        // Temp Table 2 to collect inserted records --------------------------------------------------------
                        _insertedRecordsTableName = "ENUM_" + _tblDataProvider.TableName + "_INSERTED_" + tempDelUpdTableGuid;
                        // Holds only the IDs of rows inserted after the walk began. The view uses
                        // it to hide them.
                        createTblStmnt = "CREATE TEMP TABLE " + _insertedRecordsTableName + " (ID INTEGER PRIMARY KEY);";
                        using (var cmd = new SQLiteCommand(createTblStmnt, conn))
                        {
                            cmd.ExecuteScalar();
                        }

                        // Trigger to populate IDs of inserted records ------------------------
                        _insertTriggerName = "ENUM_" + _tblDataProvider.TableName + "_INSERT_TRG_" + tempDelUpdTableGuid;
                        // Records each new ID, so the view hides rows that did not exist when the
                        // count was taken.
                        using (var cmd = new SQLiteCommand("CREATE TEMP TRIGGER " + _insertTriggerName + " INSERT ON " + _tblDataProvider.TableName + " BEGIN INSERT INTO " + _insertedRecordsTableName + " (ID) VALUES(New.ID);END;", conn))
                        {
                            cmd.ExecuteScalar();
                        }

                        // Triggers to populate old records on DELETE and UPDATE statements -
                        // insert fields to temp table
                        IList<string> clmns = null;
                        if (_columnsToRead == null) clmns = _tblDataProvider.Columns;
                        else clmns = _columnsToRead;
                        // Both lists put the same columns in the same order, so OLD.x lands in x
                        // and OLD.RowID lands in OriginalRowId.
                        var tempTblFields = string.Join(", ", clmns) + ", OriginalRowId";
                        var oldTblFieldsWithPrefix = "OLD." + string.Join(", OLD.", clmns) + ", OLD.RowID";

                        _updateTriggerName = "ENUM_" + _tblDataProvider.TableName + "_UPDATE_TRG_" + tempDelUpdTableGuid;
                        // UPDATE and DELETE copy the row's OLD values, with its RowID, into the
                        // capture table before the change takes effect.
                        using (var cmd = new SQLiteCommand("CREATE TEMP TRIGGER " + _updateTriggerName + " UPDATE ON " + _tblDataProvider.TableName +
                                                           " BEGIN INSERT OR IGNORE INTO " + _deletedUpdatedRecordsTableName + " (" + tempTblFields + ") VALUES (" + oldTblFieldsWithPrefix + ");END;", conn))
                        {
                            cmd.ExecuteScalar();
                        }
                        _deleteTriggerName = "ENUM_" + _tblDataProvider.TableName + "_DELETE_TRG_" + tempDelUpdTableGuid;
                        using (var cmd = new SQLiteCommand("CREATE TEMP TRIGGER " + _deleteTriggerName + " DELETE ON " + _tblDataProvider.TableName +
                                                           " BEGIN INSERT OR IGNORE INTO " + _deletedUpdatedRecordsTableName + " (" + tempTblFields + ") VALUES (" + oldTblFieldsWithPrefix + ");END;", conn))
                        {
                            cmd.ExecuteScalar();
                        }

                        // Create temp SQL view to show records of the table together with the old ones from the temp table
                        var tmpTblRecords = _tblDataProvider.TableName + "." + string.Join(", " + _tblDataProvider.TableName + ".", clmns);

                        // custom generated Name - otherwise name conflicts arise if more that one connection to database
                        _viewTableName = "ENUM_" + _tblDataProvider.TableName + "_VIEW_" + tempDelUpdTableGuid;

                        // The first SELECT returns live rows whose ID is neither in the inserted
                        // table nor saved in the capture table. The second adds the saved old rows
                        // in their place, and ORDER BY OriginalRowId restores table order.
                        createTblStmnt = "CREATE TEMP VIEW " + _viewTableName + " as " +
                            // all not-inserted records
                            "SELECT " + tmpTblRecords + ", " + _tblDataProvider.TableName + ".RowID as OriginalRowId" +
                            " FROM " + _tblDataProvider.TableName +
                            " LEFT JOIN " + _insertedRecordsTableName +
                            " ON " + _tblDataProvider.TableName + ".ID = " + _insertedRecordsTableName + ".ID " +
                            " WHERE " + _insertedRecordsTableName + ".ID IS NULL " +
                            " AND " + _tblDataProvider.TableName + ".ID NOT IN (SELECT ID FROM " + _deletedUpdatedRecordsTableName + ") " +

                            // union with (only) deleted (normal DB state) and updated (original DB state) records
                            "UNION " +
                            "SELECT " + tempTblFields +
                            " FROM " + _deletedUpdatedRecordsTableName +

                            // and order everythtin by the original Table RowId in ascending order
                            " ORDER BY OriginalRowId";
                        using (var cmd = new SQLiteCommand(createTblStmnt, conn))
                        {
                            cmd.ExecuteScalar();
                        }

                        // count rows
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            // The count is taken while the capture tables are still empty. Each
                            // row then stands once in the view, either live or as saved.
                            cmd.CommandText = "SELECT COUNT() FROM " + _tblDataProvider.TableName;
                            var obj = cmd.ExecuteScalar();
                            _count = obj.ToInt64();
                        }

                        // The block size grows with rows times columns and is clamped to
                        // 100..5000. For example, 20,000 rows × 10 columns / 1000 = 200, 1,000 × 5
                        // / 1000 = 5 becomes 100, and 1,000,000 × 20 / 1000 = 20,000 becomes 5000.
                        _itemsInBlock = (int)(_count.Value * clmns.Count / _maxNumberOfSelect);
                        _itemsInBlock = Math.Max(_itemsInBlock, MinItemsInBlock);
                        _itemsInBlock = Math.Min(_itemsInBlock, MaxItemsInBlock);

                        // read data
                        var columns = _columnsToRead == null || _columnsToRead.Count == 0 ? string.Join(", ", clmns) : string.Join(", ", _columnsToRead);
                        // The single ? is the row offset, bound in ReadNextBlock. The block size
                        // is fixed into the text, so the cached command is reused for every block.
                        _selectClauseWithLimit = string.Format("SELECT {0} FROM {1} LIMIT ?, {2}", columns, _viewTableName, _itemsInBlock);
                        // Both start at -1, so the first increment gives index 0 and ReadNextBlock
                        // loads block 0.
                        _currentIndex = -1;
                        _blockIndex = -1;
                        ReadNextBlock(conn);
                    }

                    // move to the next item
                    if (_count != null)
                    {
                        _currentIndex = _currentIndex + 1;
                        if (_currentIndex < _count)
                        {
                            // A new block is loaded only when the index has passed the rows
                            // already loaded and more rows remain. With blocks of 100, index 100
                            // in block 0 loads block 1 at offset 100.
                            if (_currentIndex.Value >= _blockIndex * _itemsInBlock + _readDataObjects.Count && _blockIndex * _itemsInBlock + _readDataObjects.Count < _count.Value)
                            {
                                ReadNextBlock(conn);
                            }

                            if (_currentIndex.Value < _blockIndex * _itemsInBlock + _readDataObjects.Count)
                            {
                                // The position inside the block is the index minus the block's
                                // first index. For example, index 250 with blocks of 100 is
                                // element 50 of block 2.
                                _currentObject = _readDataObjects[(int)(_currentIndex.Value - _blockIndex * _itemsInBlock)];
                                result = true;
                            }
                        }
                    }

                });
            }
            catch (SQLiteException) // OperationCanceledException is not whrown
            {
                // A database error ends the walk and drops the temp objects. The next MoveNext
                // starts over with a new snapshot.
                Reset();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Forgets the position and the loaded block and drops all temp objects. The next MoveNext
        /// rebuilds everything from the current table state.
        /// </summary>
        public void Reset()
        {
            _count = null;
            _currentIndex = null;
            _blockIndex = -1;
            _readDataObjects.Clear();

            DeleteTempEntities();
        }

        /// <summary>
        /// Drops the temp objects and returns the private command cache. _disposedValue makes later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    DeleteTempEntities();

                    // IDisposable implementation
                    if (_privateCommandCache != null)
                    {
                        _privateCommandCache.ReleaseRef();
                        _privateCommandCache = null;
                    }
                }

                _disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get { return _disposedValue; } }

        #region --- privates

        private SQLiteImpl.IDatabaseQueue DatabaseQueue { get { return _tblDataProvider.DatabaseQueue; } }

        /// <summary>
        /// The private cache is created on the first block read and held until Dispose releases it.
        /// </summary>
        private ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
            {
                _privateCommandCache = ((ISQLiteCommandCacheManager)DatabaseQueue).CreatePrivateCache();
            }
            return _privateCommandCache.GetCommand(cmdText);
        }

        /// <summary>
        /// The list is cleared before the offset is computed, so the offset is always _blockIndex ×
        /// _itemsInBlock.
        /// </summary>
        private void ReadNextBlock(SQLiteConnection conn)
        {
            _readDataObjects.Clear();
            _blockIndex++;
            using (var cmdSlot = GetSQLiteCommand(_selectClauseWithLimit))
            {
                cmdSlot.Object.Parameters.Add(new SQLiteParameter { Value = _blockIndex * _itemsInBlock + _readDataObjects.Count });
                using (var rdr = cmdSlot.Object.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        T obj = default(T);
                        if (_columnsToRead == null || _columnsToRead.Count == 0)
                        {
                            obj = _tblDataProvider.CreateDataObjectFromSQLReader(rdr); // all columns
                        }
                        else
                        {
                            obj = _tblDataProvider.CreateDataObjectFromSQLReader(rdr, _columnsToRead); // exact columns
                        }
                        _readDataObjects.Add(obj);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if no temp object was created. Each name is cleared only after its drop
        /// succeeds, so after an error a later Reset or Dispose retries the rest.
        /// </summary>
        private void DeleteTempEntities()
        {
            if (string.IsNullOrEmpty(_deletedUpdatedRecordsTableName) && string.IsNullOrEmpty(_insertedRecordsTableName) &&
                string.IsNullOrEmpty(_viewTableName) && string.IsNullOrEmpty(_insertTriggerName) &&
                string.IsNullOrEmpty(_updateTriggerName) && string.IsNullOrEmpty(_deleteTriggerName))
            {
                return;
            }
            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null) return;
                    // drop view
                    if (!string.IsNullOrEmpty(_viewTableName))
                    {
                        // The view and the triggers are dropped before the tables they refer to.
                        using (var cmd = new SQLiteCommand("DROP VIEW IF EXISTS " + _viewTableName, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        _viewTableName = null;
                    }
                    // Trigger, inserted records
                    if (!string.IsNullOrEmpty(_insertTriggerName))
                    {
                        using (var cmd = new SQLiteCommand("DROP TRIGGER IF EXISTS " + _insertTriggerName, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        _insertTriggerName = null;
                    }
                    // Triggers, deleted and updated (DELETE and UPDATE DML)
                    if (!string.IsNullOrEmpty(_updateTriggerName))
                    {
                        using (var cmd = new SQLiteCommand("DROP TRIGGER IF EXISTS " + _updateTriggerName, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        _updateTriggerName = null;
                    }
                    if (!string.IsNullOrEmpty(_deleteTriggerName))
                    {
                        using (var cmd = new SQLiteCommand("DROP TRIGGER IF EXISTS " + _deleteTriggerName, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        _deleteTriggerName = null;
                    }

                    if (!string.IsNullOrEmpty(_deletedUpdatedRecordsTableName))
                    {
                        using (var cmd = new SQLiteCommand("DROP TABLE IF EXISTS " + _deletedUpdatedRecordsTableName, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        _deletedUpdatedRecordsTableName = null;
                    }
                    if (!string.IsNullOrEmpty(_insertedRecordsTableName))
                    {
                        using (var cmd = new SQLiteCommand("DROP TABLE IF EXISTS " + _insertedRecordsTableName, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        _insertedRecordsTableName = null;
                    }
                });
            }
            catch (SQLiteException) // OperationCanceledException is not whrown
            {

            }
        }

        #endregion // --- privates
    }
}
