using FTM.Data.DF.DataObjectProvider;
using FTM.Shared.Commands;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.ChangeCommand
{
    /// <summary>
    /// Works per object, keyed by table index and object ID. TransactionCommit and
    /// TransactionRollback end the pending work.
    /// </summary>
    public interface ISQLiteDeferredChangeCommandProvider : ISQLiteChangeCommandProvider, IChangeCommandProvider, IDetailedMicroCommandInfoProvider
    {
        /// <summary>
        /// make sure that given data object will be written to DataObject table. It will merge of old values wih new changedValues collection
        /// </summary>
        void CommitCommandsForObject(int tableIndex, long objectId);
        /// <summary>
        /// make sure that given data object will be written to DataObject table. It will merge of old values wih new changedValues collection
        /// </summary>
        void CommitCommandsForObject(int tableIndex, long objectId, bool expectTransactionFail);
        /// <summary>
        /// Drops the pending commands for one object instead of committing them.
        /// </summary>
        void DeleteCommandsForObject(int tableIndex, long objectId);

        void TransactionCommit();
        void TransactionRollback();
    }
}
