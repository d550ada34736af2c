/*
 * Checks and repairs the SQLite change journal held in the Journal and Versions tables.
 * ValidateAndFixJournal runs two passes in a fixed order. The first pass drops both tables unless
 * Versions holds exactly one row with usable values. The second pass, which returns at once if the
 * first dropped Journal, walks Journal in rowid order and copies the last valid Version and
 * InternalVersion into rows whose values are empty or out of order. If no row is valid at all, it
 * drops both tables instead. The two passes share no state beyond the connection and the tables
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Shared;

namespace FTM.Data.DF.Utils.DbAnalyzer
{
    public class JournalAnalyzer
    {
        /// <summary>
        /// Метод верификации и исправления состояния журнала изменений базы (журнала синхронизации).
        /// </summary>
        public static void ValidateAndFixJournal(SQLiteConnection conn)
        {
            // Удаляем журнал (таблицы) изменений, если журнал (таблицы) был создан сбойной версией TreeVault.

            #region Удаление незаполненных таблиц журнала

            VerifyTreeVaultJournalTables(conn);

            #endregion

            // Восстанавливаем журнал, заполняемый триггером для записей, у которых Version и InernalVersion - пустые.

            #region Восстановление заполнения таблицы журнала
            
            ValidateJournalRecords(conn);
            
            #endregion
        }

        /// <summary>
        /// Decides whether Journal and Versions are kept. They stay only when both exist and
        /// Versions holds a single row that passes the value checks below; in every other case both
        /// are dropped.
        /// </summary>
        private static void VerifyTreeVaultJournalTables(SQLiteConnection conn)
        {
            // Starts as true, so a missing table, a Versions row count other than one, or an empty
            // reader all lead to the drop.
            bool dropJournal = true;

            if (SQLiteHelpers.IsTableExist(conn, "Journal", false) &&
                SQLiteHelpers.IsTableExist(conn, "Versions", false))
            {
                long recordCount = conn.GetRecordsCount("Versions");
                if (1 == recordCount)
                {
                    using (SQLiteCommand cmdSelect = new SQLiteCommand(conn))
                    {
                        cmdSelect.CommandText = "SELECT Version, InternalVersion, SyncID, CloudSyncID, TreeVaultSyncID FROM Versions";
                        using (SQLiteDataReader reader = cmdSelect.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Reader indexes follow the SELECT list: 0 is Version, 1 is
                                // InternalVersion and 4 is TreeVaultSyncID. SyncID and CloudSyncID
                                // are selected but not read.
                                long? iver = IntegralUnboxing.ToNInt64(reader.GetValue(1));
                                string syncId = reader.GetStringOrNull(0);
                                string tsyncId = reader.GetStringOrNull(4);
                                // All three values must be present: a non-empty Version, an
                                // InternalVersion of at least 1, and a non-empty TreeVaultSyncID.
                                // For example, InternalVersion 0 or an empty TreeVaultSyncID
                                // leaves dropJournal true.
                                if ((null != iver) && (null != syncId) && (0 < syncId.Length) && (1 <= iver) && (null != tsyncId) && (0 < tsyncId.Length))
                                {
                                    dropJournal = false;
                                }
                            }
                        }
                    }
                }
            }

            // Both tables are dropped together. IF EXISTS lets the drop run when only one of them,
            // or neither, exists.
            if (dropJournal)
            {
                using (SQLiteCommand cmdDrop = new SQLiteCommand(conn))
                {
                    cmdDrop.CommandText = "DROP TABLE IF EXISTS Journal";
                    cmdDrop.ExecuteScalar();

                    cmdDrop.CommandText = "DROP TABLE IF EXISTS Versions";
                    cmdDrop.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Walks Journal in rowid order. A row counts as valid when its Version is non-empty and
        /// its InternalVersion is not below the last valid one. Each invalid row is given the last
        /// valid (Version, InternalVersion) pair seen before it, or, if none was seen yet, the
        /// first valid pair that follows it. Updates are gathered while reading and written only
        /// after the reader is closed.
        /// </summary>
        private static void ValidateJournalRecords(SQLiteConnection conn)
        {
            if (!SQLiteHelpers.IsTableExist(conn, "Journal", false))
            {
                return;
            }

            string lastVers = null;
            // Starting at 1 means an InternalVersion of 0, or a NULL read as 0, is invalid even
            // before any valid row has been seen.
            long lastIver = 1;
            Dictionary<long, (string vers, long iver)> updates = new Dictionary<long, (string vers, long iver)>();
            // Holds the rowids of invalid rows that come before the first valid row. They wait
            // here until that row supplies a pair for them.
            List<long> illegal = new List<long>();

            using (SQLiteCommand cmdSelect = new SQLiteCommand(conn))
            {
                cmdSelect.CommandText = "SELECT rowid, Version, InternalVersion FROM Journal ORDER BY rowid";
                using (SQLiteDataReader reader = cmdSelect.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string vers = reader.GetStringOrNull(1);
                        // A NULL InternalVersion becomes 0, so it always fails the lastIver test
                        // below.
                        long iver = IntegralUnboxing.FromDbToNInt64(reader.GetValue(2)) ?? 0;
                        // Example: rows (A,1), (empty,0), (B,3), (C,2). Row 2 gets (A,1) because
                        // its Version is empty. Row 4 gets (B,3) because 2 is below 3. Row 4 never
                        // becomes the last valid pair.
                        if ((null == vers) || (0 == vers.Length) || (lastIver > iver))
                        {
                            long rwid = IntegralUnboxing.ToInt64(reader.GetValue(0));
                            if (null != lastVers)
                            {
                                updates[rwid] = (lastVers, lastIver);
                            }
                            else
                            {
                                illegal.Add(rwid);
                            }
                        }
                        else
                        {
                            lastVers = vers;
                            lastIver = iver;
                            // Back-fills the leading invalid rows with the first valid pair. For
                            // example, (empty,0) followed by (A,2) gives the first row (A,2).
                            foreach (var rwid in illegal)
                            {
                                updates[rwid] = (lastVers, lastIver);
                            }

                            illegal.Clear();
                        }
                    }
                }
            }

            // Once a valid row has been seen, lastVers is non-null and no row is added to illegal
            // any more. So illegal can be non-empty here only when no row was valid at all, and
            // updates is then empty. An empty Journal changes nothing.
            if (0 < updates.Count)
            {
                using (SQLiteCommand cmdUpdate = new SQLiteCommand(conn))
                {
                    // One parameterised command is reused for every rowid; only the three
                    // parameter values change between executions.
                    cmdUpdate.CommandText = "UPDATE Journal SET Version=@v, InternalVersion=@iv WHERE rowid=@ri";
                    SQLiteParameter pvers = new SQLiteParameter("@v");
                    SQLiteParameter piver = new SQLiteParameter("@iv");
                    SQLiteParameter prwid = new SQLiteParameter("@ri");
                    cmdUpdate.Parameters.Add(pvers);
                    cmdUpdate.Parameters.Add(piver);
                    cmdUpdate.Parameters.Add(prwid);
                    foreach (var kvp in updates)
                    {
                        pvers.Value = kvp.Value.vers;
                        piver.Value = kvp.Value.iver;
                        prwid.Value = kvp.Key;
                        cmdUpdate.ExecuteNonQuery();
                    }
                }
            }
            else if (0 < illegal.Count)
            {
                // Needs to reset the journal.

                using (SQLiteCommand cmdDrop = new SQLiteCommand(conn))
                {
                    cmdDrop.CommandText = "DROP TABLE IF EXISTS Journal";
                    cmdDrop.ExecuteNonQuery();

                    cmdDrop.CommandText = "DROP TABLE IF EXISTS Versions";
                    cmdDrop.ExecuteNonQuery();
                }
            }
        }
    }
}
