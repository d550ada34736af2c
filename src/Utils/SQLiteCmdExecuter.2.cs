/*
 * Runs actions on a database queue and, while an action runs, publishes this executer's command
 * cache in a thread-static field, so GetSQLiteCommand called from inside the action on that thread
 * draws its commands from it. A thread-static counter tracks nested ExecuteSync calls on one
 * thread, and only the outermost exit clears the field.
 */
using System;
using System.Runtime.CompilerServices;
using FTM.Data.DF.DataObjectProvider;
using FTM.Shared;
using System.Data.SQLite;
using FTM.Data.DF.SQLiteImpl;

namespace FTM.Data.DF.Utils
{
    //thread safe class
    internal class SQLiteCmdExecuter
    {
        [ThreadStatic]
        private static ISQLiteCommandCache _thsCommandCache = null;

        [ThreadStatic]
        private static int _thsCalledExecuterCounter = 0;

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
                    if (conn == null)
                        return;

                    _thsCommandCache = _commandCashe;
                    _thsCalledExecuterCounter++;

                    try
                    {
                        action(conn);
                    }
                    finally
                    {
                        _thsCalledExecuterCounter--;
                        if (_thsCalledExecuterCounter <= 0)
                        {
                            _thsCommandCache = null;
                        }
                    }
                });
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException || ex is OperationCanceledException))
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// Must be called within an action passed to ExecuteSync; anywhere else the thread-static
        /// cache is null.
        /// </summary>
        public ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            return _thsCommandCache.GetCommand(cmdText);
        }
    }
}
