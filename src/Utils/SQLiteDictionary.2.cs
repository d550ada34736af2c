/*
 * Implements a string-keyed dictionary stored in a SQLite table instead of memory. Each value is
 * serialized to JSON bytes with type names included and written to a Key/Value row. Every member
 * runs its statements inside the database queue's ExecuteSync, using commands from the queue's
 * command cache, so Count, Keys and Values query the table anew on each access. The table is
 * created at construction under a name taken from the instance's hash code, which lets several
 * dictionaries share one file. Dispose drops the table and deletes the file once no tables remain.
 * An enumerator walks the rows through an open reader, and a generic per-thread value holder is
 * also defined.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using FTM.Shared;
using Newtonsoft.Json;
using FTM.Data.DF.SQLiteImpl;

namespace FTM.Data.DF.Utils
{
    public class SQLiteDictionary<TValue> : IDictionary<string, TValue>, IDisposable
    {
        //for keeping db dictionary in the file
        private readonly string _dictDbFilePath;

        /// <summary>
        /// Named Dictionary_ plus the instance's hash code, and set when the table is created.
        /// </summary>
        private string _tableName;

        private IDatabaseQueue _databaseQueue;
        private ISQLiteCommandCacheManager _commandCache;
        /// <summary>
        /// TypeNameHandling.All writes .NET type names into the JSON so values typed as a base
        /// class or interface come back as their actual types; null members are omitted.
        /// </summary>
        private JsonSerializerSettings _serializerSettings;

        /// <summary>
        /// Counts rows on each access instead of caching a number.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;

                _databaseQueue.ExecuteSync(conn =>
                {
                    var sqlCmdText = "SELECT COUNT() FROM " + _tableName;

                    using (var cmd = _commandCache.GetCommand(sqlCmdText))
                    {
                        count = IntegralUnboxing.ToInt32(cmd.Object.ExecuteScalar());
                    }
                });

                return count;
            }
        }

        public bool IsReadOnly => false;

        public TValue this[string key]
        {
            get
            {
                TValue retValue;
                // TryGetValue also returns false when the query or deserialization throws, so a
                // database error surfaces here as KeyNotFoundException.
                if (!TryGetValue(key, out retValue))
                    throw new KeyNotFoundException();

                return retValue;
            }
            set
            {
                Add(key, value);
            }
        }

        /// <summary>
        /// Reads all keys into a new list on each access; the list is a copy, so changing it does
        /// not touch the table.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                var keys = new List<string>();

                _databaseQueue.ExecuteSync(conn =>
                {
                    var sqlCmdText = "SELECT Key FROM " + _tableName;

                    using (var cmd = _commandCache.GetCommand(sqlCmdText))
                    {
                        using (var sqlReader = cmd.Object.ExecuteReader())
                        {
                            if (!sqlReader.HasRows)
                                return;

                            while (sqlReader.Read())
                            {
                                var key = sqlReader.GetString(0);
                                keys.Add(key);
                            }
                        }
                    }
                });

                return keys;
            }
        }

        /// <summary>
        /// Like Keys, builds a new list of every value on each access, deserializing each one.
        /// </summary>
        public ICollection<TValue> Values
        {
            get
            {
                var values = new List<TValue>();

                _databaseQueue.ExecuteSync(conn =>
                {
                    var sqlCmdText = "SELECT Value FROM " + _tableName;

                    using (var cmd = _commandCache.GetCommand(sqlCmdText))
                    {
                        using (var sqlReader = cmd.Object.ExecuteReader())
                        {
                            if (!sqlReader.HasRows)
                                return;

                            while (sqlReader.Read())
                            {
                                var val = SerializationUtils.Deserialize<TValue>(sqlReader.GetFieldValue<byte[]>(0),
                                    _serializerSettings, false);
                                values.Add(val);
                            }
                        }
                    }
                });

                return values;
            }
        }

        public SQLiteDictionary()
        {
            // The default constructor keeps its data in a new, uniquely named temporary file.
            _dictDbFilePath = FileUtils.CreateTempFile(string.Format("dbDict_{0}", Guid.NewGuid()), "dic", false);
            var databaseQueue = new DatabaseQueue(_dictDbFilePath, null, true);
            Init(databaseQueue);
        }

        /// <summary>
        /// The chained constructor creates the table before the path is stored. Dispose may delete
        /// this file too, when dropping this dictionary's table leaves it without tables.
        /// </summary>
        public SQLiteDictionary(string dbPath, string password)
            : this(new DatabaseQueue(dbPath, password, true))
        {
            _dictDbFilePath = dbPath;
        }

        private SQLiteDictionary(DatabaseQueue databaseQueue)
        {
            Init(databaseQueue);
        }

        private void Init(DatabaseQueue databaseQueue)
        {
            _databaseQueue = databaseQueue;
            _commandCache = databaseQueue;
            // The same settings are passed to the enumerator so serialization and deserialization
            // stay matched.
            _serializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All,
                NullValueHandling = NullValueHandling.Ignore
            };

            CreateDictionaryTable();
        }

        private void CreateDictionaryTable()
        {
            _databaseQueue.ExecuteSync(conn =>
            {
                // GetHashCode is not overridden in this class, so the name stays the same for this
                // instance and DropDictionaryTable can recompute it. CREATE TABLE raises an error
                // if a table of that name already exists in the file.
                _tableName = string.Format("Dictionary_{0}", GetHashCode());

                // Key is the primary key, so a key appears at most once; Value holds the
                // serialized bytes.
                var createTableSql = "CREATE TABLE " + _tableName + " (Key TEXT PRIMARY KEY, Value BINARY)";

                using (var cmd = _commandCache.GetCommand(createTableSql))
                {
                    cmd.Object.ExecuteNonQuery();
                }

                var indexName = string.Format("IX_Dictionary_{0}_Key", GetHashCode());
                var createIndexSql = string.Format("CREATE INDEX {0} ON {1} (Key ASC);", indexName, _tableName);

                using (var cmd = _commandCache.GetCommand(createIndexSql))
                {
                    cmd.Object.ExecuteNonQuery();
                }
            });
        }

        private void DropDictionaryTable()
        {
            _databaseQueue.ExecuteSync(conn =>
            {
                _tableName = string.Format("Dictionary_{0}", GetHashCode());

                var dropTableSql = "DROP TABLE " + _tableName;

                using (var cmd = _commandCache.GetCommand(dropTableSql))
                {
                    cmd.Object.ExecuteNonQuery();
                }
            });
        }

        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
        {
            return new SQLiteDictionaryEnumerator<TValue>(_databaseQueue, _commandCache, _tableName, _serializerSettings);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(KeyValuePair<string, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _databaseQueue.ExecuteSync(conn =>
            {
                var sqlCmdText = "DELETE FROM " + _tableName;

                using (var cmd = _commandCache.GetCommand(sqlCmdText))
                {
                    cmd.Object.ExecuteNonQuery();
                }

                // VACUUM rebuilds the database file so the space freed by the delete is returned
                // to the file system.
                sqlCmdText = "VACUUM";

                using (var cmd = _commandCache.GetCommand(sqlCmdText))
                {
                    cmd.Object.ExecuteNonQuery();
                }
            });
        }

        public bool Contains(KeyValuePair<string, TValue> item)
        {
            // Only the key is compared; the value in item is ignored.
            return ContainsKey(item.Key);
        }

        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public bool Remove(KeyValuePair<string, TValue> item)
        {
            // Removes the entry with item's key whatever its stored value.
            return Remove(item.Key);
        }

        public bool ContainsKey(string key)
        {
            bool retExist = false;

            _databaseQueue.ExecuteSync(conn =>
            {
                var sqlCmdText = "SELECT COUNT() FROM " + _tableName + " WHERE Key = @key";

                using (var cmd = _commandCache.GetCommand(sqlCmdText))
                {
                    cmd.Object.Parameters.AddWithValue("@key", key);
                    // Because Key is the primary key, the count is 0 or 1.
                    retExist = (long) cmd.Object.ExecuteScalar() == 1L;
                }
            });

            return retExist;
        }

        public void Add(string key, TValue value)
        {
            _databaseQueue.ExecuteSync(conn =>
            {
                // INSERT OR REPLACE lets Add, and the indexer setter that calls it, overwrite an
                // existing key rather than raise an error.
                var sqlCmdText = "INSERT OR REPLACE INTO " + _tableName + " (Key,Value) VALUES (@key,@value)";

                using (var cmd = _commandCache.GetCommand(sqlCmdText))
                {
                    var byteValue = SerializationUtils.SerializeToBytes(value, _serializerSettings, false);

                    cmd.Object.Parameters.AddWithValue("@key", key);
                    cmd.Object.Parameters.AddWithValue("@value", byteValue);
                    cmd.Object.ExecuteNonQuery();
                }
            });
        }

        public bool Remove(string key)
        {
            bool ret = false;

            _databaseQueue.ExecuteSync(conn =>
            {
                var sqlCmdText = "DELETE FROM " + _tableName + " WHERE Key = @key";

                using (var cmd = _commandCache.GetCommand(sqlCmdText))
                {
                    cmd.Object.Parameters.AddWithValue("@key", key);
                    // True only when exactly one row was deleted; a missing key gives 0 and false.
                    ret = cmd.Object.ExecuteNonQuery() == 1;
                }
            });

            return ret;
        }

        public bool TryGetValue(string key, out TValue value)
        {
            var outValue = default(TValue);
            bool ret = false;

            // Every exception, including deserialization failures, is swallowed, leaving
            // default(TValue) and false.
            try
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    var sqlCmdText = "SELECT Value FROM " + _tableName + " WHERE Key = @key";

                    using (var cmd = _commandCache.GetCommand(sqlCmdText))
                    {
                        cmd.Object.Parameters.AddWithValue("@key", key);
                        using (var sqlReader = cmd.Object.ExecuteReader())
                        {
                            if (sqlReader.Read())
                            {
                                var val = sqlReader.GetFieldValue<byte[]>(0);
                                outValue = SerializationUtils.Deserialize<TValue>(val, _serializerSettings, false);
                                ret = true;
                            }
                            else
                            {
                                ret = false;
                            }
                        }
                    }
                });
            }
            catch (Exception)
            {
            }

            value = outValue;
            return ret;
        }

        public void Dispose()
        {
            // A second Dispose finds the queue null and returns without doing anything.
            if (_databaseQueue == null || _databaseQueue.IsDisposed)
                return;

            // Drops this dictionary's table before counting, so the count covers only other tables
            // in the file.
            DropDictionaryTable();
            bool fileInUse = false;
            _databaseQueue.ExecuteSync(conn =>
            {
                var sql = "SELECT COUNT() FROM sqlite_master WHERE type = 'table'";
                using (var cmd = _commandCache.GetCommand(sql))
                    fileInUse = IntegralUnboxing.ToInt32(cmd.Object.ExecuteScalar()) > 0;
            });

            _databaseQueue?.Dispose();
            _databaseQueue = null;

            // The file is deleted only after the queue is disposed, so the database is closed
            // first, and only when no other dictionary's table remains in it.
            if (!fileInUse)
                File.Delete(_dictDbFilePath);
        }
    }

    /// <summary>
    /// Holds a SQLiteDataReader open between MoveNext calls. The query runs on the first MoveNext,
    /// and every read and close goes through the database queue's ExecuteSync.
    /// </summary>
    internal class SQLiteDictionaryEnumerator<TValue> : IEnumerator<KeyValuePair<string, TValue>>
    {
        private bool _disposed;

        private readonly IDatabaseQueue _databaseQueue;
        private readonly ISQLiteCommandCache _commandCache;

        private SQLiteDataReader _sqlDataReader;

        private readonly string _selectClause;
        private JsonSerializerSettings _serializerSettings;

        public SQLiteDictionaryEnumerator(IDatabaseQueue databaseQueue, ISQLiteCommandCache commandCache,
            string tableName, JsonSerializerSettings serializerSettings)
        {
            _databaseQueue = databaseQueue;
            _commandCache = commandCache;
            _selectClause = "SELECT Key, Value FROM " + tableName;
            _serializerSettings = serializerSettings;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // An enumerator that never ran MoveNext has no reader, so only the flag is set.
            if (disposing && (_sqlDataReader != null))
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    _sqlDataReader.Close();
                    _sqlDataReader = null;
                });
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
            bool retval = false;

            try
            {
                // A null reader means enumeration has not started or was reset, so the SELECT runs
                // again from the first row.
                if (_sqlDataReader == null)
                {
                    _databaseQueue.ExecuteSync(conn =>
                    {
                        if (conn == null)
                            return;

                        using (var cmd = _commandCache.GetCommand(_selectClause))
                        {
                            _sqlDataReader = cmd.Object.ExecuteReader();
                        }
                    });
                }

                if (_sqlDataReader != null)
                {
                    _databaseQueue.ExecuteSync(conn =>
                    {
                        if (conn == null)
                            return;

                        // Current changes only when a row was read; after the last row it keeps
                        // the final pair.
                        retval = _sqlDataReader.Read();

                        if (retval)
                        {
                            var key = _sqlDataReader.GetString(0);
                            var val = SerializationUtils.Deserialize<TValue>(_sqlDataReader.GetFieldValue<byte[]>(1),
                                _serializerSettings, false);
                            Current = new KeyValuePair<string, TValue>(key, val);
                        }
                    });
                }
            }
            catch (SQLiteException)
            {
                // Closing the reader makes the next MoveNext reissue the query from the start.
                Reset();
                retval = false;
            }

            return retval;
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

        public KeyValuePair<string, TValue> Current { get; private set; }

        object IEnumerator.Current => Current;

    }

    /// <summary>
    /// Holds one static ThreadLocal for each closed type T, used by every caller of that T. Each
    /// thread reads default(T) until it sets its own value, and a value set on one thread is not
    /// visible on others.
    /// </summary>
    public class ThreadLocalStorage<T>
    {
        private static System.Threading.ThreadLocal<T> _tlValue = new System.Threading.ThreadLocal<T>();

        public static T Value
        {
            get { return _tlValue.Value; }
            set { _tlValue.Value = value; }
        }
    }


}
