/*
 * Keeps one tree's sync state in the Sync_State table, where rows with Id > 0 hold the current
 * state and a row with Id = -1 holds a restore copy. Each public method runs its SQL inside
 * ExecuteCommandSync. When the journal is allowed, each method also records the affected row ids
 * with AddOperationToJournal, collecting those ids before the change so that deleted or re-keyed
 * rows can still be named. The last state read by GetState is kept in _currentState, and every
 * writing method clears it first so the next GetState reads the table again. ClearMappings empties
 * every table whose name starts with Sync_, and that includes this one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    /// <summary>
    /// Rows are read and written positionally: the INSERT and UPDATE column lists and ParseReader's
    /// ordinals 1 to 16 must stay in the same order as the table's columns.
    /// </summary>
    internal class SQLSyncStateProvider : SQLSyncProvider, ISyncStateProvider
    {
        #region Fields

        /// <summary>
        /// Cached result of GetState for the Id &gt; 0 row; it is null until GetState has run, and
        /// each method that changes the table resets it to null before touching the table.
        /// </summary>
        private State _currentState;

        #endregion

        #region Constructor

        public SQLSyncStateProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
            : base(dbQueue, journalProvider)
        {
        }

        #endregion

        public override string TableName
        {
            get { return "Sync_State"; }
        }

        #region Public methods

        public void AddState(State state)
        {
            // A null state would fail on the first parameter read, so it is rejected before the
            // cache is cleared or any SQL runs.
            if (state == null) throw new ArgumentNullException("state");

            // The cache is cleared before the insert, so a later GetState returns the inserted row
            // rather than an older copy.
            _currentState = null;
            ExecuteCommandSync(conn =>
            {
                // With no connection the action returns at once, so nothing is inserted and
                // nothing is journaled.
                if (conn == null)
                    return;

                // The table name is repeated as a literal because a const string cannot use the
                // TableName property; renaming the table means changing both.
                const string commandText =
                    "INSERT INTO " + "Sync_State" +
                    " (FileId, FtmId, TreeId,TreeName, TreeRights, LocaleId, TreeModified, SyncStatus, SyncType, SyncStart, SyncEnd, LastSync, ErrorCode, ErrorMessage, IsSyncing, HintsSyncState )" +
                    "VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                // The journal needs the new row's id, so last_insert_rowid() is appended as a
                // second statement only when journaling is on. ExecuteScalar then returns that id
                // as the first column of the first row produced.
                var isJournalAllowed = IsJournalAllowed();
                var commandTextWithIdRetrieving = commandText +
                                                  (isJournalAllowed
                                                      ? ";select last_insert_rowid()"
                                                      : string.Empty);

                // The sixteen "?" placeholders are bound by position, so these Add calls must
                // follow the column list above exactly; swapping two lines would store values in
                // the wrong columns.
                using (var command = GetSQLiteCommand(commandTextWithIdRetrieving))
                {
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.FileId });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.FtmId });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.TreeId });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.TreeName });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.TreeRights });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.LocaleId });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.TreeModified });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.SyncStatus });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.SyncType });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.SyncStart });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.SyncEnd });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.LastSync });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.ErrorCode });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.ErrorMessage });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.IsSyncing });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.HintsSyncState });

                    // Without the appended select, the scalar result is not used; with it, the
                    // result holds the new row id.
                    var result = command.Object.ExecuteScalar();

                    if (isJournalAllowed)
                    {
                        var id = result.ToInt64();

                        // "ID" carries the raw scalar value while the journal call gets the
                        // converted long id; the other keys repeat the inserted column values.
                        var journalParams = new Dictionary<string, object>
                        {
                            { "ID", result },
                            { "FileId", state.FileId },
                            { "FtmId", state .FtmId},
                            { "TreeId", state.TreeId },
                            { "TreeName", state.TreeName },
                            { "TreeRights", state.TreeRights },
                            { "LocaleId", state.LocaleId },
                            { "TreeModified", state.TreeModified },
                            { "SyncStatus", state.SyncStatus },
                            { "SyncType", state.SyncType },
                            { "SyncStart", state.SyncStart },
                            { "SyncEnd", state.SyncEnd },
                            { "LastSync", state.LastSync },
                            { "ErrorCode", state.ErrorCode },
                            { "ErrorMessage", state.ErrorMessage },
                            { "IsSyncing", state.IsSyncing },
                            { "HintsSyncState", state.HintsSyncState }
                        };

                        AddOperationToJournal(OperationType.Insert, id, journalParams);
                    }
                }
            });
        }

        /// The method takes Sync_State from records with Id > 0, or the restore entry (Id = -1)
        public State GetState(bool getRestoreEntry = false)
        {
            // Only the current-state query uses the cache; asking for the restore entry always
            // queries the table.
            if (!getRestoreEntry && _currentState != null)
                return _currentState;

            State getResult = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // Id > 0 selects the current state and Id = -1 selects the restore copy, so the
                // two never mix in one result.
                var commandText = getRestoreEntry ? $"SELECT * FROM {TableName} WHERE Id = -1" : $"SELECT * FROM {TableName} WHERE Id > 0";

                using (var command = GetSQLiteCommand(commandText))
                using (var reader = command.Object.ExecuteReader())
                {
                    // Only the first returned row is parsed, so if several rows have Id > 0 the
                    // rest are ignored here; an empty table leaves getResult null.
                    if (reader.Read())
                    {
                        getResult = ParseReader(reader);
                    }
                }
            });

            // A null result is stored too, so a missing record is looked up again on the next
            // call. The restore copy is not cached.
            if (!getRestoreEntry)
                _currentState = getResult;

            return getResult;
        }

        /// The method should update Sync_State with Id > 0
        public void UpdateState(State state)
        {
            if (state == null) throw new ArgumentNullException("state");

            // The cache is cleared before the update so the next GetState reads the new values
            // from the table.
            _currentState = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // Ids are collected before the UPDATE so that each row it changes can be journaled
                // afterwards with its own id.
                var journalIdList = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                {
                    journalIdList = EnumerateIdsByQuery("SELECT Id FROM " + TableName + " WHERE Id > 0").ToList();
                }

                // The WHERE clause applies the same values to every row with Id > 0 and leaves the
                // restore entry (Id = -1) unchanged. If no such row exists, nothing is written and
                // nothing is journaled.
                const string commandText =
                    "UPDATE " + "Sync_State" +
                    " SET FileId = ?, FtmId = ?, TreeId = ?,TreeName = ?, TreeRights = ?, LocaleId = ?, TreeModified = ?, SyncStatus = ?, SyncType = ?, SyncStart = ?, SyncEnd = ?, LastSync = ?, ErrorCode = ?, ErrorMessage = ?, IsSyncing = ?, HintsSyncState = ? " +
                    "WHERE Id > 0";

                using (var command = GetSQLiteCommand(commandText))
                {
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.FileId });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.FtmId });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.TreeId });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.TreeName });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.TreeRights });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.LocaleId });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.TreeModified });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.SyncStatus });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.SyncType });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.SyncStart });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.SyncEnd });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.LastSync });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.ErrorCode });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.ErrorMessage });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.IsSyncing });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = state.HintsSyncState });

                    command.Object.ExecuteNonQuery();
                }

                if (IsJournalAllowed())
                {
                    // Unlike AddState, this dictionary has no "ID" key, because each journal entry
                    // gets its row id as a separate argument.
                    var dataDict = new Dictionary<string, object>
                    {
                        { "FileId", state.FileId },
                        { "FtmId", state .FtmId},
                        { "TreeId", state.TreeId },
                        { "TreeName", state.TreeName },
                        { "TreeRights", state.TreeRights },
                        { "LocaleId", state.LocaleId },
                        { "TreeModified", state.TreeModified },
                        { "SyncStatus", state.SyncStatus },
                        { "SyncType", state.SyncType },
                        { "SyncStart", state.SyncStart },
                        { "SyncEnd", state.SyncEnd },
                        { "LastSync", state.LastSync },
                        { "ErrorCode", state.ErrorCode },
                        { "ErrorMessage", state.ErrorMessage },
                        { "IsSyncing", state.IsSyncing },
                        { "HintsSyncState", state.HintsSyncState }
                    };
                    foreach (var id in journalIdList)
                    {
                        AddOperationToJournal(OperationType.Update, id, dataDict);
                    }
                }
            });
        }

        public Guid? GetFtmId()
        {
            // Guid.Empty is the "not found" marker: it stays as it is when there is no row, when
            // the value is DBNull or when it cannot be parsed.
            var id = Guid.Empty;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                var commandText = "SELECT FtmId FROM " + TableName +
                                  " WHERE Id > 0";

                using (var command = GetSQLiteCommand(commandText))
                {
                    // ExecuteScalar returns the FtmId of the first Id > 0 row, or null when no
                    // such row exists.
                    var result = command.Object.ExecuteScalar();

                    if (result != null && !DBNull.Value.Equals(result))
                    {
                        Guid.TryParse(result.ToString(), out id);
                    }
                }
            });

            // For example, a stored all-zero GUID parses to Guid.Empty and comes back as null, the
            // same as a missing row.
            return id != Guid.Empty ? id : default(Guid?);
        }

        public void DeleteState()
        {
            // The cache is cleared first so that, after the rows are gone, GetState queries the
            // table instead of returning the deleted state.
            _currentState = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // The ids have to be read before the DELETE, because once the rows are removed
                // they can no longer be queried for journaling.
                var journalIdList = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                {
                    journalIdList = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " WHERE Id > 0").ToList();
                }

                // Only current-state rows are removed; a restore entry with Id = -1 remains for
                // GetState(true).
                var commandText =
                    "DELETE FROM " + TableName + " WHERE Id > 0";

                using (var command = GetSQLiteCommand(commandText))
                {
                    command.Object.ExecuteNonQuery();
                }

                if (IsJournalAllowed())
                {
                    foreach (var id in journalIdList)
                    {
                        AddOperationToJournal(OperationType.Delete, id);
                    }
                }
            });
        }

        public void ResetSyncState()
        {
            _currentState = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                var journalIdList = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                {
                    journalIdList = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " WHERE Id > 0").ToList();
                }

                // Only the IsSyncing flag changes, so the other sync fields of the Id > 0 rows
                // keep their values.
                var commandText =
                    "UPDATE " + TableName +
                    " SET IsSyncing = ? WHERE Id > 0";

                using (var command = GetSQLiteCommand(commandText))
                {
                    command.Object.Parameters.Add(new SQLiteParameter { Value = false });
                    command.Object.ExecuteNonQuery();
                }

                if (IsJournalAllowed())
                {
                    // The journal records only the changed column, set to false for every affected
                    // row id.
                    var dataDict = new Dictionary<string, object>
                    {
                        { "IsSyncing", false }
                    };
                    foreach (var id in journalIdList)
                    {
                        AddOperationToJournal(OperationType.Update, id, dataDict);
                    }
                }
            });
        }

        public bool Exists()
        {
            // Count stays 0 when there is no connection or no result, so Exists returns false in
            // those cases.
            int count = 0;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // The restore entry is not counted, so a table holding only the Id = -1 row
                // reports false.
                var commandText = "SELECT COUNT(*) FROM " + TableName + " WHERE Id > 0";

                using (var command = GetSQLiteCommand(commandText))
                {
                    var result = command.Object.ExecuteScalar();

                    if (result != null && !DBNull.Value.Equals(result))
                    {
                        count = result.ToInt32();
                    }
                }
            });

            return count > 0;
        }

        /// Sets file id and ftm id for restore entry in Sync_State (Id = -1) and removes initial entry from Sync_State
        public bool UpdateForSyncFilesRestore(Guid newFtmId)
        {
            // Clearing the cache matters because this method turns the current row into the
            // restore entry, after which GetState must no longer return it.
            _currentState = null;

            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                        return;

                    // Step one removes any earlier restore entry (Id = -1), so the re-keyed row
                    // below does not sit beside an older Id = -1 row.
                    var initialJournalIdList = Enumerable.Empty<long>();
                    if (IsJournalAllowed())
                    {
                        initialJournalIdList = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " where Id = -1").ToList();
                    }

                    var initialEntryRevomeCommandText = "delete from " + TableName + " where Id = -1;";

                    using (var command = GetSQLiteCommand(initialEntryRevomeCommandText))
                    {
                        command.Object.ExecuteNonQuery();
                    }

                    if (IsJournalAllowed())
                    {
                        foreach (var id in initialJournalIdList)
                        {
                            AddOperationToJournal(OperationType.Delete, id);
                        }
                    }

                    // Step two reads the current state; if no Id > 0 row exists, the rest is
                    // skipped and only the old restore entry has been deleted.
                    var restoreEntryReadCommandText = "select * from " + TableName + " where Id > 0;";

                    using (var command = GetSQLiteCommand(restoreEntryReadCommandText))
                    using (var reader = command.Object.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows && reader.Read())
                        {
                            var lastSyncTimestamp = reader.GetDateTime(12);

                            // The reader is closed before the UPDATE runs, so the read has ended
                            // before the same table is rewritten on this connection.
                            reader.Close();

                            var restoreJournalIdList = Enumerable.Empty<long>();
                            if (IsJournalAllowed())
                            {
                                // These ids are read from every row before re-keying, because
                                // after the UPDATE they all carry Id = -1 and the old ids are
                                // lost.
                                restoreJournalIdList = EnumerateIdsByQuery("SELECT ID FROM " + TableName).ToList();
                            }

                            // This UPDATE has no WHERE clause, so every remaining row is given Id
                            // = -1 and the new FtmId. Its FileId and other columns are kept.
                            var restoreEntryChangeCommandText = "update " + TableName + " set Id = -1, FtmId = ?";

                            using (var innerCommand = GetSQLiteCommand(restoreEntryChangeCommandText))
                            {
                                innerCommand.Object.Parameters.Add(new SQLiteParameter { Value = newFtmId });
                                innerCommand.Object.ExecuteNonQuery();
                            }

                            if (IsJournalAllowed())
                            {
                                // Each journal entry records the new key -1 and the new FtmId
                                // against the row's old id.
                                var dataDict = new Dictionary<string, object>
                                {
                                    { "ID", -1 },
                                    { "FtmId", newFtmId },
                                };
                                foreach (var id in restoreJournalIdList)
                                {
                                    AddOperationToJournal(OperationType.Update, id, dataDict);
                                }
                            }
                        }
                    }
                });

                // True means the work ran without throwing; it is also returned when there was no
                // connection or no current row.
                return true;
            }
            catch (Exception)
            {
                // Any exception raised from inside ExecuteCommandSync ends here, and the caller
                // only sees false.
                return false;
            }
        }

        /// Removes a restore entry from Sync_State (Id = -1)
        public bool RemoveRestoreStateEntry()
        {
            // The current state is not touched here, but the cache is still cleared so the next
            // GetState reads the table again.
            _currentState = null;

            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                        return;

                    var initialJournalIdList = Enumerable.Empty<long>();
                    if (IsJournalAllowed())
                    {
                        initialJournalIdList = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " where Id = -1").ToList();
                    }

                    var deleteCommandText = "delete from " + TableName + " where Id = -1;";

                    using (var command = GetSQLiteCommand(deleteCommandText))
                    {
                        command.Object.ExecuteNonQuery();
                    }

                    if (IsJournalAllowed())
                    {
                        foreach (var id in initialJournalIdList)
                        {
                            AddOperationToJournal(OperationType.Delete, id);
                        }
                    }
                });

                // As in UpdateForSyncFilesRestore, true is also returned when no restore entry
                // existed or no connection was available.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ClearMappings()
        {
            _currentState = null;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // The names are all read first and the reader is disposed before any DELETE runs
                // on the same connection.
                var mappingsTableNames = new List<string>();
                // '$' escapes the underscore so it matches a literal "_" rather than any single
                // character. This picks up Sync_State and Sync_Weblink as well as the other
                // mapping tables.
                const string readCommandText = "SELECT name FROM sqlite_master WHERE type='table' and name LIKE 'Sync$_%' ESCAPE '$'";
                using (var command = GetSQLiteCommand(readCommandText))
                using (var reader = command.Object.ExecuteReader())
                {
                    // The do/while adds every returned name after the first successful Read; with
                    // no matching tables the list stays empty.
                    if (reader.Read())
                    {
                        do
                        {
                            mappingsTableNames.Add(reader.GetString(0));
                        } while (reader.Read());
                    }
                }

                var personMappingTable = string.Empty;

                // Tables are cleared in the order sqlite_master returns them, except the person
                // table, which is only remembered here and cleared after the loop. For example,
                // Sync_Person, Sync_State and Sync_Weblink give Sync_State, then Sync_Weblink,
                // then Sync_Person.
                foreach (var table in mappingsTableNames)
                {
                    //We should not sync out Sync_Person, because sending out Person meta mapping for record with Id = -1 is prohibited
                    if (table.ToLowerInvariant().Equals("sync_person"))
                    {
                        // The comparison ignores case, so a table listed as SYNC_PERSON is also
                        // held back until the end.
                        personMappingTable = table;
                        continue;
                    }

                    var journalIdList = Enumerable.Empty<long>();
                    // Journaling is checked per table, so some tables may be cleared with a
                    // journal entry for each row and others without any entry.
                    if (IsJournalAllowed(table))
                    {
                        journalIdList = EnumerateIdsByQuery("SELECT ID FROM " + table).ToList();
                    }

                    // The name comes from sqlite_master and is placed in single quotes, which
                    // SQLite accepts as an identifier in this position.
                    var deleteCommandText = "Delete from '" + table + "';";
                    using (var command = GetSQLiteCommand(deleteCommandText))
                    {
                        command.Object.ExecuteNonQuery();
                    }

                    if (IsJournalAllowed(table))
                    {
                        foreach (var id in journalIdList)
                        {
                            AddOperationToJournal(table, OperationType.Delete, id);
                        }
                    }
                }

                // The person table is emptied in the same way as the others, only last; if there
                // is no such table, this block is skipped.
                if (!string.IsNullOrEmpty(personMappingTable))
                {
                    var journalIdList = Enumerable.Empty<long>();
                    if (IsJournalAllowed(personMappingTable))
                    {
                        journalIdList = EnumerateIdsByQuery("SELECT ID FROM " + personMappingTable).ToList();
                    }

                    var deleteCommandText = "Delete from '" + personMappingTable + "';";
                    using (var command = GetSQLiteCommand(deleteCommandText))
                    {
                        command.Object.ExecuteNonQuery();
                    }

                    if (IsJournalAllowed(personMappingTable))
                    {
                        foreach (var id in journalIdList)
                        {
                            AddOperationToJournal(personMappingTable, OperationType.Delete, id);
                        }
                    }
                }
            });
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Ordinal 0 is Id and is not read. Ordinals 1 to 16 follow the column order used in
        /// AddState, so a column added in the middle would shift every later field.
        /// </summary>
        private State ParseReader(SQLiteDataReader reader)
        {
            return new State
            {
                FileId = reader.GetGuidOrCreateNew(1),
                FtmId = reader.GetGuidOrCreateNew(2),
                TreeId = reader.GetInt32(3),
                TreeName = reader.GetStringOrNull(4),
                TreeRights = reader.GetInt32(5),
                LocaleId = reader.GetInt32(6),
                TreeModified = reader.GetDateTime(7),
                SyncStatus = reader.GetInt32(8),
                SyncType = reader.GetInt32(9),
                SyncStart = reader.GetDateTime(10),
                SyncEnd = reader.GetDateTime(11),
                LastSync = reader.GetDateTime(12),
                ErrorCode = reader.GetInt32(13),
                ErrorMessage = reader.GetStringOrNull(14),
                IsSyncing = reader.GetBoolean(15),
                HintsSyncState = reader.GetInt32(16),
            };
        }
        #endregion
    }
}
