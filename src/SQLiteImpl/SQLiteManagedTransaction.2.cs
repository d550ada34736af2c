/*
 * Wraps an inner IDQTransaction and holds the database manager only through a weak reference, so
 * this wrapper does not keep the manager alive. Commit and Rollback forward to the inner
 * transaction, record which one ran, and then raise the matching event. Disposing a transaction
 * that was neither committed nor rolled back raises OnRollback before the inner transaction is
 * disposed.
 */
using FTM.Data.DF.Utils;
using System;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl
{
    public class SQLiteManagedTransaction : IDQTransaction
    {
        private bool _disposed;
        private IDQTransaction _transaction;
        /// <summary>
        /// Once the manager has been collected, Manager returns null, which is why every use goes
        /// through the ?. operator.
        /// </summary>
        private WeakReference<IDatabaseManager> _managerRef;
        /// <summary>
        /// Dispose reads this flag and the next one to decide whether subscribers still need an
        /// OnRollback notice.
        /// </summary>
        private bool _commitCalled;
        private bool _rollbackCalled;

        private IDatabaseManager Manager
        {
            get
            {
                IDatabaseManager manager = null;
                if (!_managerRef.TryGetTarget(out manager)) return null;
                return manager;
            }
        }

        public SQLiteManagedTransaction(IDQTransaction transaction, IDatabaseManager manager)
        {
            _transaction = transaction;
            _managerRef = new WeakReference<IDatabaseManager>(manager);
        }

        #region IDQTransaction implementation

        /// <summary>
        /// The finalizer passes false, which skips the managed block below, so it only clears the
        /// references.
        /// </summary>
        ~SQLiteManagedTransaction()
        {
            Dispose(false);
        }

        public void Commit()
        {
            Manager?.Commit();
            _transaction.Commit();
            _commitCalled = true;
            // Exceptions from handlers are swallowed, so a failing subscriber cannot turn a
            // completed commit into an error.
            try { OnCommit?.Invoke(); } catch { }
        }

        public void Rollback()
        {
            Manager?.Commit();
            _transaction.Rollback();
            _rollbackCalled = true;
            try { OnRollback?.Invoke(); } catch { }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private void Dispose(bool disposeManaged)
        {
            if (!_disposed && disposeManaged)
            {
                try
                {
                    Manager?.Commit();
                }
                catch { }

                // A transaction disposed while still undecided is reported to subscribers as
                // rolled back.
                if (!_commitCalled && !_rollbackCalled)
                {
                    try { OnRollback?.Invoke(); } catch { }
                }
                _transaction.Dispose();
            }
            _transaction = null;
            _managerRef = null;
            _disposed = true;
        }

        public event Action OnCommit;
        public event Action OnRollback;
    }
}
