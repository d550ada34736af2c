/*
 * Walks the dictionary table row by row, keeping one SQLiteDataReader open between MoveNext calls.
 * The first MoveNext opens the reader lazily, and every open, read and close goes through the
 * database queue. Reset or Dispose closes the reader, so the next MoveNext issues a fresh SELECT
 * and starts again from the first row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json;
using FTM.Data.DF.SQLiteImpl;
using FTM.Shared;

namespace FTM.Data.DF.Utils
{
    internal class SQLiteDictionaryEnumerator<TValue> : IEnumerator<KeyValuePair<string, TValue>>
    {
        public SQLiteDictionaryEnumerator(IDatabaseQueue databaseQueue, ISQLiteCommandCache commandCache,
                                    string tableName, JsonSerializerSettings serializerSettings)
        {
            _databaseQueue = databaseQueue;
            _commandCache = commandCache;
            // Only the table name is kept, and the SELECT text is built once here.
            _selectClause = "SELECT Key, Value FROM " + tableName;
            _serializerSettings = serializerSettings;
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call does nothing.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_sqlDataReader != null)
                {
                    _databaseQueue.ExecuteSync(conn =>
                    {
                        _sqlDataReader.Close();
                        _sqlDataReader = null;
                    });
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool MoveNext()
        {
            bool result = false;

            try
            {
                if (_sqlDataReader == null)
                {
                    _databaseQueue.ExecuteSync(conn =>
                    {
                        // With no connection the reader stays null, and MoveNext returns false.
                        if (conn == null)
                            return;

                        // Each enumerator reads through a command of its own, so enumerations can
                        // nest; the reader stays open until Reset or Dispose.
                        using (var cmd = new SQLiteCommand(_selectClause, conn))
                        {
                            _sqlDataReader = cmd.ExecuteReader();
                        }

                    });
                }

                if (_sqlDataReader != null)
                {
                    _databaseQueue.ExecuteSync(conn =>
                    {
                        if(conn == null)
                            return;

                        // When Read returns false at the end of the table, Current keeps the last
                        // pair it was given.
                        result = _sqlDataReader.Read();

                        if (result == true)
                        {
                            String key = _sqlDataReader.GetString(0);
                            TValue value = SerializationUtils.Deserialize<TValue>(
                                _sqlDataReader.GetFieldValue<byte[]>(1), _serializerSettings);

                            Current = new KeyValuePair<string, TValue>(key, value);
                        }
                    });
                }
            }
            catch (SQLiteException)
            {
                // A SQLite error closes the reader and ends this pass with false. A later MoveNext
                // then reopens the reader from the first row.
                Reset();
                result = false;
            }

            return result;
        }

        public void Reset()
        {
            if (_sqlDataReader != null)
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    _sqlDataReader.Close();
                    _sqlDataReader = null;
                });
            }
        }

        bool _disposed = false;
        private IDatabaseQueue _databaseQueue;
        private ISQLiteCommandCache _commandCache;
        private SQLiteDataReader _sqlDataReader = null;
        private string _selectClause;
        private JsonSerializerSettings _serializerSettings;

        /// <summary>
        /// Before the first successful MoveNext, Current holds the default pair, with a null key
        /// and default(TValue).
        /// </summary>
        public KeyValuePair<string, TValue> Current { get; private set; }
        object IEnumerator.Current { get { return Current; } }
    }
}
