/*
 * Gives an enumerable over a SQLite data object provider's table. Each enumeration first calls
 * Commit on the provider and then gets its own NonBlockingDataObjectsEnumerator, which shares this
 * instance's provider, queue choice and column list.
 */
#region Using Directives

using System.Collections;
using System.Collections.Generic;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectsEnumerators;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;

#endregion

namespace FTM.Data.DF.Utils
{
  internal class NonBlockingDataObjEnumerable : IEnumerable<IDataObject>
  {
    #region Construction and destruction

    public NonBlockingDataObjEnumerable(ISQLiteDataObjectProvider doProvider, bool useLongOperationQueue = false, IList<string> columnsToRead = null)
    {
      _doProvider = doProvider;
      _useLongOperationQueue = useLongOperationQueue;
      // The caller's list is copied, so later edits to it do not reach enumerators. A null list
      // stays null, which the enumerator reads as all columns.
      if(columnsToRead != null)
        _columnsToRead = new List<string>(columnsToRead);
    }

    #endregion Construction and destruction

    #region Implicit members

    public IEnumerator<IDataObject> GetEnumerator()
    {
      (_doProvider as IDataObjectProvider).Commit();
      // Every enumerator gets this same list instance, not its own copy.
      return new NonBlockingDataObjectsEnumerator(_doProvider, _useLongOperationQueue, _columnsToRead);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion Implicit members

    #region Private fields

    private ISQLiteDataObjectProvider _doProvider;

    // if true, use import queue, elswhere use main database queue
    private bool _useLongOperationQueue;

    private List<string> _columnsToRead;
  }
  #endregion Private fields
}
