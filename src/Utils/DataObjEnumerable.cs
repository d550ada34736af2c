/*
 * Wraps a provider's table as a sequence that can be enumerated again and again. Each
 * GetEnumerator call commits the provider and builds a plain SELECT over its table. It then hands
 * that SELECT to a DataObjectsEnumerator that runs it on the chosen operation queue.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DF.Utils
{
    internal class DataObjEnumerable : IEnumerable<IDataObject>
    {
        private ISQLiteDataObjectProvider _doProvider;
        private bool _useLongOperationQueue;
        List<string> _requestedColumns;

        public DataObjEnumerable(ISQLiteDataObjectProvider doProvider, bool useLongOperationQueue = false, IList<string> columnsToRead = null)
        {
            _doProvider = doProvider;
            _useLongOperationQueue = useLongOperationQueue;

            // A null or an empty list both leave _requestedColumns null, which selects all columns
            // with "*". A given list is copied, so the caller changing it later does not alter the
            // query.
            if (columnsToRead != null && columnsToRead.Count > 0)
                _requestedColumns = new List<string>(columnsToRead);
        }

        public IEnumerator<IDataObject> GetEnumerator()
        {
            (_doProvider as IDataObjectProvider).Commit();
            var columnsToSelect = _requestedColumns == null ? "*" : string.Join(", ", _requestedColumns);
            return new DataObjectsEnumerator(_doProvider, string.Format("SELECT {0} FROM {1}", columnsToSelect, _doProvider.TableName), _useLongOperationQueue, _requestedColumns);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
