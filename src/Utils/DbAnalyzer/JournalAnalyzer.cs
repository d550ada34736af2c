/*
 * Checks the Journal and Versions tables, then repairs the Journal rows or drops both tables.
 * ValidateAndFixJournal runs two steps in order. The first step keeps the tables only if Versions
 * holds exactly one row that passes its checks. The second step gives each Journal row that has no
 * version, or whose InternalVersion is below the last good one, the values of the previous good
 * row. If no row can be repaired because no good row exists, both tables are dropped.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Shared;

namespace FTM.Data.DF.Utils.DbAnalyzer
{
    public class JournalAnalyzer
    {
        public static void ValidateAndFixJournal(SQLiteConnection conn)
        {
            VerifyTreeVaultJournalTables(conn);
            ValidateJournalRecords(conn);
        }

        private static void VerifyTreeVaultJournalTables(SQLiteConnection conn)
        {
            // The default is to drop both tables. Only a single valid Versions row clears this
            // flag.
            var removeVersionAndVersionTabels = true;
            if (SQLiteHelpers.IsTableExist(conn, "Journal", false) && SQLiteHelpers.IsTableExist(conn, "Versions", false))
            {
                var recordsCount = conn.GetRecordsCount("Versions");
                // Zero or several Versions rows also lead to both tables being dropped.
                if (recordsCount == 1)
                {
                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = $"SELECT Version, InternalVersion, SyncID, CloudSyncID, TreeVaultSyncID FROM Versions";
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                var internalVersion = reader.GetValue(1).ToNInt64();
                                // Column 0 (Version) and column 4 (TreeVaultSyncID) are the two
                                // strings checked below, along with column 1 (InternalVersion).
                                var sTreeVaultSyncId = reader.GetStringOrNull(0);
                                var version = reader.GetStringOrNull(4);
                                if (internalVersion.HasValue && sTreeVaultSyncId != null && version != null)
                                {
                                    const int minInternalVersion = 1;
                                    // Both strings must be non-empty and InternalVersion must be
                                    // at least 1. For example, an InternalVersion of 0 drops both
                                    // tables.
                                    if (sTreeVaultSyncId.Length > 0 && minInternalVersion <= internalVersion && version.Length > 0)
                                        removeVersionAndVersionTabels = false;
                                }
                            }
                        }
                    }
                }
            }

            if (removeVersionAndVersionTabels)
            {
                using (var command = new SQLiteCommand(conn))
                {
                    command.CommandText = "DROP TABLE IF EXISTS Journal";
                    command.ExecuteScalar();

                    command.CommandText = "DROP TABLE IF EXISTS Versions";
                    command.ExecuteScalar();
                }
            }
        }

        private static void ValidateJournalRecords(SQLiteConnection conn)
        {
            if (!SQLiteHelpers.IsTableExist(conn, "Journal", false))
                return;

            string lastVersion = null;
            // This starts at 1, so an InternalVersion of 0 or NULL counts as invalid even when the
            // row has a version string.
            long lastInternalVersion = 1;

            // recordsID maps a rowid to the (version, internalVersion) pair to write back.
            // unverifiedRecordsID holds invalid rows seen before any valid row.
            var recordsID = new Dictionary<long, (string version, long internalVersion)>();
            var unverifiedRecordsID = new List<long>();

            using (var command = new SQLiteCommand(conn))
            {
                command.CommandText = $"SELECT rowid, Version, InternalVersion FROM Journal ORDER BY rowid";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var version = reader.GetStringOrNull(1);
                        var internalVersion = reader.GetValue(2).FromDbToNInt64() ?? 0;
                        // For example, take the rows (1,'a',3), (2,'',0), (3,'b',2) and (4,'c',5).
                        // Row 2 is empty and row 3 has 2 < 3, so both get ('a',3). Row 4 then
                        // becomes the new baseline.
                        if (version == null || version.Length == 0 || lastInternalVersion > internalVersion)
                        {
                            var id = reader.GetValue(0).ToInt64();
                            // No valid row has been seen yet, so the row waits until one appears.
                            if (lastVersion == null)
                                unverifiedRecordsID.Add(id);
                            else
                                recordsID[id] = (lastVersion, lastInternalVersion);
                        }
                        else
                        {
                            lastVersion = version;
                            lastInternalVersion = internalVersion;
                            // Rows that came before the first valid row take its values. This is
                            // the only case where a later row fills in an earlier one.
                            foreach (var record in unverifiedRecordsID)
                            {
                                recordsID[record] = (lastVersion, lastInternalVersion);
                            }
                            unverifiedRecordsID.Clear();
                        }
                    }
                }
            }

            // One UPDATE statement reuses its three parameters, once for each repaired row.
            if (recordsID.Count > 0)
            {
                using (var command = new SQLiteCommand(conn))
                {
                    command.CommandText =
                        "UPDATE Journal SET Version=@v, InternalVersion=@iv WHERE rowid=@ri";

                    var vParameter = new SQLiteParameter("@v");
                    var ivParameter = new SQLiteParameter("@iv");
                    var riParameter = new SQLiteParameter("@ri");
                    command.Parameters.Add(vParameter);
                    command.Parameters.Add(ivParameter);
                    command.Parameters.Add(riParameter);

                    foreach (var record in recordsID)
                    {
                        vParameter.Value = record.Value.version;
                        ivParameter.Value = record.Value.internalVersion;
                        riParameter.Value = record.Key;
                        command.ExecuteNonQuery();
                    }
                }
            }
            else if (unverifiedRecordsID.Count > 0)
            {
                // Reached only when the table had rows but none was valid, so there is nothing to
                // copy and both tables are dropped.
                using (var command = new SQLiteCommand(conn))
                {
                    command.CommandText = $"DROP TABLE IF EXISTS Journal";
                    command.ExecuteNonQuery();

                    command.CommandText = "DROP TABLE IF EXISTS Versions";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
