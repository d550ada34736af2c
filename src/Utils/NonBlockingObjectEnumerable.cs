/*
 * Reads a table in fixed-size blocks from a separate temp table, so callers step through rows
 * without reading the whole table at once. The enumerable only creates enumerators. The first
 * MoveNext on an enumerator creates the temp table from the source table, counts its rows, picks a
 * block size and loads the first block. Later calls serve items from the loaded block and fetch
 * the next block with LIMIT offset, count. Reset, a caught SQLiteException and Dispose drop the
 * temp table. Each enumerator owns its temp table and its private command cache, and releases them
 * in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.Utils
{
    internal class NonBlockingObjectEnumerable<T> : IEnumerable<T>
    {
        INonBlockingEnumProvider<T> _nbeProv;
        bool _useLongOperationQueue;


        public NonBlockingObjectEnumerable(INonBlockingEnumProvider<T> nbeProv, bool useLongOperationQueue = false)
        {
            _nbeProv = nbeProv;
            _useLongOperationQueue = useLongOperationQueue;
        }

        /// <summary>
        /// Each call builds a new enumerator with its own temp table, so two loops over one
        /// enumerable do not share state; foreach disposes the enumerator, which drops that table.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return new NonBlockingObjectsEnumerator<T>(_nbeProv, false);  
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal class NonBlockingObjectsEnumerator<T> : IEnumerator<T>, IDisposable
    {
        // available for constructor
        private readonly INonBlockingEnumProvider<T> _nbeProv;
        private readonly bool _useLongOperationQueue;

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

        // block of "virtual" objects, which are read from temp table
        private long _blockIndex;
        private int _itemsInBlock;
        private const int MinItemsInBlock = 100;
        private const int MaxItemsInBlock = 5000;
        private List<T> _readDataObjects;

        private const int _maxNumberOfSelect = 1000;
        private string _selectClauseWithLimit;

        /// <summary>
        /// Null or empty whenever no temp table exists for this enumerator.
        /// </summary>
        private string _tempTableName;

        private bool _disposedValue; // To detect redundant calls

        public NonBlockingObjectsEnumerator(INonBlockingEnumProvider<T> nbeProv, bool useLongOperationQueue = false)
        {
            // fill readonly fields
            _nbeProv = nbeProv;
            _useLongOperationQueue = useLongOperationQueue;

            // fill fields that are in-use
            _count = null;
            _currentIndex = null;
            _readDataObjects = new List<T>(_itemsInBlock);
        }

        public T Current { get { return _currentObject; } }

        object IEnumerator.Current { get { return _currentObject; } }

        /// <summary>
        /// Returns false without touching the database when the queue hands back a null connection,
        /// when every row has been served, or after a SQLiteException.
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
                        // The "N" format gives 32 hex digits with no hyphens, so the name needs no
                        // quoting and is unique per enumerator.
                        _tempTableName = "ENUM_" + _nbeProv.TableName + "_" + Guid.NewGuid().ToString("N");
                        SQLiteHelpers.CreateTableCopy(conn, _nbeProv.TableName, _tempTableName, true);   
                        // count rows
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            // The count comes from the temp table, not the source table, so it
                            // stays fixed for the whole enumeration.
                            cmd.CommandText = "SELECT COUNT() FROM " + _tempTableName;
                            var obj = cmd.ExecuteScalar();
                            _count = obj.ToInt64();
                        }

                        // Block size grows with rows times columns and is clamped to 100..5000.
                        // For example, 3,000 rows with 10 columns gives 30, which is raised to
                        // 100; 1,000,000 rows with 20 columns gives 20,000, which is cut to 5,000.
                        _itemsInBlock = (int)(_count.Value * _nbeProv.GetColumnsCount(_useLongOperationQueue) / _maxNumberOfSelect);
                        _itemsInBlock = Math.Max(_itemsInBlock, MinItemsInBlock);
                        _itemsInBlock = Math.Min(_itemsInBlock, MaxItemsInBlock);

                        // The ? placeholder is the row offset, bound in ReadNextBlock; the block
                        // size is fixed into the text.
                        _selectClauseWithLimit = string.Format("SELECT * FROM {0} LIMIT ?, {1}", _tempTableName, _itemsInBlock);
                        _currentIndex = -1;
                        _blockIndex = -1;
                        ReadNextBlock(conn);
                    }

                    // move to the next item
                    if(_count != null)
                    {
                        _currentIndex = _currentIndex + 1;
                        if (_currentIndex < _count)
                        {
                            // The next block is loaded only when the index has passed the loaded
                            // rows and rows remain. With a block size of 100 and index 100 after
                            // block 0 held 100 rows, block 1 is read starting at offset 100.
                            if (_currentIndex.Value >= _blockIndex * _itemsInBlock + _readDataObjects.Count && _blockIndex * _itemsInBlock + _readDataObjects.Count < _count.Value)
                            {
                                ReadNextBlock(conn);
                            }

                            if (_currentIndex.Value < _blockIndex * _itemsInBlock + _readDataObjects.Count)
                            {
                                // The position inside the block is the index minus the block's
                                // start offset; for index 100 in block 1 that gives 100 - 100 = 0.
                                _currentObject = _readDataObjects[(int)(_currentIndex.Value - _blockIndex * _itemsInBlock)];
                                result = true;
                            }
                        }
                    }
                    
                });
            }
            catch (SQLiteException) // OperationCanceledException is not whrown
            {
                // The temp table is dropped and the count cleared, so a later MoveNext rebuilds
                // the copy and starts again from the first row.
                Reset();
                result = false;
            }
            return result;
        }

        public void Reset()
        {
            _count = null;
            _currentIndex = null;
            _blockIndex = -1;
            _readDataObjects.Clear();
            DropTempTableIfExists();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Runs only once, guarded by _disposedValue; Dispose(false) only sets the
                    // flag.
                    DropTempTableIfExists();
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

        /// <summary>
        /// The provider is asked again on each access, so the queue follows _useLongOperationQueue.
        /// </summary>
        private SQLiteImpl.IDatabaseQueue DatabaseQueue => _nbeProv.GetDbQueue(_useLongOperationQueue);

        private ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
            {
                // Created lazily on the first block read and released in Dispose. The cast throws
                // if the queue does not implement ISQLiteCommandCacheManager.
                _privateCommandCache = ((ISQLiteCommandCacheManager)DatabaseQueue).CreatePrivateCache();
            }
            return _privateCommandCache.GetCommand(cmdText);
        }

        private void ReadNextBlock(SQLiteConnection conn)
        {
            _readDataObjects.Clear();
            _blockIndex++;
            using (var cmdSlot = GetSQLiteCommand(_selectClauseWithLimit))
            {
                // The list was just cleared, so Count is 0 and the offset is _blockIndex *
                // _itemsInBlock; block 2 with size 100 starts at 200.
                cmdSlot.Object.Parameters.Add(new SQLiteParameter { Value = _blockIndex * _itemsInBlock + _readDataObjects.Count});
                using (var rdr = cmdSlot.Object.ExecuteReader())
                {
                    // Column names are read once per block, before the rows, and the same array is
                    // passed to ReadObject for every row.
                    string[] columnNames = new string[rdr.FieldCount];
                    for(int i = 0; i < columnNames.Length; i++)
                    {
                        columnNames[i] = rdr.GetOriginalName(i);
                    }

                    while (rdr.Read())
                    {
                        var obj = _nbeProv.ReadObject(rdr, columnNames);
                        _readDataObjects.Add(obj);
                    }
                }
            }
        }

        private void DropTempTableIfExists()
        {
            if (string.IsNullOrEmpty(_tempTableName))
            {
                return;
            }

            try
            {
                DatabaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null) return;

                    using (var cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = "DROP TABLE IF EXISTS " + _tempTableName;
                        cmd.ExecuteNonQuery();
                    }

                    // The name is cleared only after the drop runs, so a null connection or a
                    // swallowed SQLiteException keeps it and a later call can try again.
                    _tempTableName = null;
                });
            }
            catch (SQLiteException) // OperationCanceledException is not whrown
            {
            }
        }

        #endregion // --- privates
    }
}
