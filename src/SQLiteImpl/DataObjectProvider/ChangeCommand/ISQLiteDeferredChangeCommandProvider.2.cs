/*
 * Declares a change command provider that holds commands per table index and object id until they
 * are committed or deleted for that object. It also offers transaction commit and rollback. One
 * commit overload takes a flag for an expected transaction failure.
 */
using System.Data.SQLite;

using FTM.Data.DF.SQLiteImpl.DataObjects.Dynamic;
using FTM.Data.DF.Query;
using FTM.Shared.Commands;
using FTM.Data.DF.DataObjectProvider;
using FTM.Shared;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.ChangeCommand
{
  public interface ISQLiteDeferredChangeCommandProvider : ISQLiteChangeCommandProvider, IChangeCommandProvider, IDetailedMicroCommandInfoProvider
  {
    void CommitCommandsForObject(int tableIndex, long objectId);
    void CommitCommandsForObject(int tableIndex, long objectId, bool expectTransactionFail);

    void DeleteCommandsForObject(int tableIndex, long objectId);
    
    void TransactionCommit();
    void TransactionRollback();
  }
}
