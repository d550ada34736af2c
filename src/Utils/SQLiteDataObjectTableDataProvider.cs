/*
 * Adapts an ISQLiteDataObjectProvider to ITableDataProvider<IDataObject>, giving the table name, a
 * queue and column names, and passing reader calls through.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using TaldaTor.Shared;

namespace FTM.Data.DF.Utils
{
    internal class SQLiteDataObjectTableDataProvider : ITableDataProvider<IDataObject>
    {
        // ITableDataProvider interface
        public string TableName => _dataObjProvider.TableName;
        /// <summary>
        /// The queue is picked on every access; by default the constructor selects the long
        /// operation queue.
        /// </summary>
        public IDatabaseQueue DatabaseQueue => _useLongOperationQueue ? _dataObjProvider.LongOperationQueue : _dataObjProvider.MainOperationQueue;
        /// <summary>
        /// Builds a new list from the column-info keys on every access.
        /// </summary>
        public IList<string> Columns => _dataObjProvider.GetColumnsInfo().Keys.ToList();

        public IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader reader)
            => _dataObjProvider.CreateDataObjectFromSQLReader(reader, false); // there is no need for locking here, because SQLIteDataReader does this itself

        public IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader reader, List<string> columnsToRead)
            => _dataObjProvider.CreateDataObjectFromSQLReader(reader, columnsToRead, true);


        // fields and constructor
        private ISQLiteDataObjectProvider _dataObjProvider;
        bool _useLongOperationQueue;

        public SQLiteDataObjectTableDataProvider(ISQLiteDataObjectProvider dataObjProvider, bool useLongOperationQueue = true)
        {
            _dataObjProvider = dataObjProvider;
            _useLongOperationQueue = useLongOperationQueue;
        }
    }
}
