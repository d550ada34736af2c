/*
 * Keeps dictionary entries in one SQLite table per instance, named from the instance's hash code,
 * with keys as a TEXT primary key and values as bytes written with JSON settings that embed type
 * names. The constructors create that table through the queue. After that, each member runs its
 * SQL synchronously on the same queue, using commands from the queue object, which also acts as
 * the command cache. Enumeration hands the queue and table name to a separate enumerator that
 * keeps one reader open across MoveNext calls. Dispose drops the table and closes the queue, so no
 * member works on the instance after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Newtonsoft.Json;
using FTM.Data.DF.SQLiteImpl;
using FTM.Shared;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// Dictionary whose entries live in a SQLite table rather than in memory. Every member runs SQL
    /// through the database queue, and each value is stored as serialized bytes. Dispose drops the
    /// table and deletes the database file once no table remains in it.
    /// </summary>
    public class SQLiteDictionary<TValue> : IDictionary<string, TValue>, IDisposable
    {
        /// <summary>
        /// COUNT() runs over the whole table; the captured local is read only after ExecuteSync has
        /// returned.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;
                _databaseQueue.ExecuteSync(conn =>
                {
                    var sql = "SELECT COUNT() FROM " + _tableName;
                    using (var cache = _commandCache.GetCommand(sql))
                        count = IntegralUnboxing.ToInt32(cache.Object.ExecuteScalar());
                });

                return count;
            }
        }

        public bool IsReadOnly => false;

        /// <summary>
        /// The getter throws KeyNotFoundException whenever TryGetValue reports false, and that
        /// includes a query that failed. The setter goes through Add, so it inserts a new key or
        /// replaces an existing one.
        /// </summary>
        public TValue this[string key]
        {
            get
            {
                if (!this.TryGetValue(key, out TValue value))
                    throw new KeyNotFoundException();
                return value;
            }
            set => this.Add(key, value);
        }

        /// <summary>
        /// Returns a snapshot list, so later changes to the table do not show in it. The query has
        /// no ORDER BY, so the order is whatever SQLite returns.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                List<string> keys = new List<string>();

                _databaseQueue.ExecuteSync(conn =>
                {
                    var sql = "SELECT Key FROM " + _tableName;
                    using (var cache = _commandCache.GetCommand(sql))
                        using (SQLiteDataReader reader = cache.Object.ExecuteReader())
                        {
                            // An empty table just leaves the list empty.
                            if (reader.HasRows == false)
                                return;
                            while (reader.Read())
                            {
                                var key = reader.GetString(0);
                                keys.Add(key);
                            }
                        }
                });

                return keys;
            }
        }

        public ICollection<TValue> Values
        {
            get
            {
                List<TValue> values = new List<TValue>();

                _databaseQueue.ExecuteSync(conn =>
                {
                    var sql = "SELECT Value FROM " + _tableName;
                    using (var cache = _commandCache.GetCommand(sql))
                        using (SQLiteDataReader reader = cache.Object.ExecuteReader())
                        {
                            if (reader.HasRows == false)
                                return;
                            while (reader.Read())
                            {
                                // Each value is deserialized with the same settings Add used to
                                // write it.
                                var value = SerializationUtils.Deserialize<TValue>(
                                    reader.GetFieldValue<byte[]>(0), _serializerSettings);
                                values.Add(value);
                            }
                        }
                });

                return values;
            }
        }

        public SQLiteDictionary()
        {
            // The temp file gets a fresh Guid in its name, so each instance built this way has its
            // own database file.
            _dictDbFilePath = FileUtils.CreateTempFile($"dbDict_{Guid.NewGuid()}", "dic", false);
            var dbQueue = new DatabaseQueue(_dictDbFilePath, null);

            Init(dbQueue);
        }

        public SQLiteDictionary(string dbPath, string password) : this(new DatabaseQueue(dbPath, password))
        {
            // The chained constructor has already created the table by this point. Dispose later
            // deletes the file at dbPath as well, once no table remains in it.
            _dictDbFilePath = dbPath;
        }

        private SQLiteDictionary(DatabaseQueue databaseQueue)
        {
            Init(databaseQueue);
        }

        private void Init(DatabaseQueue databaseQueue)
        {
            _databaseQueue = databaseQueue;
            // The queue object also serves as the command cache, so every GetCommand call below
            // goes to it.
            _commandCache = databaseQueue;
            // TypeNameHandling.All writes type names into each payload, so a value stored as a
            // derived type of TValue is read back as that type. NullValueHandling.Ignore leaves
            // null properties out of the payload.
            _serializerSettings = new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All,
                NullValueHandling = NullValueHandling.Ignore,
            };

            CreateDictionaryTable();
        }

        private void CreateDictionaryTable()
        {
            _databaseQueue.ExecuteSync(conn =>
            {
                // DropDictionaryTable rebuilds this name from GetHashCode, so both methods address
                // the same table. For example, a hash code of 12345 gives table Dictionary_12345
                // and index IX_Dictionary_12345_Key.
                _tableName = $"Dictionary_{GetHashCode()}";
                // Because Key is the primary key, each key appears at most once. Add's INSERT OR
                // REPLACE and ContainsKey's test for a count of 1 both depend on that.
                var sqlTable = "CREATE TABLE " + _tableName + " (Key TEXT PRIMARY KEY, Value BINARY)";

                using (var cache = _commandCache.GetCommand(sqlTable))
                    cache.Object.ExecuteNonQuery();

                var sqlIndex = $"CREATE INDEX IX_Dictionary_{GetHashCode()}_Key ON {_tableName} (Key ASC);";

                using (var cache = _commandCache.GetCommand(sqlIndex))
                    cache.Object.ExecuteNonQuery();
            });
        }

        private void DropDictionaryTable()
        {
            _databaseQueue.ExecuteSync(conn =>
            {
                _tableName = $"Dictionary_{GetHashCode()}";
                var sql = "DROP TABLE " + _tableName;

                using (var cache = _commandCache.GetCommand(sql))
                    cache.Object.ExecuteNonQuery();
            });
        }

        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
        {
            // The reader is not opened here; the enumerator opens it on its first MoveNext.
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

        /// <summary>
        /// DELETE empties the table but keeps it. VACUUM then rebuilds the whole database file to
        /// release the freed pages, and that includes any other tables stored in the same file.
        /// </summary>
        public void Clear()
        {
            _databaseQueue.ExecuteSync(conn =>
            {
                string sqlDelete = "DELETE FROM " + _tableName;

                using (var cache = _commandCache.GetCommand(sqlDelete))
                    cache.Object.ExecuteNonQuery();

                string sqlVacuum = "VACUUM";

                using (var cache = _commandCache.GetCommand(sqlVacuum))
                    cache.Object.ExecuteNonQuery();

            });
        }

        /// <summary>
        /// Matches on the key alone; the stored value is not compared.
        /// </summary>
        public bool Contains(KeyValuePair<string, TValue> item)
        {
            return ContainsKey(item.Key);
        }

        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            // foreach disposes the enumerator at the end, which closes its reader. An array with
            // too little room throws IndexOutOfRangeException after the earlier items are already
            // written.
            foreach (var item in this)
                array[arrayIndex++] = item;
        }

        /// <summary>
        /// Removes by key even if the stored value differs from item.Value.
        /// </summary>
        public bool Remove(KeyValuePair<string, TValue> item)
        {
            return Remove(item.Key);
        }

        public bool ContainsKey(string key)
        {
            bool result = false;
            _databaseQueue.ExecuteSync(conn =>
            {
                string sql = "SELECT COUNT() FROM " + _tableName + " WHERE Key = @key";
                using (var cache = _commandCache.GetCommand(sql))
                {
                    cache.Object.Parameters.AddWithValue("@key", key);
                    // COUNT() comes back boxed as Int64, and the primary key keeps the count at 0
                    // or 1.
                    result = (Int64)cache.Object.ExecuteScalar() == 1;
                }
            });
            return result;
        }

        public void Add(string key, TValue value)
        {
            _databaseQueue.ExecuteSync(conn =>
            {
                // INSERT OR REPLACE overwrites the row for an existing key instead of throwing, as
                // Dictionary<TKey,TValue>.Add would.
                string sql = "INSERT OR REPLACE INTO " + _tableName + " (Key,Value) VALUES (@key,@value)";
                using (var cache = _commandCache.GetCommand(sql))
                {
                    var bsonValue = SerializationUtils.SerializeToBytes(value, _serializerSettings);
                    cache.Object.Parameters.AddWithValue("@key", key);
                    cache.Object.Parameters.AddWithValue("@value", bsonValue);
                    cache.Object.ExecuteNonQuery();
                }
            });
        }

        public bool Remove(string key)
        {
            bool result = false;
            _databaseQueue.ExecuteSync(conn =>
            {
                string sql = "DELETE FROM " + _tableName + " WHERE Key = @key";
                using (var cache = _commandCache.GetCommand(sql))
                {
                    cache.Object.Parameters.AddWithValue("@key", key);
                    // ExecuteNonQuery returns the number of rows deleted, which is 1 when the key
                    // existed and 0 otherwise.
                    result = cache.Object.ExecuteNonQuery() == 1;
                }
            });
            return result;
        }

        public bool TryGetValue(string key, out TValue value)
        {
            TValue outValue;
            bool result = false;
            outValue = default(TValue);

            // Any exception from the query or from deserialization leaves result false and value
            // at default(TValue).
            try
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    string sql = "SELECT Value FROM " + _tableName + " WHERE Key = @key";
                    using (var cache = _commandCache.GetCommand(sql))
                    {
                        cache.Object.Parameters.AddWithValue("@key", key);
                        using (SQLiteDataReader reader = cache.Object.ExecuteReader())
                        {
                            // The primary key allows at most one matching row.
                            if (reader.Read() == true)
                            {
                                byte[] serializedVal = reader.GetFieldValue<byte[]>(0);
                                outValue = SerializationUtils.Deserialize<TValue>(serializedVal, _serializerSettings);
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                    }
                });
            }
            catch (Exception)
            {
                // its possible that the table was dropped before the query was executed
            }

            value = outValue;

            return result;
        }

        public void Dispose()
        {
            // A second Dispose call returns here. The table is dropped while the queue still
            // works, the queue is disposed next, and the file is deleted last, only when no other
            // table remains in it.
            if (_databaseQueue == null || _databaseQueue.IsDisposed)
                return;

            DropDictionaryTable();
            bool fileInUse = false;
            _databaseQueue.ExecuteSync(conn =>
            {
                // This runs after the drop, so it counts only the tables still left in the file.
                // In SQLite, dropping a table also drops its index.
                var sql = "SELECT COUNT() FROM sqlite_master WHERE type = 'table'";
                using (var cache = _commandCache.GetCommand(sql))
                    fileInUse = IntegralUnboxing.ToInt32(cache.Object.ExecuteScalar()) > 0;
            });
            _databaseQueue?.Dispose();
            _databaseQueue = null;

            // This is the temp file for the parameterless constructor, or the caller's dbPath for
            // the other one.
            if (!fileInUse)
                File.Delete(_dictDbFilePath);
        }

        private readonly string _dictDbFilePath;
        /// <summary>
        /// CreateDictionaryTable assigns this inside its queued call, before any other member uses
        /// it.
        /// </summary>
        private string _tableName;
        private IDatabaseQueue _databaseQueue;
        private ISQLiteCommandCacheManager _commandCache;
        private JsonSerializerSettings _serializerSettings;
    }
}
