/*
 * Maps numeric local person ids to remote ids and optional FamilySearch ids in the Sync_Person
 * table. Lookups, inserts, deletes and FamilySearch id updates each run a lambda through the base
 * class's synchronous or asynchronous command helper. When that lambda gets a null connection it
 * returns early, leaving the default result. The string-typed base lookups are overridden to
 * convert between text and the numeric local id. Inserts and updates journal the affected rows
 * when journaling is allowed; for updates, the row ids are gathered before the change runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared.Logging;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    internal class SQLSyncPersonProvider : SQLSyncProvider, ISyncPersonProvider
    {
        public SQLSyncPersonProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider) : base(dbQueue, journalProvider)
        {
        }

        public override string TableName
        {
            get { return "Sync_Person"; }
        }
        /// <summary>
        /// Names the Person table, separate from TableName, which names this provider's own
        /// Sync_Person table.
        /// </summary>
        protected override string GetDataTableName
        {
            get { return "Person"; }
        }

        /// <summary>
        /// Non-numeric input such as 'abc' returns null without querying; '42' is looked up as the
        /// number 42.
        /// </summary>
        public override string GetItemAmtId(string ftmId)
        {
            long ftmLongId = 0;
            if (Int64.TryParse(ftmId, out ftmLongId))
            {
                return GetPersonAmtId(ftmLongId);
            }
            return null;
        }

        /// <summary>
        /// Returns null when no row matches or AmtId is NULL; 'as string' also gives null for a
        /// non-text value.
        /// </summary>
        public string GetPersonAmtId(long ftmId)
        {
            string res = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var query = "SELECT AmtId FROM " + TableName + " WHERE FtmID = ?";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    var param = new SQLiteParameter { Value = ftmId };
                    stCmd.Object.Parameters.Add(param);
                    var amtId = stCmd.Object.ExecuteScalar();
                    if (amtId != null && !DBNull.Value.Equals(amtId))
                    {
                        res = amtId as string;
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Same lookup as GetPersonAmtId, awaited through the asynchronous command path.
        /// </summary>
        public async Task<string> GetPersonAmtIdAsync(long ftmId)
        {
            string res = null;
            await ExecuteCommandAsync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var query = "SELECT AmtId FROM " + TableName + " WHERE FtmID = ?";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    stCmd.Object.Parameters.Clear();
                    stCmd.Object.Parameters.Add(new SQLiteParameter { Value = ftmId });
                    var amtId = stCmd.Object.ExecuteScalar();
                    if (amtId != null && !DBNull.Value.Equals(amtId))
                    {
                        res = amtId as string;
                    }
                }
            });
            return res;
        }
        /// <summary>
        /// Returns 0 when no row matches or the connection is null, so callers treat 0 as not
        /// found.
        /// </summary>
        public long GetPersonFtmId(string amtId)
        {
            long res = 0;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var query = "SELECT FtmID FROM " + TableName + " WHERE AmtID = ?";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    var param = new SQLiteParameter { Value = amtId };
                    stCmd.Object.Parameters.Add(param);
                    var ftmId = stCmd.Object.ExecuteScalar();
                    if (ftmId != null && !DBNull.Value.Equals(ftmId))
                    {
                        res = ftmId.ToInt64();
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Maps the 0 sentinel to null: a match with FtmId 42 gives '42', and no match gives null.
        /// A stored FtmId of 0 also reads as null.
        /// </summary>
        public override string GetItemFtmId(string amtId)
        {
            long ftmLongId = GetPersonFtmId(amtId);
            return ftmLongId == 0 ? null : ftmLongId.ToString();
        }

        /// <summary>
        /// Returns null when no row matches. A NULL FamilySearchId reads back as a null Item2.
        /// </summary>
        public Tuple<string, string> GetDataPerson(long ftmId)
        {
            Tuple<string, string> res = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var query = "SELECT AmtID, FamilySearchId FROM " + TableName + " WHERE FtmID = ?";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    var param = new SQLiteParameter { Value = ftmId };
                    stCmd.Object.Parameters.Add(param);
                    using (var reader = stCmd.Object.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            res = Tuple.Create(reader.GetString(0), reader.GetStringOrNull(1));
                        }
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Unlike the fact provider's list lookups, this returns an empty list rather than null
        /// when there are no rows or no connection.
        /// </summary>
        public List<Person> GetAllPersons()
        {
            var res = new List<Person>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var query = "SELECT FtmId, AmtID FROM " + TableName;
                using (var stCmd = GetSQLiteCommand(query))
                {
                    using (var reader = stCmd.Object.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            res.Add(new Person() { FtmId = reader.GetInt64(0), AmtId = reader.GetString(1) });
                        }
                    }
                }
            });

            return res;
        }
        /// <summary>
        /// Unlike AddFact, this checks neither id for blanks. familySearchId and isTemplate may be
        /// null and are passed through as given.
        /// </summary>
        public void AddPerson(long ftmId, string amtId, string familySearchId, DateTime createDateTime, DateTime modifyDateTime, int? isTemplate = 1)
        {
            // The dates are passed by reference, so the values written and journalled are those
            // left after VerifyDates.
            VerifyDates(ref createDateTime, ref modifyDateTime);
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var isJournalAllowed = IsJournalAllowed();
                var query =
                    "INSERT INTO " + TableName +
                    " (FtmId, AmtId, FamilySearchId, CreateDate, ModifyDate, IsTemplate) VALUES( @ftmId, @amtId, @familySearchId, @createDate, @modifyDate, @isTemplate)";
                if (isJournalAllowed)
                {
                    // With journaling on, the appended select makes ExecuteScalar return the new
                    // row id.
                    query += ";select last_insert_rowid()";
                }
                using (var stCmd = GetSQLiteCommand(query))
                {
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@familySearchId", familySearchId));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@createDate", createDateTime));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@modifyDate", modifyDateTime));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@isTemplate", isTemplate));

                    var result = stCmd.Object.ExecuteScalar();
                    if (isJournalAllowed)
                    {
                        // Converted to a nullable long and read with .Value, so the journal entry
                        // uses the new row id as both operation id and ID value.
                        var operationId = result.FromDbToNInt64();
                        AddOperationToJournal(OperationType.Insert, operationId.Value,
                            new Dictionary<string, object>
                            {
                                {"ID", operationId.Value},
                                {"FtmId", ftmId},
                                {"AmtId", amtId},
                                {"FamilySearchId", familySearchId},
                                {"CreateDate", createDateTime},
                                {"ModifyDate", modifyDateTime},
                                { "IsTemplate", isTemplate },
                            });
                    }
                }
            });
        }

        /// <summary>
        /// Deletes every mapping row for the given local id.
        /// </summary>
        public void DeletePerson(long ftmId)
        {
            DeleteItemByValue(ftmId, "DELETE FROM {0} WHERE FtmId = ?");
        }

        /// <summary>
        /// Does not report whether any row changed. An unknown ftmId updates nothing and, with no
        /// ids gathered, journals nothing.
        /// </summary>
        public void UpdateFamilySearchId(long ftmId, string newFamilySearchId)
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var idsToUpdate = new List<long>();
                if (IsJournalAllowed())
                {
                    // Row ids are read before the update so each changed row gets its own journal
                    // entry.
                    idsToUpdate = EnumerateIdsByQuery("SELECT Id FROM " + TableName + " WHERE FtmId = ?", ftmId).ToList();
                }

                var query = "UPDATE " + TableName + " SET FamilySearchId = @familySearchId WHERE FtmId = @ftmId";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@familySearchId", newFamilySearchId));
                    stCmd.Object.ExecuteNonQuery();
                }

                if (IsJournalAllowed())
                {
                    // Only the changed column goes into the journal state.
                    var status = new Dictionary<string, object> { { "FamilySearchId", newFamilySearchId } };

                    foreach (var id in idsToUpdate)
                    {
                        AddOperationToJournal(OperationType.Update, id, status);
                    }
                }
            });
        }
    }
}
