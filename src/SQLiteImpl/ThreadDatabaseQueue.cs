/*
 * Runs SQLite work on one dedicated thread that owns the connection: callers put actions on a
 * concurrent queue, wake the thread, and it runs them in order against the current connection.
 * Both working constructors start that thread and block until it has opened the connection and set
 * up the queue and event pool, then rethrow any failure from that setup. ExecuteSync waits on a
 * pooled ManualResetEvent for its action; ExecuteAsync leaves that wait to a new thread and
 * completes a Task. Command caches, schema-change clearing, the temporary close and reopen, and
 * logging all act on the connection the worker holds, and Dispose signals the exit event and joins
 * the thread.
 */
using FTM.Data.DF.Utils;
using FTM.Shared.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl
{
    class ThreadDatabaseQueue : ISQLiteDatabaseQueue, IDatabaseQueue, IDisposable, ISQLiteCommandCacheManager, ISQLiteCommandCache, ISqlQueueDebug
    {
        /// <summary>
        /// The worker thread that creates, uses and closes _sqlConnection; ExecuteSync compares its
        /// id with the caller's to decide whether to run inline.
        /// </summary>
        Thread _mainThread;
        /// <summary>
        /// Signalled exactly once by the worker after its setup attempt, whether it succeeded or
        /// failed; the constructor waits on it and then disposes it.
        /// </summary>
        AutoResetEvent _initEvent;
        /// <summary>
        /// Written by the worker only when OpenConnection or InitInstance throws, and read by the
        /// constructor after the init event fires.
        /// </summary>
        Exception _initSqlException;
        /// <summary>
        /// Set after each enqueue to wake the worker; being auto-reset, several sets before a wake
        /// count as one, which is enough because the worker drains the whole queue per wake.
        /// </summary>
        AutoResetEvent _queueEvent;
        /// <summary>
        /// Index 1 in the worker's WaitAny array; once it fires the worker drains the queue one
        /// last time and shuts down.
        /// </summary>
        AutoResetEvent _exitEvent;
        string _connectionString;
        SQLiteConnection _sqlConnection;
        /// <summary>
        /// Index 0 is the queue's shared command cache used by GetCommand; private caches add their
        /// own entries. OpenConnection makes a new list and CloseConnection sets it to null.
        /// </summary>
        IList<CountCache<SQLiteCommand>> _customCaches;
        /// <summary>
        /// Pool of completion events, one taken for each queued ExecuteSync or ExecuteAsync call
        /// and returned after the wait.
        /// </summary>
        StackCache<ManualResetEvent> _eventsCache;
        /// <summary>
        /// Created by InitInstance on the worker before the init event is set, so it already exists
        /// when a constructor returns.
        /// </summary>
        ConcurrentQueue<Action<SQLiteConnection>> _actions;
        Guid _uid;
        /// <summary>
        /// When set, OpenConnection changes the page size and vacuums on every open, including a
        /// reopen after a temporary close.
        /// </summary>
        int? _requiredPageSize;

        bool _isLoggingEnabled;
        ILogStream _logStream;

        public event EventHandler ConnectionReopened;
        public event EventHandler ConnectionTemporaryClosed;
        /// <summary>
        /// True between TemporaryCloseConnection and OpenTemporaryClosedConnection;
        /// _tmpConnectionString keeps the string needed to reopen.
        /// </summary>
        private bool _bIsTemporaryClosed;
        private string _tmpConnectionString = string.Empty;
        /// <summary>
        /// Builds a connection string with memory journaling and connection pooling turned off,
        /// then starts the worker with it.
        /// </summary>
        public ThreadDatabaseQueue(string dbPath, string password,
            bool foreignkeys = true, bool createNewIfAbsend = true, bool readOnly = false,
            int? requiredPageSize = null)
        {
            // A null path is rejected before any event or thread exists, so nothing needs
            // releasing.
            if (dbPath == null)
            {
                throw new NullReferenceException($"'{nameof(dbPath)}' is equal to null");
            }

            _uid = Guid.NewGuid();
            _queueEvent = new AutoResetEvent(false);
            _exitEvent = new AutoResetEvent(false);
            _initEvent = new AutoResetEvent(false);
            _requiredPageSize = requiredPageSize;

            _connectionString = DatabaseQueue.GetConnectionString(dbPath, password, foreignkeys,
                createNewIfAbsend, readOnly, SQLiteJournalModeEnum.Memory, disableConnectionPooling: true);
            _mainThread = new Thread(new ParameterizedThreadStart(QueueThread));
            _mainThread.Start(_connectionString);
            // The worker sets this event in a finally block, so the wait ends after both
            // successful and failed setup.
            _initEvent.WaitOne();
            // On failure the worker has already returned, so only the three events need disposing
            // before the exception is rethrown.
            if (_initSqlException != null)
            {
                _queueEvent.Dispose();
                _exitEvent.Dispose();
                _initEvent.Dispose();
                throw _initSqlException;
            }
            _initEvent.Dispose();
            _initEvent = null; // to prevent invnalid use;
        }

        internal ThreadDatabaseQueue(string connectionString)
        {
            if (connectionString == null)
            {
                throw new NullReferenceException($"'{nameof(connectionString)}' is equal to null");
            }

            _uid = Guid.NewGuid();
            _queueEvent = new AutoResetEvent(false);
            _exitEvent = new AutoResetEvent(false);
            _initEvent = new AutoResetEvent(false);

            _connectionString = connectionString;
            _mainThread = new Thread(new ParameterizedThreadStart(QueueThread));
            _mainThread.Start(_connectionString);
            _initEvent.WaitOne();
            if (_initSqlException != null)
            {
                _queueEvent.Dispose();
                _exitEvent.Dispose();
                _initEvent.Dispose();
                throw _initSqlException;
            }
            _initEvent.Dispose();
            _initEvent = null; // to prevent invnalid use;
        }

        /// <summary>
        /// Builds a connection string with null path and password through GetConnectionString and
        /// hands it to the internal constructor.
        /// </summary>
        public ThreadDatabaseQueue() : this(DatabaseQueue.GetConnectionString(null, null, true, true, false, SQLiteJournalModeEnum.Memory, true))
        {
        }

        public void ExecuteSync(Action<SQLiteConnection> action)
        {
            if (_isDisposed != 0)
                throw new ObjectDisposedException("ThreadDatabaseQueue");
            // A call made from inside a queued action runs at once; queueing it would deadlock,
            // since the worker would block waiting for an action that it can only run after the
            // current one returns.
            if (_mainThread.ManagedThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                action(_sqlConnection);
                return;
            }
            // Captured by the queued closure; when the waiting thread is aborted, the worker
            // returns the event to the pool instead.
            bool isWaiterDied = false;
            ManualResetEvent toExecuteEvent = GetFreeEvent();
            Exception actExeption = null;
            // The wrapper catches the action's exception so the caller can rethrow it, then
            // signals the event; the worker loop never sees the error.
            _actions.Enqueue((conn) =>
            {
                try
                {
                    action(conn);
                }
                catch (Exception e)
                {
                    actExeption = e;
                }
                toExecuteEvent.Set();
                if (isWaiterDied)
                { // в некоторых ситуациях мы уже не можем освободить событие в основном потоке - мы аборчены, значит освобождаем его на этом потоке
                    FreeEvent(ref toExecuteEvent);
                }
            });
            // The action is queued before the wake, so the worker's drain always finds it.
            _queueEvent.Set();
            try
            {
                toExecuteEvent.WaitOne();
                // The event goes back to the pool only after the worker has set it, so it is never
                // reused while still in flight.
                FreeEvent(ref toExecuteEvent);
            }
            catch (ThreadAbortException)
            {
                isWaiterDied = true;
                throw;
            }
            // Any exception from the action is thrown on the calling thread, after the action has
            // fully finished.
            if (actExeption != null)
                throw actExeption;
        }

        /// <summary>
        /// Unlike ExecuteSync there is no inline path: called from the worker, the action waits
        /// behind the current one and the Task completes later.
        /// </summary>
        public Task ExecuteAsync(Action<SQLiteConnection> action)
        {
            if (_isDisposed != 0)
                throw new ObjectDisposedException("ThreadDatabaseQueue");
            ManualResetEvent toExecuteEvent = GetFreeEvent();
            Exception actExeption = null;
            _actions.Enqueue((conn) =>
            {
                try
                {
                    action(conn);
                }
                catch (Exception e)
                {
                    actExeption = e;
                }
                toExecuteEvent.Set();
            });
            _queueEvent.Set();
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            // Each call starts its own thread that blocks on the event, returns it to the pool,
            // and completes the Task with success or the action's exception.
            new Thread(() =>
            {
                try
                {
                    toExecuteEvent.WaitOne();
                    FreeEvent(ref toExecuteEvent);
                    if (actExeption != null)
                        throw actExeption;
                    tcs.SetResult(null);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            }).Start();

            return tcs.Task;
        }

        public String ConnectionString
        {
            get
            {
                if (_isDisposed != 0)
                    throw new ObjectDisposedException("ThreadDatabaseQueue");
                return _connectionString;
            }
        }
        public SQLiteErrorCode? ExtendedResultCode
        {
            get
            {
                if (_isDisposed != 0)
                    throw new ObjectDisposedException("ThreadDatabaseQueue");
                // Read on the calling thread, not through the queue, from whatever connection is
                // current.
                return _sqlConnection.ExtendedResultCode();
            }
        }

        public int QueuedLength
        {
            // не потоко-безопасно, но не важно, обьем очереди обновляется основным потоком,
            // кроме этого считывать нужно в иных случаях
            get { return _actions.Count; }
        }

        public IDQTransaction BeginTransaction()
        {
            if (_isDisposed != 0)
                throw new ObjectDisposedException("ThreadDatabaseQueue");
            return new SQLiteTDQTransaction(this);
        }
        public void OpenTemporaryClosedConnection()
        {
            if (_isDisposed != 0)
                throw new ObjectDisposedException("ThreadDatabaseQueue");
            // Runs on the worker, where conn is the connection at dequeue time, which is null
            // while temporarily closed.
            this.ExecuteSync(conn =>
            {
                // With no connection and no temporary close there is nothing to reopen and no
                // event is raised; in every other case ConnectionReopened fires, even if the
                // connection was never closed.
                if (conn == null && !_bIsTemporaryClosed)
                {
                    return;
                }
                if (_bIsTemporaryClosed && _sqlConnection == null && !string.IsNullOrEmpty(_tmpConnectionString))
                {
                    this.OpenConnection(_tmpConnectionString);
                    this._bIsTemporaryClosed = false;
                }

                ConnectionReopened?.Invoke(this, new EventArgs());
            });
        }
        public void TemporaryCloseConnection()
        {
            if (_isDisposed != 0)
                throw new ObjectDisposedException("ThreadDatabaseQueue");
            this.ExecuteSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                if (!_bIsTemporaryClosed && _sqlConnection != null)
                {
                    // Handlers run before the close, so they still see an open connection; the
                    // string is then saved from the live connection for the reopen.
                    ConnectionTemporaryClosed?.Invoke(this, new EventArgs());
                    _bIsTemporaryClosed = true;
                    _tmpConnectionString = _sqlConnection.ConnectionString;
                    this.CloseConnection();
                }
            });
        }

        /// <summary>
        /// 0 while live, 1 once disposed; CompareExchange in Dispose lets only the first call go
        /// on.
        /// </summary>
        volatile int _isDisposed;

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) == 1)
            {
                return; // already called
            }
            // The worker drains pending actions, closes the connection and disposes the event
            // pool; Join waits for all of that before the wake and exit events are disposed.
            _exitEvent.Set();
            _mainThread.Join();
            _queueEvent.Dispose();
            _exitEvent.Dispose();
        }

        public bool IsDisposed => _isDisposed > 0;

        /// <summary>
        /// Called on the worker during schema-change handling; clears every cache, the shared one
        /// at index 0 included.
        /// </summary>
        void ClearCustomCaches()
        {
            foreach (var customCache in _customCaches)
            {
                customCache.Clear();
            }
        }

        public event EventHandler OnDatabaseSchemaChanged;

        /// <summary>
        /// Each private cache adds its own CountCache to _customCaches and subscribes to
        /// OnDatabaseSchemaChanged, so a schema change clears it both through ClearCustomCaches and
        /// through its handler.
        /// </summary>
        public ISQLitePrivateCommandCache CreatePrivateCache()
        {
            return new SQLitePrivateCommandCache(this);
        }

        private class SQLitePrivateCommandCache : ISQLitePrivateCommandCache, ISQLiteCommandCache
        {
            ThreadDatabaseQueue _queue;
            CountCache<SQLiteCommand> _commandCache;
            public SQLitePrivateCommandCache(ThreadDatabaseQueue queue)
            {
                _commandCache = new CountCache<SQLiteCommand>();
                this._queue = queue;
                this._queue._customCaches.Add(_commandCache);
                this._queue.OnDatabaseSchemaChanged += Queue_OnDatabaseSchemaChanged;
            }
            /// <summary>
            /// On a miss the command is made, added and fetched again to get a slot; on a hit,
            /// parameters and transaction left by the last user are cleared. The wrapper slot holds
            /// a reference on this cache until disposed.
            /// </summary>
            public ICacheSlot<SQLiteCommand> GetCommand(String cmdText)
            {
                var cmdSlot = _commandCache.Get(cmdText);
                if (cmdSlot == null)
                {
                    // Bound to the queue's connection as read at this moment, on the caller's
                    // thread.
                    var cmd = new SQLiteCommand(_queue._sqlConnection);
                    cmd.CommandText = cmdText;
                    _commandCache.Add(cmdText, cmd);
                    cmdSlot = _commandCache.Get(cmdText);
                }
                else
                {
                    cmdSlot.Object.Parameters.Clear();
                    cmdSlot.Object.Transaction = null;
                }
                return new CacheSlotWithPrivateCommandCache(this, cmdSlot);
            }

            private void Queue_OnDatabaseSchemaChanged(object sender, EventArgs e)
            {
                _commandCache.Clear();
            }

            public void DatabaseSchemaChanged()
            {
                // The clear goes through the worker so it cannot overlap a queued action using
                // these commands.
                _queue.ExecuteSync(conn =>
                {
                    _commandCache.Clear();
                });
            }
            public Task DatabaseSchemaChangedAsync()
            {
                return _queue.ExecuteAsync(conn =>
                {
                    _commandCache.Clear();
                });
            }
            class CacheSlotWithPrivateCommandCache : ICacheSlot<SQLiteCommand>, IDisposable
            {
                SQLitePrivateCommandCache _pcc;
                ICacheSlot<SQLiteCommand> _baseCacheSlot;
                public CacheSlotWithPrivateCommandCache(SQLitePrivateCommandCache pcc, ICacheSlot<SQLiteCommand> baseCacheSlot)
                {
                    _pcc = pcc;
                    _baseCacheSlot = baseCacheSlot;
                    pcc.AddRef();
                }

                public SQLiteCommand Object => _baseCacheSlot.Object;
                public void Dispose()
                {
                    _baseCacheSlot.Dispose();
                    _pcc.ReleaseRef();
                }
            }
            #region add ref
            /// <summary>
            /// Starts at 1 for the creator; each wrapper slot adds one and releases it on Dispose,
            /// and reaching zero disposes the cache.
            /// </summary>
            long _refCount = 1;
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
            #endregion
            #region Dispose Pattern
            bool disposedValue;

            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        _queue.OnDatabaseSchemaChanged -= Queue_OnDatabaseSchemaChanged;
                        Action<SQLiteConnection> disposeAction = (conn) =>
                        {
                            _commandCache.Dispose();
                        };
                        // While the queue is live the cache is disposed on the worker; after queue
                        // disposal it is disposed here with a null connection.
                        if (_queue._isDisposed == 0)
                            _queue.ExecuteSync(disposeAction);
                        else
                            disposeAction(null);
                        // Removal takes the list's lock, the same lock CloseConnection holds; the
                        // null check covers the closed state, when the list is null.
                        if (_queue._isDisposed == 0)
                        {
                            IList<CountCache<SQLiteCommand>> customCaches = _queue._customCaches;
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
                Dispose(disposing: true);
                GC.SuppressFinalize(this);
            }
            #endregion
        }
        /// <summary>
        /// Setup runs in try so a failure is stored for the constructor, and finally sets the init
        /// event for both outcomes.
        /// </summary>
        void QueueThread(object obj)
        {
            string connectionString = obj as string;
            try
            {
                OpenConnection(connectionString);
                InitInstance();
            }
            catch (Exception e)
            {
                _initSqlException = e;
                return;
            }
            finally
            {
                _initEvent.Set();
            }
            WaitHandle[] evts = new WaitHandle[2];
            evts[0] = _queueEvent;
            evts[1] = _exitEvent;
            int res;
            do
            {
                // WaitAny returns 0 for the queue event and 1 for the exit event.
                res = WaitHandle.WaitAny(evts);
                Action<SQLiteConnection> action;
                // Drains everything queued so one wake handles many actions; exceptions are
                // ignored here because the Execute wrappers already capture theirs.
                while (_actions.TryDequeue(out action))
                {
                    try
                    {
                        action(_sqlConnection);
                    }
                    catch (Exception)
                    {

                    }
                }
            } while (res != 1); // если раздан exit event, то заканчиваем
            // The event pool is disposed even if closing the connection throws, and errors from
            // that disposal are ignored.
            try
            {
                CloseConnection();
            }
            finally
            {
                try
                {
                    _eventsCache.Dispose();
                    _eventsCache = null;
                }
                catch (Exception)
                {

                }
            }
        }
        void OpenConnection(String connectionString)
        {
            _sqlConnection = new SQLiteConnection(connectionString);
            // Allows nested transactions on this connection.
            _sqlConnection.Flags |= SQLiteConnectionFlags.AllowNestedTransactions;
            _sqlConnection.Open();
            if (_requiredPageSize != null)
            {
                // In SQLite a new page_size only takes effect on an existing database after
                // VACUUM, hence both statements.
                using (var cmd = new SQLiteCommand(String.Format("PRAGMA page_size = {0};VACUUM;", _requiredPageSize.Value), _sqlConnection))
                    cmd.ExecuteNonQuery();
            }

            // error "database disk image is malformed" sometimes heppened on close.
            // using "PRAGMA analysis_limit" could prevent it
            using (var cmd = new SQLiteCommand("PRAGMA analysis_limit = 1000", _sqlConnection))
                cmd.ExecuteNonQuery();

            // A new list with one shared cache at index 0; private caches from before a close were
            // disposed with the old list.
            _customCaches = new List<CountCache<SQLiteCommand>>();
            _customCaches.Add(new CountCache<SQLiteCommand>());

            // Logging handlers belong to a connection object, so a reopened connection must be
            // subscribed again.
            if (_isLoggingEnabled)
                LogSubscribe();
        }
        void CloseConnection()
        {
            if (_sqlConnection != null)
            {
                // Every cache, private ones included, is disposed before the connection that its
                // commands are bound to.
                lock (_customCaches)
                {
                    foreach (var cache in _customCaches)
                        cache.Dispose();
                    _customCaches = null;
                }

                _sqlConnection.Close();
                _sqlConnection.Dispose();
                _sqlConnection = null;
            }
        }

        void InitInstance()
        {
            // Events are created unsignalled and reset when returned, so each one taken from the
            // pool starts unsignalled.
            _eventsCache = new StackCache<ManualResetEvent>(() => new ManualResetEvent(false),
                manualEvent => manualEvent.Reset(),
                30);
            _actions = new ConcurrentQueue<Action<SQLiteConnection>>();
        }

        ManualResetEvent GetFreeEvent()
        {
            return _eventsCache.Get();
        }
        void FreeEvent(ref ManualResetEvent rEvent)
        {
            _eventsCache.Back(rEvent);
            rEvent = null;
        }

        public Guid UniqueId
        {
            get
            {
                return _uid;
            }
        }

        /// <summary>
        /// Later calls are ignored while logging is on, even with a different stream.
        /// </summary>
        public void EnableLogging(ILogStream logStream)
        {
            if (_isLoggingEnabled)
                return; // already enabled

            _isLoggingEnabled = true;
            _logStream = logStream;
            LogSubscribe();
        }
        public void DisableLogging()
        {
            if (!_isLoggingEnabled)
                return; // already disabled

            _isLoggingEnabled = false;
            LogUnsubscribe();
        }

        public bool IsLoggingEnabled => _isLoggingEnabled;

        public ILogStream LogStream => _logStream;

        /// <summary>
        /// Handlers attach to the connection that is current at this moment. While it is closed
        /// nothing is attached; OpenConnection subscribes when it reopens.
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

        /// <summary>
        /// Writes every update notification to the stream tagged with this queue's id.
        /// </summary>
        private void SqlConnectionUpdateLog(object sender, UpdateEventArgs e)
        {
            LogHelper.WriteLog(_logStream, _uid, e);
        }

        private void SqlConnectionTraceLog(object sender, TraceEventArgs e)
        {
            if (_logStream != null)
            {
                LogHelper.WriteLog(_logStream, _uid, e);
            }
        }
        /// <summary>
        /// Reference comparison, so it is false for a connection object from before a temporary
        /// close.
        /// </summary>
        public bool IsSameConnection(SQLiteConnection conn)
        {
            return _sqlConnection == conn;
        }


        /// <summary>
        /// Uses the shared cache at index 0 on the caller's thread; on a hit the parameters and
        /// transaction from the previous use are cleared.
        /// </summary>
        public ICacheSlot<SQLiteCommand> GetCommand(string cmdText)
        {
            ICacheSlot<SQLiteCommand> cmdSlot = _customCaches[0].Get(cmdText);
            if (cmdSlot == null)
            {
                var cmd = new SQLiteCommand(_sqlConnection);
                cmd.CommandText = cmdText;
                _customCaches[0].Add(cmdText, cmd);
                cmdSlot = _customCaches[0].Get(cmdText);
            }
            else
            {
                cmdSlot.Object.Parameters.Clear();
                cmdSlot.Object.Transaction = null;
            }
            return cmdSlot;
        }


        /// <summary>
        /// Clears the caches on the worker and then raises the event, whose private-cache handlers
        /// clear again.
        /// </summary>
        public void DatabaseSchemaChanged()
        {
            ExecuteSync((conn) =>
            {
                ClearCustomCaches();
                OnDatabaseSchemaChanged?.Invoke(this, null);
            });
        }

        public Task DatabaseSchemaChangedAsync()
        {
            return ExecuteAsync((conn) =>
            {
                ClearCustomCaches();
                OnDatabaseSchemaChanged?.Invoke(this, null);
            });
        }
    }

}
