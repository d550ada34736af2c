using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using Resources = FTM.Data.DF.Properties.Resources;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Provider for the ContactDetail table: the person data of a contact (Contact.ContactDetailID).
    /// </summary>
    internal class SQLiteContactDetailProvider : SQLiteDataObjectProvider, IContactDetailProvider
    {
        public static readonly string sTableName = "ContactDetail";

        public override string TableName => sTableName;

        public SQLiteContactDetailProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            // Like the contact provider, both tables are created when missing, since the queries
            // here join Contact.
            ExecuteCommandSync(conn =>
            {
                SQLiteContactProvider.CreateTable(conn);
                CreateTable(conn);
            });
        }

        /// <summary>
        /// Runs ContactDetail_CreateTable when the table is missing.
        /// </summary>
        internal static void CreateTable(SQLiteConnection conn)
        {
            if (conn == null)
                return;

            if (!SQLiteHelpers.IsTableExist(conn, sTableName, false))
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = Resources.ContactDetail_CreateTable;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Details that no Contact row (invitation source) refers to.
        /// </summary>
        public IList<long> GetIDsWithoutSources()
        {
            return GetObjectsIDsByFilter($"NOT EXISTS (SELECT 1 FROM {SQLiteContactProvider.sTableName} c WHERE c.ContactDetailID = {TableName}.ID)");
        }

        public IList<long> GetContactIdsWithThumbnails()
        {
            return GetObjectsIDsByFilter("LENGTH(Thumbnail) > 0");
        }

        public IList<long> GetAllIDs()
        {
            return GetObjectsIDsByFilter(null);
        }
    }
}
