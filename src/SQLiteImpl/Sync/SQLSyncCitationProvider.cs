/*
 * Keeps the Sync_Citation table, where each row links an AmtId string to an FtmId string, a
 * numeric citation id and an owner id, and answers lookups on any of those keys. Every query runs
 * inside a callback passed to ExecuteCommandSync; that callback returns early on a null
 * connection, so scalar lookups fall back to 0 or null and list lookups to null. All row reads go
 * through ReadCitation, which depends on the column order of the SELECT statements. The insert and
 * the update also write journal entries whenever IsJournalAllowed returns true, using the row ids
 * those methods capture themselves. Deletes hand a value and a SQL template with a {0} placeholder
 * to DeleteItemByValue.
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
    internal class SQLSyncCitationProvider : SQLSyncProvider, ISyncCitationProvider
    {
        public SQLSyncCitationProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider) : base(dbQueue, journalProvider)
        {
        }

        /// <summary>
        /// Every statement in this class takes its table name from this property through string
        /// interpolation, so changing it points all the queries here at a different table.
        /// </summary>
        public override string TableName => "Sync_Citation";

        /// <summary>
        /// Returns 0 when there is no connection, no matching row, or a NULL CitationId, so a
        /// caller cannot tell these cases from a stored 0. If several rows share the AmtId,
        /// ExecuteScalar yields the CitationId of the first row only.
        /// </summary>
        public long GetCitationId(string amtId)
        {
            var citationId = 0L;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"SELECT CitationId FROM {TableName} WHERE AmtId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });

                    var result = sqlCommand.Object.ExecuteScalar();

                    // ExecuteScalar gives null when no row matches and DBNull.Value when the
                    // column is NULL; both checks are needed before ToInt64 runs.
                    if (null != result && !DBNull.Value.Equals(result))
                        citationId = result.ToInt64();
                }
            });

            return citationId;
        }

        /// <summary>
        /// Reads only the first matching row and returns null when nothing matches or there is no
        /// connection.
        /// </summary>
        public Citation GetCitation(string amtId)
        {
            Citation citation = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"SELECT AmtId, FtmId, CitationId, OwnerId, ID FROM {TableName} WHERE AmtId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        if (sqlReader.Read())
                            citation = ReadCitation(sqlReader);
                    }
                }
            });

            return citation;
        }

        /// <summary>
        /// Returns null, not an empty list, when no row has this CitationId, so callers must check
        /// for null before iterating.
        /// </summary>
        public List<string> GetAmtIds(long citationId)
        {
            List<string> amtIds = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"SELECT AmtId FROM {TableName} WHERE CitationId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = citationId });

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        // The first Read both tests for any row and moves onto it, which is why
                        // the loop is do/while: the current row is added before the reader
                        // advances. A plain while (Read()) here would skip the first row.
                        if (sqlReader.Read())
                        {
                            amtIds = new List<string>();
                            do
                            {
                                amtIds.Add(sqlReader.GetString(0));
                            } while (sqlReader.Read());
                        }
                    }
                }
            });

            return amtIds;
        }

        /// <summary>
        /// Same null-on-empty rule as GetAmtIds; each row is built by ReadCitation.
        /// </summary>
        public List<Citation> GetCitations(long citationId)
        {
            List<Citation> citations = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"SELECT AmtId, FtmId, CitationId, OwnerId, ID FROM {TableName} WHERE CitationId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = citationId });

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            citations = new List<Citation>();

                            do
                            {
                                citations.Add(ReadCitation(sqlReader));
                            } while (sqlReader.Read());
                        }
                    }
                }
            });

            return citations;
        }
        
        /// <summary>
        /// Matches on OwnerId and returns null when the owner has no rows.
        /// </summary>
        public List<Citation> GetCitationsForOwner(long ownerId)
        {
            List<Citation> citations = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"SELECT AmtId, FtmId, CitationId, OwnerId, ID FROM {TableName} WHERE OwnerId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = ownerId });

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            citations = new List<Citation>();

                            do
                            {
                                citations.Add(ReadCitation(sqlReader));
                            } while (sqlReader.Read());
                        }
                    }
                }
            });

            return citations;
        }

        /// <summary>
        /// Returns null when the owner has no rows; only the AmtId column is read.
        /// </summary>
        public List<string> GetCitationAmtIdsForOwner(long ownerId)
        {
            List<string> amtIds = null;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"SELECT AmtId FROM {TableName} WHERE OwnerId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = ownerId });

                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            amtIds = new List<string>();

                            do
                            {
                                amtIds.Add(sqlReader.GetString(0));
                            } while (sqlReader.Read());
                        }
                    }
                }
            });

            return amtIds;
        }

        /// <summary>
        /// The helper receives the value to bind to the single ? and a template whose {0} is filled
        /// in before the statement runs.
        /// </summary>
        public void DeleteCitationByAmtId(string amtId)
        {
            DeleteItemByValue(amtId, "DELETE FROM {0} WHERE AmtId = ?");
        }

        public void DeleteCitationsByOwnerId(long ownerId)
        {
            DeleteItemByValue(ownerId, "DELETE FROM {0} WHERE OwnerId = ?");
        }

        /// <summary>
        /// Rewrites only rows with the given AmtId whose FtmId differs from ftmId, and returns true
        /// when at least one row changed. For example, a row with AmtId "a" and FtmId "x", updated
        /// with ftmId "y", changes and gives true; the same call again matches nothing and gives
        /// false.
        /// </summary>
        public bool UpdateCitationWithBadFtmId(string amtId, string ftmId, long citationId, long ownerId)
        {
            var updated = false;

            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var itemsAffected = Enumerable.Empty<long>();


                // The ids have to be collected before the UPDATE: afterwards every such row has
                // FtmId equal to ftmId, so the same WHERE clause would match nothing. ToList runs
                // the query now rather than lazily after the update.
                if(IsJournalAllowed())
                {
                    //Get changes before the actual update has occurred.
                    itemsAffected = EnumerateIdsByQuery($"SELECT Id FROM {TableName} WHERE FtmId != ? AND AmtId = ?", ftmId, amtId).ToList();
                }


                // Parameters are positional, so the five Adds below must stay in this order:
                // citationId, ftmId and ownerId for SET, then ftmId and amtId for WHERE.
                var cmd = $"UPDATE {TableName} SET CitationId = ?, FtmId = ?, OwnerId = ?" +
                          "WHERE FtmId != ? AND AmtId = ?";

                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = citationId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = ftmId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = ownerId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = ftmId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                    
                    updated = 0 < sqlCommand.Object.ExecuteNonQuery();
                }


                //Add changes to journal.
                if (IsJournalAllowed())
                {
                    // Each captured row id gets the same three changed columns; AmtId does not
                    // appear because the update leaves it unchanged.
                    var journalValues = new Dictionary<string, object>()
                    {
                        {"CitationId", citationId},
                        {"FtmId", ftmId},
                        {"OwnerId", ownerId}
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

        public void AddCitation(string ftmId, string amtId, long citationId, long ownerId, DateTime createDate, DateTime modifyDate,
            int? isTemplate = 1)
        {
            // Both ids are checked before any database work, so a blank id throws
            // ArgumentException and nothing is inserted.
            if (string.IsNullOrWhiteSpace(ftmId))
                throw new ArgumentException(@"'ftmId' is null or empty");

            if (string.IsNullOrWhiteSpace(amtId))
                throw new ArgumentException(@"'amtId' is null or empty");
            
            // The dates are passed by ref, so whatever values VerifyDates leaves in them are the
            // ones stored and journaled.
            VerifyDates(ref createDate, ref modifyDate);
            
            ExecuteCommandSync(conn =>
            {
                if (null == conn)
                    return;

                var cmd = $"INSERT INTO {TableName} (FtmId, AmtId, OwnerId, CitationId, CreateDate, ModifyDate, IsTemplate) " +
                           "VALUES( ?, ?, ?, ?, ?, ?, ?)";

                var journalAllowed = IsJournalAllowed();

                // The appended SELECT makes ExecuteScalar return the new row's id. Without
                // journaling the statement stays a plain INSERT and the result is not used.
                if (journalAllowed)
                    cmd += ";select last_insert_rowid()";


                using (var sqlCommand = GetSQLiteCommand(cmd))
                {
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = ftmId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = amtId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = ownerId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = citationId });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = createDate });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = modifyDate });
                    sqlCommand.Object.Parameters.Add(new SQLiteParameter() { Value = isTemplate });



                    //Execute Query
                    var result = sqlCommand.Object.ExecuteScalar();



                    //Add to journal, if needed.
                    if (journalAllowed)
                    {
                        // The id converted to long keys the journal entry, while the raw scalar
                        // result is stored under "ID".
                        var id = result.ToInt64();

                        AddOperationToJournal(OperationType.Insert, id, new Dictionary<string, object>()
                        {
                            {"ID",result},
                            {"FtmId",ftmId},
                            {"AmtId",amtId},
                            {"OwnerId",ownerId},
                            {"CitationId",citationId},
                            {"CreateDate",createDate},
                            {"ModifyDate",modifyDate},
                            {"IsTemplate",isTemplate},
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Ordinals 0 to 4 follow the column order AmtId, FtmId, CitationId, OwnerId, ID used in
        /// every SELECT of this class, so a reordered SELECT would mix the fields up. ID is read as
        /// a 32-bit value.
        /// </summary>
        private Citation ReadCitation(SQLiteDataReader sqlReader)
        {
            return new Citation
            {
                AmtID = sqlReader.GetString(0),
                FtmID = sqlReader.GetString(1),
                CitationID = sqlReader.GetInt64(2),
                OwnerID = sqlReader.GetInt64(3),
                ID = sqlReader.GetInt32(4)
            };
        }
    }
}
