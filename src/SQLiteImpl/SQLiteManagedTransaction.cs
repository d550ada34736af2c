using System;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// Wraps another IDQTransaction and calls the manager's Commit before the inner commit or
    /// rollback. The manager is held weakly. Once it has been collected, those calls are skipped.
    /// </summary>
    public class SQLiteManagedTransaction : IDQTransaction, ICheckedTransaction
    {
        public event Action OnCommit;
        public event Action OnRollback;

        bool _disposed = false;

        private IDQTransaction _transaction;
        private WeakReference<IDatabaseManager> _managerRef;

        private bool _commitCalled;
        private bool _rollbackCalled;

        bool _checkForeignKeysBeforeCommit = false;
        int? _checkForeignKeysTableId = null;

        /// <summary>
        /// tableIdToCheck is used only if it is positive and a defined TableIndexes value.
        /// Otherwise null is passed to the check.
        /// </summary>
        public void EnableCheckForeignKeysBeforeCommit(bool enable, int? tableIdToCheck)
        {
            _checkForeignKeysBeforeCommit = enable;
            _checkForeignKeysTableId = tableIdToCheck;
        }

        public SQLiteManagedTransaction(IDQTransaction transaction, IDatabaseManager manager)
        {
            _transaction = transaction;
            _managerRef = new WeakReference<IDatabaseManager>(manager);
        }

        IDatabaseManager Manager
        {
            get
            {
                IDatabaseManager manager = null;
                if (!_managerRef.TryGetTarget(out manager))
                    return null;
                return manager;
            }
        }

        ~SQLiteManagedTransaction()
        {
            Dispose(false);
        }

        #region IDQTransaction Members

        public void Commit()
        {
            if (Manager != null)
            {
                // Order: manager commit, then the optional foreign-key check, then the inner
                // commit. If the check throws, the inner commit and OnCommit do not happen.
                Manager.Commit();
                if (_checkForeignKeysBeforeCommit)
                {
                    TableIndexes? tid = null;
                    if (_checkForeignKeysTableId != null
                        && _checkForeignKeysTableId.Value > 0
                        && Enum.IsDefined(typeof(TableIndexes), _checkForeignKeysTableId.Value))
                        tid = (TableIndexes)_checkForeignKeysTableId.Value;

                    Manager.ThrowIfForeignKeyConstraintFailed(tid);
                }
            }
            _transaction.Commit();
            _commitCalled = true;

            try {
                // Handler exceptions are swallowed, so a failing handler cannot make a finished
                // commit look failed.
                if (OnCommit != null)
                    OnCommit();
            } catch { }
        }

        public void Rollback()
        {
            // The next call to _transaction.Rollback() will throw an exception if any partial commits
            // happened during the transaction, because transactions can't be nested and a rollback only 
            // rolls back the current (nested) operation. We can work around this by checking if we're in 
            // a transaction when Manager.Commit does its thing, and only actually committing if we're at 
            // the top level. Then we can use _transaction.Rollback() here to roll back the complete 
            // operation. This works at least with SQLite and hopefully with Android, but not with FTM.
            if (Manager != null)
                Manager.Commit();

            _transaction.Rollback();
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
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called from the finalizer, this only drops references. The inner transaction and the
        /// handlers are touched only by an explicit Dispose.
        /// </summary>
        private void Dispose(bool disposeManaged)
        {
            if (!_disposed & disposeManaged)
            {
                try
                {
                    if (Manager != null)
                    {
                        Manager.Commit();
                    }
                }
                catch { }

                // Disposing without Commit or Rollback reports the transaction as rolled back.
                if (!_commitCalled && !_rollbackCalled)
                {
                    try {
                        if (OnRollback != null)
                            OnRollback();
                    } catch { }
                }

                _transaction.Dispose();
            }

            _transaction = null;
            _managerRef = null;

            _disposed = true;
        }

        #endregion
    }
}
