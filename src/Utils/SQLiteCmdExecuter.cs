/*
 * Runs actions on a database queue and, during each action, exposes this executer's command cache
 * through thread-static fields. GetSQLiteCommand works only inside such an action on that thread.
 * A counter lets calls nest, and the cache is cleared only when the outermost call ends. Failures
 * other than out-of-memory and cancellation are wrapped in DataIsNotAvailableException.
 */
using System;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl;

namespace FTM.Data.DF.Utils
{
    internal class SQLiteCmdExecuter
    {
        [ThreadStatic] private static ISQLiteCommandCache _thsCommandCache;
        [ThreadStatic] private static int _thsCalledExecuterCounter;
        private IDatabaseQueue _databaseQueue;
        private ISQLiteCommandCache _commandCashe;

        public SQLiteCmdExecuter(IDatabaseQueue databaseQueue, ISQLiteCommandCache commandCashe)
        {
            _databaseQueue = databaseQueue;
            _commandCashe = commandCashe;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ExecuteSync(Action<SQLiteConnection> action)
        {
            try
            {
                _databaseQueue.ExecuteSync(conn =>
                {
                    if (conn == null) return;

                    _thsCommandCache = _commandCashe;
                    _thsCalledExecuterCounter++;
                    try
                    {
                        action.Invoke(conn);
                    }
                    finally
                    {
                        _thsCalledExecuterCounter--;
                        // Only the outermost call clears the cache, so a nested ExecuteSync does
                        // not remove it from the caller that is still running.
                        if (_thsCalledExecuterCounter <= 0)
                        {
                            _thsCommandCache = null;
                        }
                    }
                });
            }
            catch (Exception e) when (e is OutOfMemoryException == false && e is OperationCanceledException == false)
            {
                throw new DataIsNotAvailableException("", e);
            }
        }

        /// <summary>
        /// Outside ExecuteSync the thread-static cache is null on this thread, so this call throws
        /// NullReferenceException.
        /// </summary>
        public ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText) => _thsCommandCache.GetCommand(cmdText);
    }
}
