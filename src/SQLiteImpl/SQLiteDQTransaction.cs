/*
 * Wraps a SQLiteTransaction that is begun on the given connection as soon as the object is
 * constructed. Commit and Rollback finish that transaction and then raise OnCommit or OnRollback.
 * Dispose raises OnRollback if neither Commit nor Rollback has run, and then disposes the
 * underlying transaction.
 */
using System;
using System.Data.SQLite;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl
{
    public class SQLiteDQTransaction : IDQTransaction
    {
        public event Action OnCommit;
        public event Action OnRollback;

        private readonly SQLiteTransaction _transaction;
        private bool _commitCalled;
        private bool _rollbackCalled;

        public SQLiteDQTransaction(SQLiteConnection conn)
        {
            if (conn == null)
                throw new ArgumentNullException("conn");

            _transaction = conn.BeginTransaction();
        }

        #region IDQTransaction Members

        public void Commit()
        {
            if (_transaction != null)
                _transaction.Commit();
            // This flag is set only after the underlying commit returns. If the commit throws,
            // both flags stay false and Dispose will still raise OnRollback.
            _commitCalled = true;

            // Any exception a handler throws is caught and discarded, so it cannot surface from
            // Commit once the data is already committed.
            try {
                if (OnCommit != null)
                    OnCommit();
            } catch { }
        }

        public void Rollback()
        {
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
            if (!_commitCalled && !_rollbackCalled)
            {
                try {
                    if (OnRollback != null)
                        OnRollback();
                } catch { }
            }

            if (_transaction != null)
                _transaction.Dispose();
        }

        #endregion
    }
}
