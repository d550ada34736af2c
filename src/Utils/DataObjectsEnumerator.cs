/*
 * Streams the rows of a SELECT as data objects by keeping one SQLite reader open across MoveNext
 * calls. The reader is opened lazily on the first MoveNext. Every open, read and close runs inside
 * ExecuteSync on the main or long operation queue, picked by the constructor flag. Reset and
 * Dispose both close the reader, so a later MoveNext reruns the query from the first row.
 */
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    internal class DataObjectsEnumerator : IEnumerator<IDataObject>
    {
        private ISQLiteDataObjectProvider _provider;
        private string _selectClause;
        private IDataObject _currentObject;
        private SQLiteDataReader _sqlDataReader;

        private bool _useLongOperationQueue;
        private List<string> _requestedColumns;
        private bool _disposedValue;

        public DataObjectsEnumerator(ISQLiteDataObjectProvider provider, string selectClause, bool useLongOperationQueue = false, List<string> requestedColumns = null)
        {
            _provider = provider;
            _selectClause = selectClause;
            _useLongOperationQueue = useLongOperationQueue;
            _requestedColumns = requestedColumns;
        }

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
                // Reset and Dispose make the same choice, so the reader is opened, read and closed
                // through one queue.
                var queue = _useLongOperationQueue ? _provider.LongOperationQueue : _provider.MainOperationQueue;
                if (_sqlDataReader == null)
                    queue.ExecuteSync(
                    conn =>
                    {
                        // A null connection leaves the reader unset; the read step is then skipped
                        // and MoveNext returns false.
                        if (conn == null)
                            return;
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = _selectClause;
                            // The reader is kept in a field so later MoveNext calls continue from
                            // it instead of rerunning the query.
                            _sqlDataReader = cmd.ExecuteReader();
                        }
                    });

                if (_sqlDataReader != null)
                    queue.ExecuteSync(
                    conn =>
                    {
                        if (conn == null)
                            return;
                        res = _sqlDataReader.Read();
                        // A non-empty column list builds the object from those columns only;
                        // otherwise the full-row overload is used.
                        if (res)
                            if (_requestedColumns == null || _requestedColumns.Count == 0)
                                _currentObject = _provider.CreateDataObjectFromSQLReader(_sqlDataReader, false);
                            else
                                _currentObject = _provider.CreateDataObjectFromSQLReader(_sqlDataReader, _requestedColumns, false);

                    });
            }
            catch (SQLiteException) //If somebody broken the constraints for table, take it... That's simplest way to finish foreach...
            {
                // Closing and nulling the reader here means a later MoveNext would open a new
                // reader and rerun the query from the start.
                Reset();
                res = false;
            }
            return res;
        }

        public void Reset()
        {
            // Only the reader is closed; the stored SELECT is kept, so the next MoveNext opens a
            // new reader and starts over.
            if (_sqlDataReader != null)
                (_useLongOperationQueue ? _provider.LongOperationQueue : _provider.MainOperationQueue).ExecuteSync(conn =>
                 {
                     _sqlDataReader.Close();
                     _sqlDataReader = null;
                 });
        }

        #endregion

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // Only the disposing path closes the reader, through the same queue; the flag
                // makes a second Dispose do nothing.
                if (disposing && _sqlDataReader != null)
                {
                    (_useLongOperationQueue ? _provider.LongOperationQueue : _provider.MainOperationQueue).ExecuteSync(conn =>
                    {
                        _sqlDataReader.Close();
                        _sqlDataReader = null;
                    });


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
    }
}
