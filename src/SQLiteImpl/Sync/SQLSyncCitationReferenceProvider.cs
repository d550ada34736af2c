/*
 * Keeps the Sync_CitationReference table, where each row ties an FtmId and an AmtId to a fact id,
 * a person id and a citation id, and offers lookups, deletes, an insert and two updates over it.
 * Every query runs inside a callback passed to ExecuteCommandSync; that callback does nothing when
 * it gets a null connection, and the reads then return null. All row reads share the
 * SelectSubquery column list and ReadCitationReference, whose ordinals depend on that list. The
 * insert and the two updates add journal entries when IsJournalAllowed is true. For the updates,
 * the affected row ids are captured before the UPDATE runs and then journaled with the new column
 * values. Deletes hand the values and a template with a {0} placeholder to the inherited delete
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    internal class SQLSyncCitationReferenceProvider : SQLSyncProvider, ISyncCitationReferenceProvider
    {
        public SQLSyncCitationReferenceProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider) : base(dbQueue, journalProvider)
        {
        }

        /// <summary>
        /// Interpolated into every statement in this class, so it decides which table all the
        /// queries touch.
        /// </summary>
        public override string TableName => "Sync_CitationReference";

        /// <summary>
        /// The shared column list for the full-row reads. ReadCitationReference reads by position,
        /// so the order here (FtmId, AmtId, FactId, PersonId, CitationId, Id) has to match the
        /// ordinals there.
        /// </summary>
        private const string SelectSubquery = "SELECT FtmId, AmtId, FactId, PersonId, CitationId, Id";

        public void DeleteByFactId(long factId)
        {
            // Removes every row with this FactId; the helper fills {0} in the template and binds
            // the value to the ?.
            DeleteItemByValue(factId, "DELETE FROM {0} WHERE FactId = ?");
        }

        public void DeleteByAmtId(string amtId)
        {
            DeleteItemByValue(amtId, "DELETE FROM {0} WHERE AmtId = ?");
        }

        public void DeleteByCitationIdAndPersonId(long citationId, long personId)
        {
            // The array's order binds to the ? marks in order: citationId first, then personId.
            DeleteItemByValues(new object[] {citationId, personId}, "DELETE FROM {0} WHERE CitationId = ? AND PersonId = ?");
        }

        public void DeleteBy(long citationId, long personId, long factId)
        {
            // Removes only rows matching all three ids, binding citationId, personId and factId in
            // that order.
            DeleteItemByValues(new object[] {citationId, personId, factId}, "DELETE FROM {0} WHERE CitationId = ? AND PersonId = ? AND FactId = ?");
        }

        /// <summary>
        /// Returns null, not an empty list, when no row has this CitationId or there is no
        /// connection.
        /// </summary>
        public List<CitationReference> GetCitationReferencesForCitationId(long citationId)
        {
            List<CitationReference> refs = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"{SelectSubquery} FROM {TableName} WHERE CitationId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    var value = new SQLiteParameter() { Value = citationId };

                    sqlCommand.Object.Parameters.Add(value);

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        // The first Read both checks for a row and moves onto it, so the do/while
                        // adds that row before advancing; a plain while (Read()) would drop the
                        // first row.
                        if (sqlReader.Read())
                        {
                            refs = new List<CitationReference>();

                            do
                            {
                                refs.Add(ReadCitationReference(sqlReader));
                            } while (sqlReader.Read());
                        }
                    }
                }
            });

            return refs;
        }

        /// <summary>
        /// Same null-on-empty rule, keyed on FactId.
        /// </summary>
        public List<CitationReference> GetCitationReferencesForFactId(long factId)
        {
            List<CitationReference> refs = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"{SelectSubquery} FROM {TableName} WHERE FactId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    var value = new SQLiteParameter() { Value = factId };

                    sqlCommand.Object.Parameters.Add(value);

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            refs = new List<CitationReference>();

                            do
                            {
                                refs.Add(ReadCitationReference(sqlReader));
                            } while (sqlReader.Read());
                        }
                    }
                }
            });

            return refs;
        }

        /// <summary>
        /// Both conditions must hold, and the two Adds bind citationId and personId in the order of
        /// the ? marks.
        /// </summary>
        public List<CitationReference> GetCitationReferences(long citationId, long personId)
        {
            List<CitationReference> refs = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"{SelectSubquery} FROM {TableName} WHERE CitationId = ? AND PersonId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = citationId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = personId });

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            refs = new List<CitationReference>();

                            do
                            {
                                refs.Add(ReadCitationReference(sqlReader));
                            } while (sqlReader.Read());
                        }
                    }
                }
            });

            return refs;
        }

        /// <summary>
        /// Matches rows by FactId and PersonId together, binding factId before personId; it returns
        /// null when none match.
        /// </summary>
        public List<CitationReference> GetCitationReferencesForFactIdAndPersonId(long factId, long personId)
        {
            List<CitationReference> refs = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"{SelectSubquery} FROM {TableName} WHERE FactId = ? AND PersonId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = factId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = personId });

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            refs = new List<CitationReference>();

                            do
                            {
                                refs.Add(ReadCitationReference(sqlReader));
                            } while (sqlReader.Read());
                        }
                    }
                }
            });

            return refs;
        }

        /// <summary>
        /// Returns the first row with this AmtId, or null if none; any further rows with the same
        /// AmtId are ignored.
        /// </summary>
        public CitationReference GetCitationReference(string amtId)
        {
            CitationReference cRef = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"{SelectSubquery} FROM {TableName} WHERE AmtId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        if (sqlReader.Read())
                            cRef = ReadCitationReference(sqlReader);
                    }
                }
            });

            return cRef;
        }

        /// <summary>
        /// Returns the AmtId of the first row matching all three ids, or null when nothing matches
        /// or the column is NULL.
        /// </summary>
        public string GetCitationAmtId(long citationId, long factId, long personId)
        {
            string amtId = null;
            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"SELECT AmtId FROM {TableName} WHERE CitationId = ? AND FactId = ? AND PersonId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = citationId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = factId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = personId });

                    var result = sqlCommand.Object.ExecuteScalar();

                    // The as-cast yields null rather than throwing if the scalar is not a string.
                    if (null != result && !DBNull.Value.Equals(result))
                        amtId = result as string;
                }
            });

            return amtId;
        }

        public void AddCitationReference(string ftmId, string amtId, long factId, long personId, long citationId,
            DateTime createDate, DateTime modifyDate)
        {
            // Both ids are checked before any database work, so a blank id throws
            // ArgumentException and nothing is inserted.
            if (string.IsNullOrWhiteSpace(ftmId))
                throw new ArgumentException(@"'ftmId' is null or empty");

            if (string.IsNullOrWhiteSpace(amtId))
                throw new ArgumentException(@"'amtId' is null or empty");

            // The dates are passed by ref, so the values VerifyDates leaves are the ones stored
            // and journaled.
            VerifyDates(ref createDate, ref modifyDate);


            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"INSERT INTO {TableName} (FtmId, AmtId, FactId, PersonId, CitationId, CreateDate, ModifyDate) " +
                           "VALUES( ?, ?, ?, ?, ?, ?, ?)";

                var journalAllowed = IsJournalAllowed();

                // The appended SELECT makes ExecuteScalar return the new row id, which the journal
                // entry needs; without journaling the result is not used.
                if (journalAllowed)
                    cmd += ";select last_insert_rowid()";


                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = ftmId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = factId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = personId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = citationId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = createDate});
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = modifyDate });
                    
                    //Execute Query
                    var result = sqlCommand.Object.ExecuteScalar();



                    //Add to journal, if needed.
                    if (journalAllowed)
                    {
                        // The converted id keys the journal entry, while the raw scalar goes in
                        // under "ID".
                        var id = result.ToInt64();

                        AddOperationToJournal(OperationType.Insert, id, new Dictionary<string, object>()
                        {
                            {"ID",result},
                            {"FtmId",ftmId},
                            {"AmtId",amtId},
                            {"FactId",factId},
                            {"PersonId",personId},
                            {"CitationId",citationId},
                            {"CreateDate",createDate},
                            {"ModifyDate",modifyDate},
                        });
                    }
                }
            });
        }


        /// <summary>
        /// Finds rows that have this FtmId but a different AmtId, and sets the AmtId and the three
        /// numeric ids on them. It returns true if any row changed. For example, a row with FtmId
        /// "f" and AmtId "old", called with amtId "new", is rewritten; a repeat call then matches
        /// nothing and returns false.
        /// </summary>
        public bool UpdateCitationReferenceWithBadAmtId(string ftmId, string amtId, long factId, long personId, long citationId)
        {
            var updated = false;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var itemsAffected = Enumerable.Empty<long>();
                
                // The ids must be captured now: after the update each matched row has AmtId equal
                // to amtId, so this filter would find nothing. ToList forces the query to run
                // before the UPDATE.
                if (IsJournalAllowed())
                {
                    //Get changes before the actual update has occurred.
                    itemsAffected = EnumerateIdsByQuery($"SELECT Id FROM {TableName} WHERE AmtId != ? AND FtmId = ?", amtId, ftmId).ToList();
                }


                // Named parameters let @amtId serve both the SET and the WHERE clause, and they
                // make the order of the Adds below irrelevant.
                var cmd = $"UPDATE {TableName} SET AmtId = @amtId, PersonID = @personId, FactID = @factId, CitationID = @citationId " +
                          "WHERE AmtId != @amtId AND FtmId = @ftmId";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@factId", factId));
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@personId", personId));
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@citationId", citationId));
                    
                    // The journal step here runs inside the using block while the command is still
                    // open; the order of the two steps is the same as in the other update methods.
                    updated = 0 < sqlCommand.Object.ExecuteNonQuery();

                    //Add changes to journal.
                    if (IsJournalAllowed())
                    {
                        // Only the columns the UPDATE sets are journaled; FtmId is left out
                        // because it is the match key and does not change.
                        var journalValues = new Dictionary<string, object>()
                        {
                            {"AmtId", amtId},
                            {"PersonId",personId},
                            {"FactId",factId},
                            {"CitationId",citationId}
                        };


                        foreach (var id in itemsAffected)
                        {
                            AddOperationToJournal(OperationType.Update, id,
                                journalValues);
                        }
                    }
                }
            });

            return updated;
        }

        /// <summary>
        /// Matches on AmtId and overwrites FtmId, CitationId, PersonId and FactId; it returns true
        /// when at least one row changed. Since AmtId itself is not updated, the same rows match
        /// before and after the change.
        /// </summary>
        public bool UpdateCitationReference(string ftmId, string amtId, long factId, long personId, long citationId)
        {
            var updated = false;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var itemsAffected = Enumerable.Empty<long>();


                // The ids are still captured before the UPDATE, in the same order as the other
                // update methods, even though this filter would match the same rows afterwards.
                if (IsJournalAllowed())
                {
                    //Get changes before the actual update has occurred.
                    itemsAffected = EnumerateIdsByQuery($"SELECT Id FROM {TableName} WHERE AmtId = ?", amtId).ToList();
                }

                // Named parameters mean the Add order below need not follow the order of the
                // placeholders.
                var cmd = $"UPDATE {TableName} SET FtmId = @ftmId, CitationId = @citationId, PersonID = @personId, FactID = @factId " +
                          "WHERE AmtId = @amtId";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@citationId", citationId));
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@personId", personId));
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter("@factId", factId));
                    
                    updated = 0 < sqlCommand.Object.ExecuteNonQuery();
                }


                //Add changes to journal.
                if (IsJournalAllowed())
                {
                    // The four columns the UPDATE sets are journaled for each captured id; AmtId
                    // is not included because it is only the match key.
                    var journalValues = new Dictionary<string, object>()
                    {
                        {"FactId", factId},
                        {"FtmId",ftmId},
                        {"CitationId",citationId},
                        {"PersonId",personId}
                    };


                    foreach (var id in itemsAffected)
                    {
                        AddOperationToJournal(OperationType.Update, id,
                            journalValues);
                    }
                }
            });

            return updated;
        }

        /// <summary>
        /// Ordinals 0 to 5 follow SelectSubquery; Id is read as a 32-bit value while the other
        /// numeric ids are read as 64-bit values.
        /// </summary>
        private CitationReference ReadCitationReference(SQLiteDataReader sqlReader)
        {
            return new CitationReference
            {
                FtmId = sqlReader.GetString(0),
                AmtId = sqlReader.GetString(1),
                FactId = sqlReader.GetInt64(2),
                PersonId = sqlReader.GetInt64(3),
                CitationId = sqlReader.GetInt64(4),
                Id = sqlReader.GetInt32(5)
            };
        }
    }
}
