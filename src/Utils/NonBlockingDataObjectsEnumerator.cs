/*
 * Enumerates a table's data objects from a snapshot. The first MoveNext copies the provider's
 * table into a uniquely named temporary table and counts its rows. It then reads the copy in
 * fixed-size blocks with a LIMIT offset, count query and serves objects from an in-memory list.
 * Every database step runs in ExecuteSync on the queue chosen by the constructor flag. Reset and
 * Dispose drop the copy, and Dispose also releases the private command cache.
 */
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    internal class NonBlockingDataObjectsEnumerator : IEnumerator<IDataObject>
    {
        #region Enumerator fields
        private ISQLiteDataObjectProvider _provider;
        private bool _useLongOperationQueue;
        private List<string> _columnsToRead;
        private ISQLitePrivateCommandCache _privateCommandCache = null;

        private IDataObject _currentObject;
        /// <summary>
        /// _count stays null until the snapshot exists; MoveNext checks HasValue to decide whether
        /// to build it, and Reset sets it back to null.
        /// </summary>
        private long? _count;
        private long? _currentIndex;

        #region Fields related to the block reading

        /// <summary>
        /// _blockIndex numbers the block held in _readDataObjects, so that block starts at row
        /// _blockIndex * _itemsInBlock; -1 means none is loaded.
        /// </summary>
        long _blockIndex;
        int _itemsInBlock;
        private const int MinItemsInBlock = 100;
        private const int MaxItemsInBlock = 5000;
        private List<IDataObject> _readDataObjects;

        #endregion
        #endregion

        private IDatabaseQueue DatabaseQueue
        {
            get { return _useLongOperationQueue ? _provider.LongOperationQueue : _provider.MainOperationQueue; }
        }


        private ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            // The private cache is created on first use from the current queue and kept until
            // Dispose releases it with ReleaseRef.
            if (_privateCommandCache == null)
                _privateCommandCache = (DatabaseQueue as ISQLiteCommandCacheManager).CreatePrivateCache();

            return _privateCommandCache.GetCommand(cmdText);
        }

        public NonBlockingDataObjectsEnumerator(ISQLiteDataObjectProvider provider, bool useLongOperationQueue = false, List<string> columnsToRead = null)
        {
            _provider = provider;
            _useLongOperationQueue = useLongOperationQueue;
            _columnsToRead = columnsToRead;

            _count = null;
            _currentIndex = null;
            _readDataObjects = new List<IDataObject>(_itemsInBlock);
        }

        private const int _maxNumberOfSelect = 1000;
        private string _selectClauseWithLimit;
        private string _tempTableName;


        #region IEnumerator implementation
        public IDataObject Current
        {
            get { return _currentObject; }
        }

        object IEnumerator.Current
        {
            get { return _currentObject; }
        }

        public bool MoveNext()
        {
            bool res = false;
            try
            {
                DatabaseQueue.ExecuteSync(
                conn =>
                {
                    if (conn == null)
                        return;

                    if (!_count.HasValue)
                    {
                        //Create a copy with appropriate columns
                        _tempTableName = "ENUM_" + _provider.TableName + "_" + Guid.NewGuid().ToString("N");
                        _provider.CreateTableCopy(conn, _tempTableName, true);
                        using (var command = new SQLiteCommand(conn))
                        {
                            command.CommandText = "SELECT COUNT() FROM " + _tempTableName;
                            var objCount = command.ExecuteScalar();
                            _count = IntegralUnboxing.ToInt64(objCount);

                        }

                        // Block size is rows times columns divided by _maxNumberOfSelect, kept
                        // within 100 to 5000 rows. Example: 50,000 rows and 12 columns give
                        // 600,000 / 1000 = 600, while 2,000 rows and 10 columns give 20, raised to
                        // 100.
                        _itemsInBlock = (int)(_count.Value * _provider.GetColumnsInfo().Count / _maxNumberOfSelect);
                        _itemsInBlock = Math.Max(_itemsInBlock, MinItemsInBlock);
                        _itemsInBlock = Math.Min(_itemsInBlock, MaxItemsInBlock);

                        var columnsToSelect = _columnsToRead == null || _columnsToRead.Count == 0 ? "*" : string.Join(", ", _columnsToRead);
                        // The ? is the row offset bound in ReadNextBlock; the text stays the same
                        // for every block of this enumeration.
                        _selectClauseWithLimit = string.Format("SELECT {0} FROM {1} LIMIT ?, {2}", columnsToSelect, _tempTableName, _itemsInBlock);

                        // Both indexes start at -1, so ReadNextBlock moves to block 0 and the
                        // increment below moves to row 0.
                        _currentIndex = -1;
                        _blockIndex = -1;
                        ReadNextBlock(conn);

                    }

                    if (_count.HasValue)
                    {
                        _currentIndex = _currentIndex + 1;

                        if (_currentIndex.Value < _count.Value)
                        {
                            // ReSharper disable once PossibleInvalidOperationException
                            if (_currentIndex.Value >= _blockIndex * _itemsInBlock + _readDataObjects.Count && _blockIndex * _itemsInBlock + _readDataObjects.Count < _count.Value)
                            {
                                // The current row lies past the loaded block and rows remain, so
                                // the next block replaces it. Example: with 100 per block, row 100
                                // finds block 0 covering rows 0 to 99. It loads block 1 at offset
                                // 100 and reads list index 100 - 1 * 100 = 0.
                                ReadNextBlock(conn);
                            }

                            // This check keeps the list index in range if a block held fewer rows
                            // than expected; past the last row res stays false.
                            if (_currentIndex.Value < _blockIndex * _itemsInBlock + _readDataObjects.Count)
                            {
                                _currentObject = _readDataObjects[(int)(_currentIndex.Value - _blockIndex * _itemsInBlock)];
                                res = true;
                            }
                        }

                    }


                });
            }
            catch (SQLiteException) //If somebody broken the constraints for table, take it... That's simplest way to finish foreach...
            {
                // Reset drops the temporary table and clears the count, so a later MoveNext would
                // build a new snapshot.
                Reset();
                res = false;
            }
            return res;
        }

        public void Reset()
        {
            // Clearing _count makes the next MoveNext copy the table again and restart at row 0.
            _count = null;
            _currentIndex = null;
            _blockIndex = -1;
            _readDataObjects.Clear();
            DropTempTableIfExists();
        }

        #endregion

        #region IDisposable Support
        private bool _disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Only the disposing path drops the table and releases the cache; the flag
                    // makes repeated Dispose calls do nothing.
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

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public bool IsDisposed
        {
            get
            {
                return _disposedValue;
            }

        }
        #endregion

        #region Private methods
        private void ReadNextBlock(SQLiteConnection conn)
        {
            _readDataObjects.Clear();
            _blockIndex++;

            using (var cmdCached = GetSQLiteCommand(_selectClauseWithLimit))
            {
                var command = cmdCached.Object;
                // _readDataObjects was just cleared, so the offset is _blockIndex * _itemsInBlock;
                // for example, block 2 of 600 starts at row 1200.
                command.Parameters.Add(new SQLiteParameter { Value = _blockIndex * _itemsInBlock + _readDataObjects.Count });
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        IDataObject dataObject = null;
                        // With a column list the object is built from those columns, and this
                        // overload gets true, unlike the full-row call with false.
                        if (_columnsToRead == null || _columnsToRead.Count == 0)
                            dataObject = _provider.CreateDataObjectFromSQLReader(reader, false);
                        else
                            dataObject = _provider.CreateDataObjectFromSQLReader(reader, _columnsToRead, true);

                        _readDataObjects.Add(dataObject);
                    }
                }
            }
        }

        private void DropTempTableIfExists()
        {
            // There is nothing to drop before the first MoveNext, or after an earlier drop has
            // cleared the name.
            if (String.IsNullOrEmpty(_tempTableName))
                return;
            try
            {
                DatabaseQueue.ExecuteSync(
                conn =>
                {
                    if (conn == null)
                        return;

                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = "DROP TABLE IF EXISTS " + _tempTableName;
                        command.ExecuteNonQuery();
                    }

                    // The name is cleared only after the DROP runs. If the connection is null or
                    // the DROP throws, the exception is swallowed and the name is kept for a later
                    // Reset or Dispose to retry.
                    _tempTableName = null;
                });
            }
            catch (SQLiteException)
            {

            }
        }
        #endregion

    }
}
