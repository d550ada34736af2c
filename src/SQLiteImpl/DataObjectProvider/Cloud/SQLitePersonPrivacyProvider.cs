/*
 * Static helpers that create, fill, drop and probe the PersonPrivacy table and its triggers on a
 * given SQLite connection, running SQL scripts stored in resources. The create-and-fill path
 * creates the table before its triggers and only then runs the initial copy; dropping removes the
 * triggers before the table. Most helpers return without action on a null connection, but
 * FillTheTable and IsTableExist have no such check.
 */
using FTM.Data.DF.Properties;
using FTM.Data.DF.Utils;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Linq;
using FTM.Shared.CloudSerialization;
using FTM.Shared;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.Cloud {
   internal class SQLitePersonPrivacyProvider
    {

        public const string cTableName = "PersonPrivacy";
        
        

        public SQLitePersonPrivacyProvider(ISQLiteDatabaseManager databaseManager)
        {
        }

        

        /// <summary>
        /// Runs the table script and then the trigger script in one transaction, which commits only
        /// after both succeed; if either fails the transaction is disposed uncommitted.
        /// </summary>
        private static void CreateTableAndTriggers(SQLiteConnection conn)
        {
            
            if (conn == null)
                return;

            using (SQLiteTransaction transaction = conn.BeginTransaction())
            {
                
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Resources.PersonPrivacy_CreateTable;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = Resources.PersonPrivacy_CreateTriggers;
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }


        public static void CreateTable(SQLiteConnection conn)
        {
            if (conn == null)
                return;

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = Resources.PersonPrivacy_CreateTable;
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Expects the table to exist already; after creating the triggers it runs a plain query
        /// against PersonPrivacy.
        /// </summary>
        public static void CreateTriggers(SQLiteConnection conn)
        {
            if (conn == null)
                return;

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = Resources.PersonPrivacy_CreateTriggers;
                cmd.ExecuteNonQuery();

                cmd.CommandText = "select 1 from PersonPrivacy";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Triggers are dropped before the table, inside one transaction committed only after both
        /// statements succeed.
        /// </summary>
        public static void DropTableAndTriggers(SQLiteConnection conn)
        {
            if (conn == null)
                return;

            using (SQLiteTransaction transaction = conn.BeginTransaction())
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Resources.PersonPrivacy_DropTriggers;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = Resources.PersonPrivacy_DropTable;
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Creation runs before the initial copy script, and the outer transaction commits only
        /// after both return.
        /// </summary>
        public static void CreateAndFillTable(SQLiteConnection conn)
        {
            if (conn == null)
                return;

            using (SQLiteTransaction transaction = conn.BeginTransaction())
            {
                CreateTableAndTriggers(conn);
                FillTheTable(conn);

                transaction.Commit();
            }
        }

        public static void FillTheTable(SQLiteConnection conn)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = Resources.PersonPrivacy_InitialCopy;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Delegates to the connection's IsTableExist extension with the table name.
        /// </summary>
        public static bool IsTableExist(SQLiteConnection conn)
        {
            return conn.IsTableExist(cTableName);
        }
    }
}
