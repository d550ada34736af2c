using System.Collections;
using System.Collections.Generic;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// Each enumeration walks the provider's table with a MementoObjectsEnumerator, so rows changed
    /// meanwhile are seen as they were when the walk started.
    /// </summary>
    internal class MementoObjectsEnumerable : IEnumerable<IDataObject>
    {
        private readonly ISQLiteDataObjectProvider _doProvider;
        private readonly bool _useLongOperationQueue;
        private readonly List<string> _requestedColumns;

        public MementoObjectsEnumerable(ISQLiteDataObjectProvider doProvider, bool useLongOperationQueue = false, IList<string> columnsToRead = null)
        {
            _doProvider = doProvider;
            _useLongOperationQueue = useLongOperationQueue;

            // An empty column list is treated like null: whole objects are read.
            if (columnsToRead != null && columnsToRead.Count > 0)
                _requestedColumns = new List<string>(columnsToRead);
        }

        public IEnumerator<IDataObject> GetEnumerator()
        {
            (_doProvider as IDataObjectProvider).Commit();
            return new MementoObjectsEnumerator<IDataObject>(new SQLiteDataObjectTableDataProvider(_doProvider, _useLongOperationQueue),
                _requestedColumns == null ? null : new List<string>(_requestedColumns));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
