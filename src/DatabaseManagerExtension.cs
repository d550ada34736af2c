/*
 * Runs DynamicFilterResultSetFixer on a connection obtained through the SQLite manager's database
 * queue. Foreign key enforcement is switched off during the fix and put back afterwards.
 */
using System;
using System.Data.SQLite;
using FTM.Data.DB.SQLite.Helpers;
using FTM.Data.DF.Properties;
using FTM.Data.DF.SQLiteImpl;

namespace FTM.Data.DF {
    public static class DatabaseManagerExtension {
        public static void FixDynamicFilterResultSet(this IDatabaseManager dbManager) {
            var mgr = dbManager as SQLiteDatabaseManager;
            var queue = mgr.DatabaseQueue;
            var action = new Action<SQLiteConnection>(conn => {
                var wasDFKeyEnabled = conn.IsForeignKeyConstraintsEnabled();
                conn.SetForeignKeyConstraintsEnabled(false);
                try {
                    DynamicFilterResultSetFixer.FixDynamicFilterResultSet(null, conn, Resources.DynamicFilterResultSetFixer);
                } finally {
                    conn.SetForeignKeyConstraintsEnabled(wasDFKeyEnabled ?? true);
                }
            });
            queue.ExecuteSync(action);
        }
    }
}
