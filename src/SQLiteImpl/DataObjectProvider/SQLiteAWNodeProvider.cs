/*
 * Creates the AWNode table when it is missing, so that each node can point to a parent node, an
 * optional media file and text columns for type, active children and payload. The constructor
 * calls EnsureCreated, which hands a connection from the base class's synchronous runner to the
 * static CreateTable. That method does nothing if the connection is null or the table already
 * exists.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteAWNodeProvider
        : SQLiteDataObjectProvider, 
          IAWNodeProvider
    {
        /// <summary>
        /// The static name serves the static CreateTable and must match TableName.
        /// </summary>
        public static string sTableName { get { return "AWNode"; } }
        public override string TableName { get { return "AWNode"; } }

        /// <summary>
        /// AW node rows carry no sync version column.
        /// </summary>
        protected override bool HasSyncVersionColumn
        {
            get
            {
                return false;
            }
        }

        public SQLiteAWNodeProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            // The table is created on construction, before any query runs through this provider.
            EnsureCreated();
        }

        public void EnsureCreated()
        {
            ExecuteCommandSync((conn) =>
            {
                // With no connection, the table is not created and no error is raised.
                if (conn is null)
                {
                    return;
                }
                CreateTable(conn);
            });

        }
        internal static void CreateTable(SQLiteConnection conn)
        {
            if (conn is null)
            {
                return;
            }

            // Because of this check, an existing table is kept unchanged even if its columns
            // differ from those below.
            bool tableExist = SQLiteHelpers.IsTableExist(conn, sTableName, throwExceptionIfNotExist: false);
            if (false == tableExist)
            {
                using (var command = conn.CreateCommand())
                {
                    // ParentID has no foreign key, so the database does not check that parent IDs
                    // exist. MediaFileID references MediaFile, checked at commit because the key
                    // is deferred. The date defaults store Unix seconds.
                    command.CommandText =
                      $@"CREATE TABLE {sTableName} (" +
                           $@"ID INTEGER PRIMARY KEY AUTOINCREMENT," +
                           $@"ParentID INTEGER NULL," +
                           $@"MediaFileID INTEGER NULL," +
                           $@"ObjectType TEXT NULL," +
                           $@"ActiveChildren TEXT NULL," +
                           $@"Payload TEXT NULL," +
                           "CreateDate DATETIME NOT NULL DEFAULT (strftime('%s', 'now'))," +
                           "UpdateDate DATETIME NOT NULL DEFAULT (strftime('%s', 'now'))," +
                           "CONSTRAINT FK_MediaFile_ID FOREIGN KEY (MediaFileID) REFERENCES MediaFile(ID) DEFERRABLE INITIALLY DEFERRED);";


                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
