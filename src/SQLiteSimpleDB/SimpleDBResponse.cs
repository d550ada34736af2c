/*
 * Runs one SQL statement when it is constructed and exposes the rows as IDataRecord values read
 * from the live SQLiteDataReader. The constructor enters the given lock object before executing
 * and holds it until Dispose, so any other query waiting on the same lock stays blocked until this
 * response is disposed. If executing the statement throws, the lock is released and the exception
 * is rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteSimpleDB
{
    public class SimpleDBResponse : IDisposable, IEnumerable<IDataRecord>
    {
        /// <summary>
        /// Adapts the reader's non-generic enumerator. Current is null for any element that is not
        /// an IDataRecord. Dispose does nothing here, because the response owns the reader.
        /// </summary>
        internal class DBEnumerator : IEnumerator<IDataRecord>
        {
            private IEnumerator _readerEnum;
            public DBEnumerator(IEnumerator readerEnum)
            {
                _readerEnum = readerEnum;
            }

            #region IEnumerator<IDataRecord> Members

            public IDataRecord Current
            {
                get { return _readerEnum.Current as IDataRecord; }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
            }

            #endregion

            #region IEnumerator Members

            object IEnumerator.Current
            {
                get { return _readerEnum.Current; }
            }

            public bool MoveNext()
            {
                return _readerEnum.MoveNext();
            }

            public void Reset()
            {
                _readerEnum.Reset();
            }

            #endregion
        }

        private object _lockObj;
        /// <summary>
        /// Monitor.Enter sets this through its ref argument, so Dispose exits only a lock that was
        /// actually taken. It is cleared after exiting so that a second Dispose does not exit
        /// again.
        /// </summary>
        private bool _lockWasTaken;

        private SQLiteCommand _cmd;
        private SQLiteDataReader _reader;

        internal SimpleDBResponse(SQLiteConnection con, string qStr, object lockObj)
        {
            _lockObj = lockObj;
            // With a null lock object, no locking takes place at all.
            if (_lockObj != null)
                System.Threading.Monitor.Enter(_lockObj, ref _lockWasTaken);
            try
            {
                _cmd = new SQLiteCommand(qStr, con);
                _reader = _cmd.ExecuteReader();
            }
            catch
            {
                // The lock is held until Dispose, so reading rows is serialized with other
                // queries; it is released here only if the statement fails.
                if (_lockWasTaken)
                    System.Threading.Monitor.Exit(_lockObj);
                _lockWasTaken = false;
                throw;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_reader != null)
                _reader.Dispose();
            _reader = null;
            if (_cmd != null)
                _cmd.Dispose();
            _cmd = null;

            if (_lockWasTaken)
                System.Threading.Monitor.Exit(_lockObj);
            _lockWasTaken = false;
        }

        #endregion

        #region IEnumerable<IDataRecord> Members
        /// <summary>
        /// IsEmpty reads HasRows from the reader, so it must be called before Dispose, which sets
        /// _reader to null.
        /// </summary>
        public bool IsEmpty { get { return !_reader.HasRows; } }

        public IEnumerator<IDataRecord> GetEnumerator()
        {
            return new DBEnumerator(_reader.GetEnumerator());
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new DBEnumerator(_reader.GetEnumerator());
        }

        #endregion
    }
}
