using System.Data.SQLite;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Sync;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    internal class SQLSyncWeblinkProvider : SQLSyncProvider, ISyncWeblinkProvider
    {
        #region Constructors

        public SQLSyncWeblinkProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
            : base(dbQueue, journalProvider)
        {
        }
        #endregion

        public override string TableName
        {
            get { return "Sync_Weblink"; }
        }

        /// <summary>
        /// Deletes every web-link mapping for the owner, and an owner with no rows is a no-op.
        /// Each deleted row is journaled. On failure, the message passed below names this method.
        /// </summary>
        public void DeleteItemsByOwner(long ownerId)
        {
            ExecuteCommandSync(conn =>
            {
                DeleteItemByValuesInternalWithoutCheckParameters(new object[] { ownerId }, "DELETE FROM {0} WHERE OwnerId = ?", conn);
            },
                exceptionDescription: nameof(SQLSyncWeblinkProvider) + "::" + nameof(DeleteItemsByOwner) + " has been failed");
        }
    }
}
