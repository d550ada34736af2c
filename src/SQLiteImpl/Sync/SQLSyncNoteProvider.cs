/*
 * Keeps the note rows of the Sync_Note table, where each row pairs an FtmId with an AmtId and is
 * keyed by owner id, owner type and a research-note flag. Every public method runs its SQL as a
 * lambda passed to the base class's ExecuteCommandSync, which wraps failures in
 * DataIsNotAvailableException. A null connection makes the lambda return without touching the
 * table. Writes that change rows first collect the affected row IDs when the journal is allowed,
 * then run the statement, then record one journal operation per collected ID. Flags are stored as
 * 1 or 0, and dates are clamped by VerifyDates before insert.
 */
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    /// <summary>
    /// Binds the base sync provider to one table through TableName, which all inherited queries and
    /// journal entries use.
    /// </summary>
    class SQLSyncNoteProvider : SQLSyncProvider, ISyncNoteProvider
    {
        public SQLSyncNoteProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
            : base(dbQueue, journalProvider)
        { }

        /// <summary>
        /// Substituted into every query string here and in the base class, and used as the table
        /// name for journal operations.
        /// </summary>
        public override string TableName => "Sync_Note";

        #region ISyncNoteProvider

        public void DeleteNoteByAmtId(string amtId)
        {
            // The doubled braces yield a literal {0}, which DeleteItemByValue fills with TableName
            // through string.Format, while the single ? takes amtId. Every row with that AmtId is
            // removed, and with the journal on, each removed ID is logged as a Delete.
            DeleteItemByValue(amtId, $"DELETE FROM {{0}} WHERE AmtId = ?");
        }

        public void DeleteNoteBy(long ownerId, int ownerType = 0, bool isResearchNote = false)
        {
            // The three values must stay in the same order as the three ? placeholders, because
            // parameters bind by position. With the default arguments this targets owner type 0
            // and non-research notes.
            DeleteItemByValues(
                new object[] { ownerId, ownerType, isResearchNote ? 1 : 0 },
                $"DELETE FROM {{0}} WHERE OwnerId = ? AND OwnerType = ? AND IsResearchNote = ?");
        }

        /// <summary>
        /// Returns a Note built from the first matching row, or null when nothing matches or the
        /// connection is null. If several rows share the owner key, only the first one read is
        /// used.
        /// </summary>
        public FTM.Data.DF.Sync.DataObjects.Note GetNote(long ownerId, int ownerType = 0, bool isResearchNote = false)
        {
            FTM.Data.DF.Sync.DataObjects.Note note = null;
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;

                var query = $"SELECT FtmId, AmtId FROM {TableName} WHERE OwnerId = ? AND OwnerType = ? AND IsResearchNote = ?";
                using (var cacheSlot = GetSQLiteCommand(query))
                {
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ownerId });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ownerType });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = isResearchNote ? 1 : 0 });

                    using (var reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            note = new Data.DF.Sync.DataObjects.Note()
                            {
                                FtmID = reader.GetString(0),
                                AmtID = reader.GetString(1)
                            };
                        }
                    }
                }
            });

            return note;
        }

        /// <summary>
        /// If a row for this owner already holds amtId, the method returns true without writing
        /// anything. Otherwise it writes amtId and ftmId into the owner's rows whose AmtId differs
        /// and returns whether any row changed. It returns false when the owner has no rows at all.
        /// </summary>
        public bool UpdateNoteWithBadAmtId(long ownerId, int ownerType, bool isResearchNote, string amtId, string ftmId)
        {
            bool updated = false;
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;

                {
                    var query = $"SELECT * FROM {TableName} WHERE OwnerId = ? AND OwnerType = ? AND IsResearchNote = ? AND AmtId = ?";
                    using (var cacheSlot = GetSQLiteCommand(query))
                    {
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ownerId });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ownerType });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = isResearchNote ? 1 : 0 });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                        // HasRows only tells whether any row matched; the reader is closed at
                        // once, and the flag doubles as the return value.
                        using (var reader = cacheSlot.Object.ExecuteReader())
                            updated = reader.HasRows;
                    }
                }

                if (updated)
                    return;

                // IDs are gathered before the UPDATE, with the same filter, because afterwards no
                // row has AmtId != amtId and the set could not be found again. ToList forces the
                // lazy query to run now.
                IEnumerable<long> ids = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                    ids = EnumerateIdsByQuery($"SELECT ID FROM {TableName} WHERE OwnerId = ? AND OwnerType = ? AND IsResearchNote = ? AND AmtId != ?", new object[] { ownerId, ownerType, isResearchNote ? 1 : 0, amtId })
                        .ToList();

                {
                    // There are six positional parameters: the two new values first, then the four
                    // filter values. amtId is bound twice, once as the new value and once for
                    // AmtId != ?.
                    var query = $"UPDATE {TableName} SET AmtId = ?, FtmId = ? WHERE OwnerId = ? AND OwnerType = ? AND IsResearchNote = ? AND AmtId != ?";
                    using (var cacheSlot = GetSQLiteCommand(query))
                    {
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ftmId });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ownerId });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ownerType });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = isResearchNote ? 1 : 0 });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                        updated = cacheSlot.Object.ExecuteNonQuery() > 0;
                    }
                }

                // Each gathered ID is logged as an Update that carries only the two columns this
                // method changed.
                if (IsJournalAllowed())
                {
                    var initial = new Dictionary<string, object>
                    {
                        { "AmtId", amtId },
                        { "FtmId", ftmId },
                    };
                    foreach (var id in ids)
                        AddOperationToJournal(OperationType.Update, id, initial);
                }

            });
            return updated;
        }

        /// <summary>
        /// Sets AmtId on every row with the given FtmId and returns true if at least one row
        /// changed. IDs are read before the update so that each row gets a journal Update holding
        /// the new AmtId.
        /// </summary>
        public bool ChangeNoteAmtId(string ftmId, string amtId)
        {
            bool updated = false;
            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;

                IEnumerable<long> ids = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                    ids = EnumerateIdsByQuery($"SELECT Id FROM {TableName} WHERE FtmId = ?", new object[] { ftmId })
                        .ToList();

                {
                    var query = $"UPDATE {TableName} SET AmtId = ? WHERE FtmId = ?";
                    using (var cacheSlot = GetSQLiteCommand(query))
                    {
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ftmId });
                        updated = cacheSlot.Object.ExecuteNonQuery() > 0;
                    }
                }

                if (IsJournalAllowed())
                {
                    var initial = new Dictionary<string, object>
                    {
                        { "AmtId", amtId },
                    };
                    foreach (var id in ids)
                        AddOperationToJournal(OperationType.Update, id, initial);
                }
            });
            return updated;
        }

        public void AddNote(string amtId, string ftmId, long ownerId, int ownerType, bool isResearchNote, bool isPrivate, DateTime createDate, DateTime modifyDate)
        {
            // Blank identifiers are rejected with ArgumentException before any database work.
            // Because this happens outside the queue action, it is not wrapped.
            if (string.IsNullOrWhiteSpace(ftmId))
                throw new ArgumentException($"'{nameof(ftmId)}' is null or empty");
            if (string.IsNullOrWhiteSpace(amtId))
                throw new ArgumentException($"'{nameof(amtId)}' is null or empty");

            // Raises either date to the base-class minimum if it is earlier, so the values bound
            // and journaled below are the clamped ones.
            VerifyDates(ref createDate, ref modifyDate);

            ExecuteCommandSync(conn =>
            {
                if (conn is null)
                    return;

                var query = $"INSERT INTO {TableName} (FtmId, AmtId, OwnerId, OwnerType, IsResearchNote, IsPrivate, CreateDate, ModifyDate) VALUES( ?, ?, ?, ?, ?, ?, ?, ?)";
                // With the journal on, a second statement that selects last_insert_rowid() is
                // appended, so the scalar read below is the new row's ID. Without the journal that
                // scalar is not used.
                bool isJournalEnabled = IsJournalAllowed();
                if (isJournalEnabled)
                    query += ";select last_insert_rowid()";

                using (var cacheSlot = GetSQLiteCommand(query))
                {
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ftmId });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ownerId });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = ownerType });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = isResearchNote ? 1 : 0 });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = isPrivate ? 1 : 0 });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = createDate });
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = modifyDate });
                    var value = cacheSlot.Object.ExecuteScalar();

                    if (isJournalEnabled)
                    {
                        var id = value.ToInt64();
                        // The Insert entry records every column as written, including the new ID,
                        // the clamped dates and the flags in their stored 1/0 form.
                        var initial = new Dictionary<string, object>
                        {
                            { "ID", value },
                            { "FtmId", ftmId },
                            { "AmtId", amtId },
                            { "OwnerId", ownerId },
                            { "OwnerType", ownerType },
                            { "IsResearchNote", isResearchNote ? 1 : 0 },
                            { "IsPrivate", isPrivate ? 1 : 0 },
                            { "CreateDate", createDate },
                            { "ModifyDate", modifyDate },
                        };
                        AddOperationToJournal(OperationType.Insert, id, initial);
                    }
                }
            });

        }

        #endregion ISyncNoteProvider
    }
}
