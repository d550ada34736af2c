/*
 * Creates the AWNodeMedia table when it is missing, so that each media row links a file name to a
 * row of the AWNode table through NodeID. The constructor calls EnsureCreated, which runs the
 * static CreateTable on a connection from the base class's synchronous command runner. CreateTable
 * can also be called directly with any open connection.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteAWNodeMediaProvider
        : SQLiteDataObjectProvider,
          IAWNodeMediaProvider
    {
        /// <summary>
        /// The static copy lets the static CreateTable name the table without an instance, so it
        /// must keep the same value as TableName.
        /// </summary>
        public static string sTableName { get { return "AWNodeMedia"; } }
        public override string TableName { get { return "AWNodeMedia"; } }

        /// <summary>
        /// AW node media rows carry no sync version column.
        /// </summary>
        protected override bool HasSyncVersionColumn
        {
            get
            {
                return false;
            }
        }

        public SQLiteAWNodeMediaProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            // The schema is ensured on construction, so queries made through this provider find
            // the table.
            EnsureCreated();
        }

        public void EnsureCreated()
        {
            ExecuteCommandSync((conn) =>
            {
                // A null connection creates nothing and raises no error.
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

            // Because of this existence check, repeated calls do nothing, and an existing table is
            // left as it is even if its columns differ.
            bool tableExist = SQLiteHelpers.IsTableExist(conn, sTableName, throwExceptionIfNotExist: false);
            if (false == tableExist)
            {
                using (var command = conn.CreateCommand())
                {
                    // strftime('%s','now') stores Unix seconds even though the columns are
                    // declared DATETIME. The deferred foreign key is checked at commit, so within
                    // one transaction a media row may be inserted before its node.
                    command.CommandText =
                      $@"CREATE TABLE {sTableName} (" +
                           $@"ID INTEGER PRIMARY KEY AUTOINCREMENT," +
                           $@"NodeID INTEGER NOT NULL," +
                           $@"FileName TEXT NOT NULL," +
                           "CreateDate DATETIME NOT NULL DEFAULT (strftime('%s', 'now'))," +
                           "UpdateDate DATETIME NOT NULL DEFAULT (strftime('%s', 'now'))," +
                           "CONSTRAINT FK_AWNode_ID FOREIGN KEY (NodeID) REFERENCES AWNode(ID) DEFERRABLE INITIALLY DEFERRED); ";

                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
