/*
 * Runs a SQLiteTransaction through an IDatabaseQueue. Begin, commit, rollback and dispose each
 * happen inside ExecuteSync, on the connection the queue passes in. After a commit or rollback,
 * the transaction and queue references are cleared, so a later Commit, Rollback or Dispose skips
 * the queue entirely. OnCommit and OnRollback are raised outside the queue call, and any
 * exceptions their handlers throw are discarded.
 */
using System;
using System.Data.SQLite;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl
{
    public class SQLiteTDQTransaction : IDQTransaction
    {
        public event Action OnCommit;
        public event Action OnRollback;

        private IDatabaseQueue _dbQueue;
        private SQLiteTransaction _transaction;
        private bool _commitCalled;
        private bool _rollbackCalled;

        public SQLiteTDQTransaction(IDatabaseQueue dbQueue)
        {
            if (dbQueue == null)
                throw new ArgumentNullException("dbQueue");

            _dbQueue = dbQueue;
            // If the queue passes a null connection, no transaction is begun and _transaction
            // stays null.
            _dbQueue.ExecuteSync((conn) =>
            {
                if (conn == null)
                    return;

                _transaction = conn.BeginTransaction();
            });
        }

        #region IDQTransaction Members

        public void Commit()
        {
            if (_dbQueue != null)
                _dbQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                        return;

                    _transaction.Commit();
                    _transaction = null;
                    // Clearing _dbQueue here is what makes Dispose skip disposing a transaction
                    // that has already finished. This happens only when the queue supplied a
                    // non-null connection.
                    _dbQueue = null;
                });
            // This flag is set even when the queue was already cleared or gave a null connection.
            // It records that Commit was called, not that it succeeded.
            _commitCalled = true;

            try {
                if (OnCommit != null)
                    OnCommit();
            } catch { }
        }

        public void Rollback()
        {
            if (_dbQueue != null)
                _dbQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                        return;

                    _transaction.Rollback();
                    _transaction = null;
                    _dbQueue = null;
                });
            _rollbackCalled = true;

            try {
                if (OnRollback != null)
                    OnRollback();
            } catch { }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // The non-short-circuit & gives the same result as && here, because both operands are
            // plain fields. OnRollback is raised only when neither Commit nor Rollback was called.
            if (!_commitCalled & !_rollbackCalled)
            {
                // No commit/rollback provided explicitly
                try {
                    if (OnRollback != null)
                        OnRollback();
                } catch { }
            }

            if (_dbQueue != null)
                _dbQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                        return;

                    _transaction.Dispose();
                    _transaction = null;
                    _dbQueue = null;
                });
        }

        #endregion
    }
}
