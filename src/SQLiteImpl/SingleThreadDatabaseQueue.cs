/*
 * Hands out one SQLite connection and runs every submitted action directly on the calling thread,
 * while serving reusable commands from count caches keyed by SQL text. The first cache in the
 * shared list belongs to the queue itself; each private cache created from it adds its own cache
 * to that list, so schema changes and closing reach it too. Temporarily closing drops the
 * connection and all caches but remembers the connection string, so a later reopen rebuilds
 * connection, caches and log subscriptions through the same opening path. Connections supplied
 * from outside refuse temporary closing and are closed only when their owner asked for it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data.DF.Utils;
using FTM.Shared.Logging;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// Wraps one SQLite connection and runs each action on the calling thread. Asynchronous members
    /// run the work at once and return a completed Task; QueuedLength throws
    /// NotImplementedException. A connection passed in from outside cannot be temporarily closed.
    /// </summary>
    internal class SingleThreadDatabaseQueue : ISQLiteDatabaseQueue, ISQLiteCommandCacheManager
    {
        /// <summary>
        /// Null after Dispose or a temporary close; BeginTransaction refuses a null connection with
        /// InvalidOperationException.
        /// </summary>
        private SQLiteConnection _sqlConnection;
        /// <summary>
        /// Kept as 0 or 1; set to 1 only after CloseConnection returns, so a close that throws
        /// leaves the object undisposed.
        /// </summary>
        private int _isDisposed = 0;
        /// <summary>
        /// Connection string captured by TemporaryCloseConnection; OpenTemporaryClosedConnection
        /// reopens only when it is non-empty.
        /// </summary>
        private string _tmpConnectionString = String.Empty;
        /// <summary>
        /// Index 0 is the queue's own cache used by GetCommand; later entries belong to private
        /// command caches. CloseConnection disposes them all and sets the list to null, and
        /// disposal and removal lock on the list itself.
        /// </summary>
        private IList<CountCache<SQLiteCommand>> _customCaches = null;
        private bool _bIsTemporaryClosed = false;
        /// <summary>
        /// Random per instance; tags every log entry written through LogHelper.
        /// </summary>
        private Guid _uid;
        private int? _requiredPageSize;

        //якщо не null - то 'зовнішнє з'єднання що не закривається. 
        private bool? _closeConnection;

        //Якщо true - логування дозволено, й існує обробник _logStream
        private bool _isLoggingEnabled = false;

        //Обробник логування
        private ILogStream _logStream;

        // -- public --
        public event EventHandler ConnectionTemporaryClosed;
        public event EventHandler ConnectionReopened;

        /// <summary>
        /// An in-memory path, compared ignoring case, gets journal mode Off and any other path gets
        /// Memory. Example: ":MEMORY:" matches and opens with journal mode Off.
        /// </summary>
        public SingleThreadDatabaseQueue(string dbPath, string password, bool foreignkeys = true, bool createNewIfAbsend = true,
            bool readOnly = false, int? requiredPageSize = null)
        {
            if (dbPath == null)
                throw new NullReferenceException("'dbPath' is equal to null");

            _requiredPageSize = requiredPageSize;
            if (!String.Equals(dbPath, ":memory:", StringComparison.OrdinalIgnoreCase))
                OpenConnection(DatabaseQueue.GetConnectionString(dbPath, password, foreignkeys, createNewIfAbsend,
                    readOnly, SQLiteJournalModeEnum.Memory, true));
            else
                OpenConnection(DatabaseQueue.GetConnectionString(dbPath,
                    password,
                    foreignkeys,
                    createNewIfAbsend,
                    readOnly,
                    SQLiteJournalModeEnum.Off,
                    true));

            _uid = Guid.NewGuid();
        }

        public SingleThreadDatabaseQueue(SQLiteConnection sqlConnection, bool closeConnection = false)
        {
            _sqlConnection = sqlConnection;

            _closeConnection = closeConnection;
            // Builds the same single-entry cache list OpenConnection creates, since GetCommand
            // reads index 0.
            _customCaches = new List<CountCache<SQLiteCommand>>();
            _customCaches.Add(new CountCache<SQLiteCommand>());

            if (_isLoggingEnabled)
                LogSubscribe();

            _uid = Guid.NewGuid();
        }


        private void OpenConnection(string connectionString)
        {
            _sqlConnection = new SQLiteConnection(connectionString);
            // Lets BeginTransaction be called while another transaction on this connection is
            // still open.
            _sqlConnection.Flags |= SQLiteConnectionFlags.AllowNestedTransactions;
            _sqlConnection.Open();

            if (_requiredPageSize.HasValue)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(string.Format("PRAGMA page_size = {0};VACUUM;", _requiredPageSize.Value),
                    _sqlConnection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            // Limits how many rows ANALYZE examines per index.
            using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA analysis_limit = 1000", _sqlConnection))
            {
                cmd.ExecuteNonQuery();
            }
            // A fresh list on each open, because CloseConnection sets the old one to null.
            _customCaches = new List<CountCache<SQLiteCommand>>();
            _customCaches.Add(new CountCache<SQLiteCommand>());

            // Reattaches trace and update handlers on a reopen when logging was enabled while the
            // connection was closed.
            if (_isLoggingEnabled)
                LogSubscribe();
        }

        private void CloseConnection()
        {
            if (_sqlConnection != null)
            {
                if (_isLoggingEnabled)
                    LogUnsubscribe();


                // Locking the list keeps a private cache that is disposing at the same time from
                // removing entries during iteration; afterwards private caches see a null list and
                // skip removal.
                lock (_customCaches)
                {
                    foreach (var cache in _customCaches)
                        cache.Dispose();

                    _customCaches = null;
                }

                // No value means this class opened the connection itself; true means the external
                // owner handed over closing.
                if (!_closeConnection.HasValue || _closeConnection.Value)
                {
                    _sqlConnection.Close();
                    _sqlConnection.Dispose();
                }

                // Cleared in both cases, so an external connection left open is simply let go.
                _sqlConnection = null;
            }
        }


        // -- public --

        public void Dispose()
        {
            // A second Dispose returns early; because the flag is set after closing, a Dispose
            // that threw in CloseConnection can be repeated.
            if (_isDisposed == 1)
                return; //вже Disposed

            CloseConnection();
            _isDisposed = 1;
        }

        public bool IsDisposed => _isDisposed > 0;

        public void ExecuteSync(Action<SQLiteConnection> action)
        {
            // After Dispose the action still runs but receives null instead of the connection, so
            // actions must handle a null argument.
            action(_isDisposed == 1 ? null : _sqlConnection);
        }

        public int QueuedLength => throw new NotImplementedException("It is not applicable to this class");

        /// <summary>
        /// Empty while the connection is closed or after Dispose.
        /// </summary>
        public string ConnectionString => _sqlConnection?.ConnectionString ?? String.Empty;

        /// <summary>
        /// Null when there is no open connection.
        /// </summary>
        public SQLiteErrorCode? ExtendedResultCode => _sqlConnection?.ExtendedResultCode();

        public Task ExecuteAsync(Action<SQLiteConnection> action)
        {
            ExecuteSync(action);
            return Task.CompletedTask;
        }

        public void OpenTemporaryClosedConnection()
        {
            //Огляд стану
            if (_isDisposed != 0)
                throw new ObjectDisposedException("DatabaseQueue");
            // Any value in _closeConnection, true or false, marks the connection external and
            // blocks reopening.
            if (_closeConnection.HasValue)
                throw new InvalidOperationException("connection is external");

            // Reopens only after a real temporary close; called while open it skips reopening but
            // still raises ConnectionReopened.
            if (_bIsTemporaryClosed && _sqlConnection == null && !string.IsNullOrEmpty(_tmpConnectionString))
            {
                // OpenConnection rebuilds the command cache list and log subscriptions; caches
                // made by CreatePrivateCache before the close are not in the new list.
                OpenConnection(_tmpConnectionString);
                _bIsTemporaryClosed = false;
            }

            ConnectionReopened?.Invoke(this, new EventArgs());
        }

        public IDQTransaction BeginTransaction()
        {
            if (_sqlConnection == null)
                throw new InvalidOperationException("BeginTransaction");

            // Each call makes a new transaction object on the current connection.
            return new SQLiteDQTransaction(_sqlConnection);
        }

        public void TemporaryCloseConnection()
        {
            //Огляд стану
            if (_isDisposed != 0)
                throw new ObjectDisposedException("DatabaseQueue");
            if (_closeConnection.HasValue)
                throw new InvalidOperationException("connection is external");

            // Handlers run while the connection is still open, and the event fires even when
            // nothing will be closed.
            ConnectionTemporaryClosed?.Invoke(this, new EventArgs());

            if (!_bIsTemporaryClosed && _sqlConnection != null)
            {
                _bIsTemporaryClosed = true;
                // Read before CloseConnection sets the connection to null, so the reopen uses the
                // same settings.
                _tmpConnectionString = _sqlConnection.ConnectionString;
                CloseConnection();
            }
        }

        //-- ISQLiteCommandCache--
        public ICacheSlot<SQLiteCommand> GetCommand(string cmdText)
        {
            // Index 0 is the queue's own cache; after a close the list is null, so this call needs
            // an open connection.
            var mainCache = _customCaches[0];
            var slot = mainCache.Get(cmdText);
            // On a miss the command is created, stored under its text, then fetched again so the
            // caller always gets a slot owned by the cache.
            if (slot == null)
            {
                SQLiteCommand cmd = new SQLiteCommand(_sqlConnection);
                cmd.CommandText = cmdText;
                mainCache.Add(cmdText, cmd);
                slot = mainCache.Get(cmdText);
            }
            else
            {
                // On a hit the parameters and transaction are reset so values from a previous use
                // do not carry into this one.
                slot.Object.Parameters.Clear();
                slot.Object.Transaction = null;
            }

            return slot;
        }

        public void DatabaseSchemaChanged()
        {
            // Clears every cache, private ones included, so commands prepared against the old
            // schema are rebuilt on their next request.
            foreach (var cache in _customCaches)
                cache.Clear();

            OnDatabaseSchemaChanged?.Invoke(this, null);
        }

        public Task DatabaseSchemaChangedAsync()
        {
            DatabaseSchemaChanged();
            return Task.CompletedTask;
        }

#pragma warning disable CA1816 // Виклики методів IDisposable, або IAsyncDisposable слід поєднувати з викликами SuppressFinalize
        /// <summary>
        /// Command cache for one user, registered in the queue's cache list. It starts with one
        /// reference for its creator, every slot it hands out adds one more that is released when
        /// the slot is disposed, and the cache disposes itself when the count reaches zero.
        /// </summary>
        private class SQLitePrivateCommandCache : ISQLitePrivateCommandCache

        {
            private SingleThreadDatabaseQueue _queue;
            private CountCache<SQLiteCommand> _commandCache;

            public SQLitePrivateCommandCache(SingleThreadDatabaseQueue queue)
            {
                _commandCache = new CountCache<SQLiteCommand>();
                _queue = queue;
                _queue._customCaches.Add(_commandCache);
                _queue.OnDatabaseSchemaChanged += Queue_OnDatabaseSchemaChanged;
            }

            /// <summary>
            /// Example: the creator plus two open slots gives 3; disposing both slots and calling
            /// ReleaseRef once brings it to 0 and disposes the cache.
            /// </summary>
            private long _refCount = 1;

            private class CacheSlotWithPrivateCommandCache : ICacheSlot<SQLiteCommand>
            {
                private SQLitePrivateCommandCache _pcc;
                private ICacheSlot<SQLiteCommand> _baseCacheSlot;

                public CacheSlotWithPrivateCommandCache(SQLitePrivateCommandCache pcc,
                    ICacheSlot<SQLiteCommand> baseCacheSlot)
                {
                    _pcc = pcc;
                    _baseCacheSlot = baseCacheSlot;
                    // Each slot keeps the private cache alive until the slot is disposed.
                    pcc.AddRef();
                }

                public SQLiteCommand Object
                {
                    get { return _baseCacheSlot.Object; }
                }

                public void Dispose()
                {
                    // The base slot is released first, so the command returns to the cache before
                    // the cache may be disposed.
                    _baseCacheSlot.Dispose();
                    _pcc.ReleaseRef();
                }
            }

            public void AddRef()
            {
                Interlocked.Increment(ref _refCount);
            }

            public void ReleaseRef()
            {
                Interlocked.Decrement(ref _refCount);
                if (_refCount == 0)
                    Dispose();
            }

            public ICacheSlot<SQLiteCommand> GetCommand(string cmdText)
            {
                var slot = _commandCache.Get(cmdText);
                if (slot == null)
                {
                    // Commands are bound to the queue's connection as it is at creation time.
                    SQLiteCommand cmd = new SQLiteCommand(_queue._sqlConnection);
                    cmd.CommandText = cmdText;
                    _commandCache.Add(cmdText, cmd);
                    slot = _commandCache.Get(cmdText);
                }
                else
                {
                    slot.Object.Parameters.Clear();
                    slot.Object.Transaction = null;
                }

                // Wrapping the slot ties its Dispose to a reference release.
                return new CacheSlotWithPrivateCommandCache(this, slot);
            }

            private void Queue_OnDatabaseSchemaChanged(object sender, EventArgs e)
            {
                _commandCache.Clear();
            }

            public void DatabaseSchemaChanged()
            {
                // The queue runs the clear at once on the calling thread; unlike the queue's
                // DatabaseSchemaChanged, only this cache is cleared.
                _queue.ExecuteSync(conn => { _commandCache.Clear(); });
            }

            public Task DatabaseSchemaChangedAsync()
            {
                return _queue.ExecuteAsync(conn => { _commandCache.Clear(); });
            }

            #region IDisposable Support

            private bool disposedValue = false; // To detect redundant calls

            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        _queue.OnDatabaseSchemaChanged -= Queue_OnDatabaseSchemaChanged;
                        _commandCache.Dispose();
                        // A disposed queue has already dropped its list, so removal is skipped;
                        // the list can also be null after a temporary close, hence the second
                        // check.
                        if (_queue._isDisposed == 0)
                        {
                            var customCaches = _queue._customCaches;
                            if (customCaches != null)
                            {
                                lock (customCaches)
                                {
                                    customCaches.Remove(_commandCache);
                                }
                            }
                        }

                        _commandCache = null;
                        _queue = null;
                    }

                    disposedValue = true;
                }
            }

            void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            #endregion
        }
#pragma warning restore CA1816 // Виклики методів IDisposable, або IAsyncDisposable слід поєднувати з викликами SuppressFinalize        

        /// <summary>
        /// Raised by DatabaseSchemaChanged after all caches are cleared; each private cache
        /// subscribes to clear its own cache.
        /// </summary>
        public event EventHandler OnDatabaseSchemaChanged;

        public ISQLitePrivateCommandCache CreatePrivateCache()
        {
            // The returned cache starts with one reference, held by the caller.
            return new SQLitePrivateCommandCache(this);
        }
        //-- IDatabaseQueueUID --

        public Guid UniqueId
        {
            get { return _uid; }
        }

        //-- ILogStreamEnabled --
        public void EnableLogging(ILogStream logStream)
        {
            // A second enable is ignored and keeps the first log stream.
            if (_isLoggingEnabled == true)
                return;

            _isLoggingEnabled = true;
            _logStream = logStream;

            // With the connection closed now, subscribing waits until OpenConnection runs.
            LogSubscribe();
        }

        public void DisableLogging()
        {
            if (_isLoggingEnabled == false)
                return;

            _isLoggingEnabled = false;
            LogUnsubscribe();
        }

        /// <summary>
        /// Does nothing while the connection is closed. If logging is enabled then, OpenConnection
        /// subscribes when it reopens.
        /// </summary>
        private void LogSubscribe()
        {
            if (_sqlConnection == null)
                return;
            _sqlConnection.Trace += SqlConnectionTraceLog;
            _sqlConnection.Update += SqlConnectionUpdateLog;
        }

        private void LogUnsubscribe()
        {
            if (_sqlConnection == null)
                return;
            _sqlConnection.Trace -= SqlConnectionTraceLog;
            _sqlConnection.Update -= SqlConnectionUpdateLog;
        }

        private void SqlConnectionUpdateLog(object sender, UpdateEventArgs e)
        {
            LogHelper.WriteLog(_logStream, _uid, e);
        }

        private void SqlConnectionTraceLog(object sender, TraceEventArgs e)
        {
            if (_logStream != null)
                LogHelper.WriteLog(_logStream, _uid, e);
        }

        public bool IsSameConnection(SQLiteConnection conn)
        {
            // Reference comparison; while the connection is closed, passing null returns true.
            return _sqlConnection == conn;
        }
    }
}
