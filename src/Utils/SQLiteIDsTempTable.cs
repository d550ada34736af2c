/*
 * Keeps a set of row IDs in an SQLite table on a database queue's connection, so callers can join
 * against it in SQL through TempTableName. All statements run through the queue's ExecuteSync.
 * SetIDs never edits rows in place; it drops the table and writes a new one under a fresh name
 * built from a prefix (default TEMP_IDS_) and a GUID, so TempTableName changes whenever the
 * content changes. The convert methods likewise switch to a new table name. A private command
 * cache is created on first use, released when the queue reports its connection temporarily
 * closed, and released again on Dispose, which also drops the current table.
 */
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Shared;

namespace FTM.Data.DF.Utils
{
    internal class SQLiteIDsTempTable : IDisposable
    {
        private readonly IDatabaseQueue _databaseQueue;
        /// <summary>
        /// A null value means no table exists, and most methods then treat the ID set as absent.
        /// </summary>
        private string _tempTableName;
        /// <summary>
        /// Created lazily by GetSQLiteCommand and set back to null on release, so the next command
        /// builds a fresh cache.
        /// </summary>
        private ISQLitePrivateCommandCache _privateCommandCache;
        /// <summary>
        /// Only ConvertToPersistentTable and ConvertToTempTable change this flag; every other path
        /// creates TEMPORARY tables.
        /// </summary>
        private bool _isTableTemporary;
        private string _namePrefix;
        /// <summary>
        /// Starts with no table, so TempTableName stays null until SetIDs writes one.
        /// </summary>
        public SQLiteIDsTempTable(IDatabaseQueue databaseQueue, string namePrefix = null)
        {
            if (databaseQueue == null)
                throw new ArgumentNullException("databaseQueue");

            this._databaseQueue = databaseQueue;

            this._isTableTemporary = true;
            this._namePrefix = namePrefix;

            WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(_databaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);
        }
        /// <summary>
        /// selectIDsClause must return a column named ID, because the index below and every later
        /// read use that column. When the queue passes a null connection, no table is created and
        /// TempTableName stays null.
        /// </summary>
        public SQLiteIDsTempTable(IDatabaseQueue databaseQueue, string selectIDsClause, string namePrefix = null)
        {
            if (databaseQueue == null)
                throw new ArgumentNullException("databaseQueue");

            this._databaseQueue = databaseQueue;
            this._isTableTemporary = true;
            this._namePrefix = namePrefix;
            
            _databaseQueue.ExecuteSync((conn) =>
            {
                if (conn == null)
                    return;

                string tempTableName = _namePrefix == null ? "TEMP_IDS_" + Guid.NewGuid().ToString("N") : _namePrefix + Guid.NewGuid().ToString("N");
                using (var cmd = new SQLiteCommand(conn))
                {
                    // CREATE TABLE ... AS copies the query's rows at this moment, so later changes
                    // to the source are not reflected.
                    cmd.CommandText = "CREATE TEMPORARY TABLE " + tempTableName + " AS " + selectIDsClause;
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_" + tempTableName + "_ID ON " + tempTableName + " (ID ASC)";
                    cmd.ExecuteNonQuery();
                }

                // Assigned only after both statements succeed, so a throw leaves the name null.
                _tempTableName = tempTableName;
            });

            WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(_databaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);
        }
        private bool _disposedValue = false;
        /// <summary>
        /// Drops the table, removes the handler and releases the cache. SQLite and ObjectDisposed
        /// errors during the drop are swallowed so the rest still runs, and a second call does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (_tempTableName != null)
                    {
                        try
                        {
                            _databaseQueue.ExecuteSync((conn) =>
                            {
                                if (conn == null)
                                    return;
                                using (var cmd = new SQLiteCommand(conn))
                                {
                                    // Reading TempTableName is allowed here because _disposedValue
                                    // only becomes true later in this method.
                                    cmd.CommandText = "DROP TABLE IF EXISTS " + TempTableName;
                                    cmd.ExecuteNonQuery();
                                }
                            });
                        }
                        catch (SQLiteException) { }
                        catch (ObjectDisposedException) { }
                    }
                    WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(_databaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);

