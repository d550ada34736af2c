/*
 * A disposable transaction that commits or rolls back, with an event for each.
 */
using System;

namespace FTM.Data.DF.Utils
{
    public interface IDQTransaction : IDisposable
    {
        void Commit();

        void Rollback();

        event Action OnCommit;

        event Action OnRollback;
    }
}
