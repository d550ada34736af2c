/*
 * Enumerates the objects of a provider's table in blocks, keeping only one block of rows in memory
 * at a time. On the first MoveNext it copies the table into a uniquely named temporary table,
 * counts its rows, sizes the block from the row and column counts, and loads the first block.
 * Later calls walk the buffered list and, once the index passes the buffer's end, fetch the next
 * block with a LIMIT offset query. All database work runs through the provider's database queue,
 * and Reset or Dispose drops the copy so that a later MoveNext starts over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FTM.Data.DF.SQLiteImpl;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    //thread not safe
    internal class NonBlockingObjectsEnumerator<T> : IEnumerator<T>
    {
        private readonly INonBlockingEnumProvider<T> _nbeProv;
        private readonly bool _useLongOperationQueue;
        
        private ISQLitePrivateCommandCache _privateCommandCache;

        private T _currentObject;
        /// <summary>
        /// Row count of the copy; null means enumeration has not started or was reset, which makes
        /// the next MoveNext build a new copy.
        /// </summary>
        private long? _count;
        private long? _currentIndex;
        /// <summary>
        /// Number of the block held in _readDataObjects, so its first row has index _blockIndex *
        /// _itemsInBlock; it is -1 before any block is read.
        /// </summary>
        private long _blockIndex;
        private int _itemsInBlock;
        private const int MinItemsInBlock = 100;
        private const int MaxItemsInBlock = 5000;

        private List<T> _readDataObjects;
        private const int _maxNumberOfSelect = 1000;
        private string _selectClauseWithLimit;

        private string _tempTableName;

        private bool _disposedValue;

        public NonBlockingObjectsEnumerator(INonBlockingEnumProvider<T> nbeProv, bool useLongOperationQueue = false)
        {
            _nbeProv = nbeProv;
            _useLongOperationQueue = useLongOperationQueue;
            _count = null;
            _currentIndex = null;
            _readDataObjects = new List<T>(_itemsInBlock);   
        }

        public T Current => _currentObject;

        object IEnumerator.Current => _currentObject;

        public bool MoveNext()
        {
            bool retval = false;

            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                        return;

                    if (_count == null)
                    {
                        _tempTableName = "ENUM_" + _nbeProv.TableName + "_" + Guid.NewGuid().ToString("N");
                        SQLiteHelpers.CreateTableCopy(conn, _nbeProv.TableName, _tempTableName, true);

                        using (var sqlCmd = new SQLiteCommand(conn))
                        {
                            sqlCmd.CommandText = "SELECT COUNT() FROM " + _tempTableName;
                            object count = sqlCmd.ExecuteScalar();
                            _count = IntegralUnboxing.ToInt64(count);
                        }

                        // Block size targets about _maxNumberOfSelect values per query: 10000 rows
                        // with 20 columns give 10000 * 20 / 1000 = 200 rows, while 10 rows with 5
                        // columns give 0, which is raised to the minimum of 100.
                        _itemsInBlock = (int)(_count.GetValueOrDefault() * _nbeProv.GerColumnsCount(_useLongOperationQueue) / _maxNumberOfSelect);
                        _itemsInBlock = Math.Max(_itemsInBlock, MinItemsInBlock);
                        _itemsInBlock = Math.Min(_itemsInBlock, MaxItemsInBlock);

                        _selectClauseWithLimit = string.Format("SELECT * FROM {0} LIMIT ?, {1}", _tempTableName, _itemsInBlock);

                        // Starts at -1 so the increment below makes the first returned index 0.
                        _currentIndex = -1L;
                        _blockIndex = -1L;

                        ReadNextBlock(conn);
                    }

                    if (_count != null)
                    {
                        _currentIndex = _currentIndex + 1L;

                        // With an empty table _count is 0 and index 0 fails here, so the first
                        // MoveNext returns false; further calls keep advancing the index past the
                        // end and stay false.
                        if (_currentIndex < _count)
                        {
                            // Loads the next block only when the index has run past the buffered
                            // rows and rows remain. With blocks of 100, index 100 equals 0 * 100 +
                            // 100, so block 1 is read from offset 100 and the object comes from
                            // list position 100 - 100 = 0.
                            if ((_currentIndex >= _blockIndex * _itemsInBlock + _readDataObjects.Count) && 
                                ((_blockIndex * _itemsInBlock + _readDataObjects.Count) < _count))
                            {
                                ReadNextBlock(conn);
                            }

                            if (_currentIndex < _blockIndex * _itemsInBlock + _readDataObjects.Count)
                            {
                                _currentObject = _readDataObjects[(int)_currentIndex.Value - (int)(_blockIndex * _itemsInBlock)];
                                retval = true;
                            }
                        }
                    }
                });
            }
            catch (SQLiteException)
            {
                // Dropping the copy and clearing the count means the next MoveNext rebuilds the
                // copy and restarts from the first row.
                Reset();
                retval = false;
            }

            return retval;
        }

        public void Reset()
        {
            _count = null;
            _currentIndex = null;
            _blockIndex = -1L;
            _readDataObjects.Clear();
            DropTempTableIfExists();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    DropTempTableIfExists();
                    if (_privateCommandCache != null)
                    {
                        _privateCommandCache.ReleaseRef();
                        _privateCommandCache = null;
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed => _disposedValue;

        private IDatabaseQueue DatabaseQueue => _nbeProv.GetDbQueue(_useLongOperationQueue);

        /// <summary>
        /// Commands come from a private cache that is created from the queue on first use and whose
        /// reference is released in Dispose.
        /// </summary>
        private ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
            {
                _privateCommandCache = (DatabaseQueue as ISQLiteCommandCacheManager).CreatePrivateCache();
            }

            return _privateCommandCache.GetCommand(cmdText);
        }

        private void ReadNextBlock(SQLiteConnection conn)
        {
            _readDataObjects.Clear();
            _blockIndex++;

            using (var cmd = GetSQLiteCommand(_selectClauseWithLimit))
            {
                // After Clear the list count is 0, so the bound offset is _blockIndex *
                // _itemsInBlock, the first row of this block.
                cmd.Object.Parameters.Add(new SQLiteParameter { Value = _blockIndex * _itemsInBlock + _readDataObjects.Count} );
                using (var reader = cmd.Object.ExecuteReader())
                {

                    // Column names are read once per block and handed to the provider with every
                    // row.
                    var fieldNames = new string[reader.FieldCount];
                    for (int i = 0; i < fieldNames.Length; i++)
                    {
                        fieldNames[i] = reader.GetOriginalName(i);
                    }

                    while (reader.Read())
                    {
                        T retDataobj = _nbeProv.ReadObject(reader, fieldNames);
                        _readDataObjects.Add(retDataobj);
                    }
                }
            }
        }

        private void DropTempTableIfExists()
        {
            if (string.IsNullOrEmpty(_tempTableName))
                return;

            try
            {
                DatabaseQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                        return;

                    using (var sqlCmd = new SQLiteCommand(conn))
                    {
                        sqlCmd.CommandText = "DROP TABLE IF EXISTS " + _tempTableName;
                        sqlCmd.ExecuteNonQuery();
                    }

                    // The name is cleared only after the drop succeeds; a swallowed
                    // SQLiteException or a null connection keeps it, so a later Reset or Dispose
                    // tries the drop again.
                    _tempTableName = null;
                });
            }
            catch (SQLiteException)
            {
            }
        }
    }

}