                    if (_privateCommandCache != null)
                    {
                        _privateCommandCache.ReleaseRef();
                        _privateCommandCache = null;
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// The cache is dropped when the connection temporarily closes, so GetSQLiteCommand creates
        /// a new one on next use.
        /// </summary>
        private void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
        {
            if (this._privateCommandCache == null)
                return;
            this._privateCommandCache.ReleaseRef();
            this._privateCommandCache = null;
        }
        public string TempTableName
        {
            get
            {
                if (_disposedValue)
                    throw new ObjectDisposedException("SQLiteIDsTempTable");
                return _tempTableName;
            }
            private set
            {
                if (_disposedValue)
                    throw new ObjectDisposedException("SQLiteIDsTempTable");
                _tempTableName = value;
            }
        }
        /// <summary>
        /// Returns an empty list when there is no table, when the connection is null, or when an
        /// SQLite error occurs, so an empty result does not prove that the table is empty.
        /// </summary>
        public IList<long> GetIDs()
        {
            if (_disposedValue)
                throw new ObjectDisposedException("SQLiteIDsTempTable");

            List<long> retVal = new List<long>();
            if (_tempTableName != null)
            {
                try
                {
                    _databaseQueue.ExecuteSync((conn) =>
                    {
                        if (conn == null)
                            return;
                        string cmdText = "SELECT ID FROM " + _tempTableName;
                        using (var cacheSlot = GetSQLiteCommand(cmdText))
                        using (var reader = cacheSlot.Object.ExecuteReader())
                        {
                            while (reader.Read())
                                retVal.Add(reader.GetInt64(0));
                        }
                    });
                }
                catch (SQLiteException) { }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true when the stored ID set changed. For example, a table holding {1,2,3} given
        /// [3,2,1] returns false and keeps the table. A null list, or an empty one when
        /// emptyIdsListResetsFilter is true, drops any table and returns whether one existed. An
        /// empty list with the flag false writes an empty table.
        /// </summary>
        public bool SetIDs(IList<long> ids, bool emptyIdsListResetsFilter = true)
        {
            if (_disposedValue)
                throw new ObjectDisposedException("SQLiteIDsTempTable");

            bool retVal = true;

            IList<long> newValue = ids;

            if (newValue != null && newValue.Count == 0 && emptyIdsListResetsFilter)
                newValue = null;

            _databaseQueue.ExecuteSync((conn) =>
            {
                if (conn == null)
                    return;

                if (this._tempTableName != null && newValue != null)
                {
                    long count = 0;
                    var checkCountSql = "SELECT COUNT() FROM " + _tempTableName;
                    using (var cacheSlot = GetSQLiteCommand(checkCountSql))
                    {
                        var counterRes = cacheSlot.Object.ExecuteScalar();
                        if (counterRes != null)
                            count = counterRes.ToInt64();
                    }
                    // The Int32.MaxValue bound keeps the cast to int for the list capacity from
                    // overflowing; when the counts differ, the sets are different and no read is
                    // needed.
                    if (count == newValue.Count && count < Int32.MaxValue)
                    {
                        var checkEqualSql = "SELECT ID FROM " + _tempTableName;
                        using (var cacheSlot = GetSQLiteCommand(checkEqualSql))
                        {
                            List<long> selectedIDs = new List<long>((int)count);
                            using (var reader = cacheSlot.Object.ExecuteReader())
                            {
                                while (reader.Read())
                                    selectedIDs.Add(reader.GetInt64(0));
                            }
                            // The two Except calls compare the IDs as sets, ignoring order.
                            bool missedInTemp = newValue.Except(selectedIDs).Any();
                            bool missedInIDs = selectedIDs.Except(newValue).Any();
                            retVal = missedInTemp || missedInIDs;
                            if (!retVal)
                                newValue = null;
                        }

                    }
                    if (retVal)
                    {
                        var cmdText = "DROP TABLE IF EXISTS " + _tempTableName;
                        using (var cacheSlot = GetSQLiteCommand(cmdText))
                            cacheSlot.Object.ExecuteNonQuery();
                        _tempTableName = null;
                    }
                }
                else if (!((this._tempTableName == null && newValue != null)))
                {
                    if (this._tempTableName != null && newValue == null)
                    {
                        var cmdText = "DROP TABLE IF EXISTS " + _tempTableName;
                        using (var cacheSlot = GetSQLiteCommand(cmdText))
                            cacheSlot.Object.ExecuteNonQuery();
                        _tempTableName = null;
                    }
                    else
                        retVal = false;
                }

                if (newValue != null)
                {
                    // A fresh name on every write means a name callers read earlier no longer
                    // refers to the current content.
                    var newTempTableName = _namePrefix == null ? "TEMP_IDS_" + Guid.NewGuid().ToString("N") : _namePrefix + Guid.NewGuid().ToString("N");
                    SQLiteHelpers.WriteListIntoTemporaryTableCachedCommands(conn, newValue, newTempTableName, GetSQLiteCommand, true, true);
                    _tempTableName = newTempTableName;
                }
            });
            return retVal;
        }        
        /// <summary>
        /// The queue must also implement ISQLiteCommandCacheManager; otherwise the as-cast gives
        /// null and creating the cache throws NullReferenceException.
        /// </summary>
        private ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            if (_privateCommandCache == null)
                _privateCommandCache = (_databaseQueue as ISQLiteCommandCacheManager).CreatePrivateCache();
            return _privateCommandCache.GetCommand(cmdText);
        }       
        /// <summary>
        /// Does nothing when there is no table or it is already persistent; afterwards
        /// TempTableName returns the PERSISTENT_IDS_ name.
        /// </summary>
        public void ConvertToPersistentTable()
        {
            if (!_isTableTemporary || _tempTableName == null)
                return;

            string persistentTableName = "PERSISTENT_IDS_" + Guid.NewGuid().ToString("N");

            SQLiteSortedDataProviderBase.CreatePersistentTableFromTempTable(_databaseQueue, persistentTableName, _tempTableName);

            _isTableTemporary = false;
            _tempTableName = persistentTableName;
        }
        public void ConvertToTempTable()
        {
            // Does nothing when there is no table or it is already temporary; afterwards
            // TempTableName returns a new TEMP_IDS_ name.
            if (_isTableTemporary || _tempTableName == null)
                return;

            string tempTableName = "TEMP_IDS_" + Guid.NewGuid().ToString("N");

            SQLiteSortedDataProviderBase.CreateTempTableFromPersistantTable(_databaseQueue, tempTableName, _tempTableName, "ID");

            _isTableTemporary = true;
            _tempTableName = tempTableName;
        }

        /// <summary>
        /// Returns 0 when there is no table; after Dispose, reading TempTableName throws
        /// ObjectDisposedException.
        /// </summary>
        public long GetCount()
        {
            long count = 0;
            if (this.TempTableName != null)
            {
                string cmdText = "SELECT COUNT() FROM " + this.TempTableName;
                using (var commandCacheSlot = this.GetSQLiteCommand(cmdText))
                    count = commandCacheSlot.Object.ExecuteScalar().ToInt64();
            }
            return count;
        }
    }
}
