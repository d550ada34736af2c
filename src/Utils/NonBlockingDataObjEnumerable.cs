/*
 * Gives a repeatable sequence of a provider's data objects, which are read in blocks from a
 * temporary copy of the table. Each GetEnumerator call commits the provider and returns a fresh
 * NonBlockingDataObjectsEnumerator with the queue flag and column list.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System.Collections;
using System.Collections.Generic;

namespace FTM.Data.DF.Utils
{
    internal class NonBlockingDataObjEnumerable : IEnumerable<IDataObject>
    {
        private ISQLiteDataObjectProvider _doProvider;
        private bool _useLongOperationQueue;
        private List<string> _columnsToRead;


        public NonBlockingDataObjEnumerable(ISQLiteDataObjectProvider doProvider, bool useLongOperationQueue = false, IList<string> columnsToRead = null)
        {
            _doProvider = doProvider;
            _useLongOperationQueue = useLongOperationQueue;

            // An empty list is copied as it is; the enumerator treats empty like null and selects
            // all columns.
            if (columnsToRead != null)
                _columnsToRead = new List<string>(columnsToRead);
        }

        public IEnumerator<IDataObject> GetEnumerator()
        {
            (_doProvider as IDataObjectProvider).Commit();
            return new NonBlockingDataObjectsEnumerator(_doProvider, _useLongOperationQueue, _columnsToRead);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
