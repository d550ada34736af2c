/*
 * Walks a provider's table in blocks instead of loading it all at once. The first MoveNext, inside
 * one synchronous queue call, copies the table into a uniquely named temporary table, counts its
 * rows, picks a block size and reads the first block. Later calls advance an index and read
 * further blocks through a parameterised LIMIT query. Reset and Dispose drop the temporary table,
 * and Dispose also releases the private command cache. A SQLiteException during MoveNext resets
 * the state and ends the enumeration.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectsEnumerators;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;

#endregion

namespace FTM.Data.DF.Utils
{
  internal class NonBlockingDataObjectsEnumerator : IEnumerator<IDataObject>
  {
    #region Construction and destruction

    public NonBlockingDataObjectsEnumerator(ISQLiteDataObjectProvider provider, bool useLongOperationQueue = false, List<string> columnsToRead = null)
    {
      _provider = provider;
      _useLongOperationQueue = useLongOperationQueue;
      _columnsToRead = columnsToRead;
      
      _count = null;
      _currentIndex = null;

      _readDataObjects = new List<IDataObject>(_itemsInBlock);
    }

    #endregion Construction and destruction

    #region Private fields

    private ISQLiteDataObjectProvider _provider;
    
    // if true, use import queue, elswhere use main database queue
    private bool _useLongOperationQueue;

    private List<string> _columnsToRead;
    private ISQLitePrivateCommandCache _privateCommandCache;

    private IDataObject _currentObject;

    /// <summary>
    /// Null until the first MoveNext, and null again after Reset; a null count means the table copy
    /// has not been made yet.
    /// </summary>
    private long? _count;
    private long? _currentIndex;

    /// <summary>
    /// Zero-based number of the block now held in _readDataObjects, or -1 before any block is read.
    /// </summary>
    private long _blockIndex;
    private int _itemsInBlock;

    
    
    private const int MinItemsInBlock = 100;
    private const int MaxItemsInBlock = 5000;

    /// <summary>
    /// Rows of the current block; the first row's overall index is _blockIndex * _itemsInBlock.
    /// </summary>
    private List<IDataObject> _readDataObjects;

    // maximum number of items selected by one statement (to save memory)
    private const int _maxNumberOfSelect = 1000;
    private string _selectClauseWithLimit;
    private string _tempTableName;

    #endregion Private fields

    #region Properties

    public IDataObject Current
    {
      get { return _currentObject; }
    }

    /// <summary>
    /// Chosen again on every access, so it follows _useLongOperationQueue.
    /// </summary>
    private IDatabaseQueue DatabaseQueue
    {
      get
      {
        if (_useLongOperationQueue)
          return _provider.LongOperationQueue;
        return _provider.MainOperationQueue;
      }
    }
    #endregion Properties

    #region Public methods

    public bool MoveNext()
    {
      bool res = false;
      try
      {
        DatabaseQueue.ExecuteSync((conn) =>
        {
          if (conn == null)
            return;

          if (!_count.HasValue)
          {
            // create temporary table 

            _tempTableName = @"ENUM_" + _provider.TableName + @"_" + Guid.NewGuid().ToString("N");
            _provider.CreateTableCopy(conn, _tempTableName, true);

            using (SQLiteCommand cmd = new SQLiteCommand(conn))
            {
              cmd.CommandText = @"SELECT COUNT() FROM " + _tempTableName;
              var resultObj = cmd.ExecuteScalar();
              _count = IntegralUnboxing.ToInt64(resultObj);
            }

            // The block size scales with rows times columns, then is clamped to 100..5000. For
            // example, 10,000 rows and 20 columns give 200; 100 rows and 5 columns give 0, raised
            // to 100; 1,000,000 rows and 10 columns give 10,000, lowered to 5000.
            _itemsInBlock = (int)(((long)_count.Value * _provider.GetColumnsInfo().Count)/_maxNumberOfSelect);
            _itemsInBlock = Math.Max(_itemsInBlock, MinItemsInBlock);
            _itemsInBlock = Math.Min(_itemsInBlock, MaxItemsInBlock);
            _selectClauseWithLimit = string.Format("SELECT * FROM {0} LIMIT ?, {1}", _tempTableName, _itemsInBlock);

            // Starting at -1 means the increment below makes the first index 0, and ReadNextBlock
            // raises _blockIndex to 0.
            _currentIndex = -1;
            _blockIndex = -1;
            
            ReadNextBlock(conn);
          }


          if (_count.HasValue)
          {
            _currentIndex = _currentIndex + 1;

            if (_currentIndex.Value < _count.Value)
            {
              // Loads the next block once the index passes the rows already loaded and rows
              // remain. For example, with block size 100 and block 0 holding 100 rows, index 100
              // meets 0*100+100, so block 1 is read.
              if (_currentIndex.Value >= _blockIndex * _itemsInBlock + _readDataObjects.Count && _blockIndex * _itemsInBlock + _readDataObjects.Count < _count.Value)
                ReadNextBlock(conn);

              // This check is false when a block read brings back too few rows, so MoveNext
              // returns false.
              if (_currentIndex.Value < _blockIndex * _itemsInBlock + _readDataObjects.Count)
              {
                _currentObject = _readDataObjects[(int)(_currentIndex.Value - _blockIndex * _itemsInBlock)];
                res = true;
              }
            }
          }
        });
      }
      catch(SQLiteException)
      {
        // Reset drops the temporary table, so a later MoveNext starts over with a fresh copy.
        Reset();
        res = false;
      }
      return res;
    }

    public void Reset()
    {
      _count = null;
      _currentIndex = null;
      _blockIndex = -1;
      _readDataObjects.Clear();

      DropTempTableIfExists();
    }
    #endregion Public methods

    #region Private methods

    /// <summary>
    /// The cache is created once, on the queue in use at that moment, and is released in Dispose.
    /// </summary>
    private ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
    {
      if (_privateCommandCache == null)
        _privateCommandCache = (DatabaseQueue as ISQLiteCommandCacheManager).CreatePrivateCache();
      return _privateCommandCache.GetCommand(cmdText);
    }

    private void ReadNextBlock(SQLiteConnection conn)
    {
      _readDataObjects.Clear();
      _blockIndex++;
      using (var cmd = GetSQLiteCommand(_selectClauseWithLimit))
      {
        // The list was just cleared, so its count adds 0 and the offset is _blockIndex *
        // _itemsInBlock, e.g. 200 for block 2 with size 100.
        cmd.Object.Parameters.Add(new SQLiteParameter() {Value = _blockIndex*_itemsInBlock + _readDataObjects.Count});
        using (var reader = cmd.Object.ExecuteReader())
        {
          while (reader.Read())
          {
            IDataObject _currentDataObj = null;
            // A null or empty column list reads every column.
            if (_columnsToRead == null || _columnsToRead.Count == 0)
            {
              _currentDataObj = _provider.CreateDataObjectFromSQLReader(reader, false);
            }
            else
            {
              _currentDataObj = _provider.CreateDataObjectFromSQLReader(reader, _columnsToRead);
            }

            _readDataObjects.Add(_currentDataObj);
          }
        }
      }
    }

    private void DropTempTableIfExists()
    {
      // Does nothing when no table was created or it was already dropped.
      if (string.IsNullOrEmpty(_tempTableName))
        return;
      try
      {
        DatabaseQueue.ExecuteSync((conn) =>
        {
          if (conn == null)
            return;

          using (var cmd = new SQLiteCommand(conn))
          {
            cmd.CommandText = @"DROP TABLE IF EXISTS " + _tempTableName;
            cmd.ExecuteNonQuery();
          }
          // Cleared only after the drop succeeds; a SQLiteException is ignored and leaves the name
          // set.
          _tempTableName = null;
        });
      }
      catch (SQLiteException)
      {
      }
    }
    #endregion Private methods

    #region IDisposable

    /// <summary>
    /// Runs its cleanup only once, guarded by _disposedValue. When disposing is false it only sets
    /// the flag.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!_disposedValue)
      {
        if (disposing)
        {
          DropTempTableIfExists();
          // remove commands cached in DB queue operations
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
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion IDisposable

    public bool IsDisposed
    {
      get { return _disposedValue; }
    }

    #region Implicit members

    object IEnumerator.Current
    {
      get { return _currentObject; }
    }

    #endregion Implicit members

    private bool _disposedValue;
  }
}
