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
        /// Unlike the state provider, this method writes no journal entries. On failure, the
        /// message passed below names this method.
        /// </summary>
        public void DeleteItemsByOwner(long ownerId)
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                var commandText = "DELETE FROM " + TableName + " WHERE OwnerId = ?";

                using (var command = GetSQLiteCommand(commandText))
                {
                    command.Object.Parameters.Add(new SQLiteParameter { Value = ownerId });
                    command.Object.ExecuteNonQuery();
                }
            },
                exceptionDescription: nameof(SQLSyncWeblinkProvider) + "::" + nameof(DeleteItemsByOwner) + " has been failed");
        }
    }
}
