/*
 * Maps local fact ids to remote ids, scoped by owner, in the Sync_Fact table. Each public method
 * runs a lambda through the base class's synchronous or asynchronous command helper. When that
 * lambda gets a null connection it returns early and the method's result keeps its default. Writes
 * that change rows first gather the affected row ids when journaling is allowed, then run the SQL,
 * then record one journal entry per id. Reads built on BaseSelectQuery go through ReadFact, which
 * depends on the column order FtmId, AmtId, OwnerId. A temporary OwnerId index can be created and
 * dropped; its name lives in a field that the delete and ISQLDisposable paths both clear.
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
    internal class SQLSyncFactProvider : SQLSyncProvider, ISyncFactProvider, ISQLDisposable
    {
        /// <summary>
        /// The {0} placeholder takes the table name, and callers append their WHERE clause after
        /// the trailing space. ReadFact reads the three columns by position, so their order here
        /// must stay FtmId, AmtId, OwnerId.
        /// </summary>
        private readonly string BaseSelectQuery = "SELECT FtmId, AmtId, OwnerId FROM {0} ";

        public SQLSyncFactProvider(IDatabaseQueue databaseQueue, ISQLiteJournalProvider journalProvider) :
            base(databaseQueue, journalProvider)
        {
        }

        public override string TableName
        {
            get { return "Sync_Fact"; }
        }

        public string GetFactAmtId(string ftmId)
        {
            return GetItemAmtId(ftmId);
        }

        public async Task<string> GetFactAmtIdAsync(string ftmId)
        {
            return await GetItemAmtIdAsync(ftmId);
        }

        public string GetFactFtmId(string amtId, long ownerId)
        {
            return GetItemFtmId(amtId, ownerId);
        }

        /// <summary>
        /// Looks up the local id for a remote id within one owner. Returns null when no row matches
        /// or the stored FtmID is NULL.
        /// </summary>
        private string GetItemFtmId(string amtId, long ownerId)
        {
            string res = null;
            ExecuteCommandSync(
                conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    var query = "SELECT FtmID FROM " + TableName + " WHERE AmtID = ? AND OwnerId = ?";
                    using (var stCmd = GetSQLiteCommand(query))
                    {
                        // These parameters are unnamed, so they bind to the '?' markers in the
                        // order they are added: AmtId first, then OwnerId.
                        var paramAmtId = new SQLiteParameter { Value = amtId };
                        var paramOwnerId = new SQLiteParameter { Value = ownerId };
                        stCmd.Object.Parameters.Add(paramAmtId);
                        stCmd.Object.Parameters.Add(paramOwnerId);
                        var ftmId = stCmd.Object.ExecuteScalar();
                        if (ftmId != null && !DBNull.Value.Equals(ftmId))
                        {
                            // Using 'as string' yields null instead of throwing if the stored
                            // value is not text.
                            res = ftmId as string;
                        }
                    }
                });
            return res;
        }

        /// <summary>
        /// Runs the shared reader on the synchronous path; res stays null when the connection is
        /// null.
        /// </summary>
        public List<Fact> GetFactsForOwner(long ownerId)
        {
            List<Fact> res = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;

                res = GetFactsForOwnerAsyncImpl(conn, ownerId);
            });
            return res;
        }

        /// <summary>
        /// Same as GetFactsForOwner, but awaited through the asynchronous command path.
        /// </summary>
        public async Task<List<Fact>> GetFactsForOwnerAsync(long ownerId)
        {
            List<Fact> res = null;
            await ExecuteCommandAsync(conn =>
            {
                if (conn == null) return;

                res = GetFactsForOwnerAsyncImpl(conn, ownerId);
            });
            return res;
        }

        /// <summary>
        /// Despite its name, this runs synchronously on the connection it is given, and both the
        /// sync and async callers use it. It returns null, not an empty list, when the owner has no
        /// facts, so callers must check for null.
        /// </summary>
        private List<Fact> GetFactsForOwnerAsyncImpl(SQLiteConnection conn, long ownerId)
        {
            List<Fact> res = null;
            var query = string.Format(BaseSelectQuery, TableName) + "WHERE OwnerId = ?";

            using (var stCmd = GetSQLiteCommand(query))
            {
                var param = new SQLiteParameter { Value = ownerId };
                stCmd.Object.Parameters.Add(param);
                using (var reader = stCmd.Object.ExecuteReader())
                {
                    // The first Read decides whether the list is created at all; the do-while then
                    // consumes that already-read row before advancing.
                    if (reader.Read())
                    {
                        res = new List<Fact>();
                        do
                        {
                            res.Add(ReadFact(reader));

                        } while (reader.Read());
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Returns null when nothing matches. The fact id is formatted straight into the LIKE
        /// pattern, so a value of 12 becomes '12$_%' with '$' escaping the '_'.
        /// </summary>
        public List<string> GetFactAmtIdByFtmFactId(int ftmFactId)
        {
            List<string> res = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                // For 7 the pattern is '7$_%'. It matches '7_abc' but not '70_abc', because the
                // escaped underscore must follow the number directly.
                using (var cmd = new SQLiteCommand(string.Format("select amtid from [{0}] where ftmid like '{1}$_%' ESCAPE '$'", TableName, ftmFactId), conn))
                {
                    var factId = new SQLiteParameter { Value = ftmFactId };
                    cmd.Parameters.Add(factId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            res = new List<string>();
                            do
                            {
                                res.Add(reader.GetString(0));
                            } while (reader.Read());
                        }
                    }
                }
            });
            return res;
        }

        public void DeleteFactByFtmID(string ftmID)
        {
            DeleteItemByValue(ftmID, "DELETE FROM {0} WHERE FtmID = ?");
        }

        public void DeleteFactByAmtID(string amtID, long ownerId)
        {
            // Values bind positionally, so the array order, AmtId then OwnerId, must match the two
            // placeholders.
            DeleteItemByValues(new object[] { amtID, ownerId }, "DELETE FROM {0} WHERE AmtId = ? AND OwnerId = ?");
        }

        public void DeleteFactByFactID(long factId)
        {
            // Matches the row's own Id column, not FtmID.
            DeleteItemByValue(factId, "DELETE FROM {0} WHERE Id = ?");
        }

        /// <summary>
        /// Removes every fact row for one owner in a single statement.
        /// </summary>
        public void DeleteFactsForPerson(long ownerId)
        {
            DeleteItemByValue(ownerId, "DELETE FROM {0} WHERE OwnerId = ?");
        }

        /// <summary>
        /// Returns only the first matching row, or null when nothing matches or the connection is
        /// null.
        /// </summary>
        public Fact GetFactForAmtId(string amtId, long ownerId)
        {
            return GetFactForValue(new object[] { amtId, ownerId }, "WHERE AmtId = ? AND OwnerId = ?");
        }

        /// <summary>
        /// Matches AmtId across all owners, so one remote id can yield several local ids. Returns
        /// null, not an empty list, when nothing matches.
        /// </summary>
        public List<string> GetFactFtmIds(string amtId)
        {
            List<string> res = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var query = "Select FtmID from " + TableName + " WHERE AmtId = ?";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    var paramAmtId = new SQLiteParameter { Value = amtId };
                    stCmd.Object.Parameters.Add(paramAmtId);
                    using (var reader = stCmd.Object.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            res = new List<string>();
                            do
                            {
                                res.Add(reader.GetString(0));
                            } while (reader.Read());
                        }
                    }
                    stCmd.Object.Parameters.Clear();
                }
            });
            return res;
        }

        /// <summary>
        /// Rewrites rows that carry amtId but a different local id so they carry ftmId, personId
        /// and the new dates. Returns true when at least one row changed.
        /// </summary>
        public bool UpdateFactWithBadFtmId(string ftmId, string amtId, long personId, DateTime newCreateDate,
            DateTime newModifyDate)
        {
            bool updated = false;
            // The dates are passed by reference, so whatever VerifyDates leaves in them is what
            // gets stored and journalled.
            VerifyDates(ref newCreateDate, ref newModifyDate);
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                IEnumerable<long> ids = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                {
                    // The ids are materialized with ToList before the update, because afterwards
                    // FtmId equals ftmId and this WHERE clause would match nothing. With amtId 'A'
                    // and ftmId '5', a row ('A', '3') is found now, but it reads ('A', '5') once
                    // the update has run.
                    ids = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " WHERE AmtId = ? AND FtmId != ?",
                        amtId, ftmId).ToList();
                }

                // Named parameters let @amtId and @ftmId appear in both SET and WHERE while each
                // is added only once.
                var query =
                    "UPDATE " + TableName +
                    " SET AmtId = @amtId, FtmId = @ftmId, OwnerId = @ownerId, CreateDate = @newCreateDate, ModifyDate = @newModifyDate" +
                    " WHERE AmtId = @amtId AND FtmId != @ftmId";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@ownerId", personId));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@newCreateDate", newCreateDate));
                    stCmd.Object.Parameters.Add(new SQLiteParameter("@newModifyDate", newModifyDate));
                    updated = stCmd.Object.ExecuteNonQuery() > 0;
                }

                if (IsJournalAllowed())
                {
                    var status = new Dictionary<string, object>
                    {
                        {"AmtId", amtId},
                        {"FtmId", ftmId},
                        {"OwnerId", personId},
                        {"CreateDate", newCreateDate},
                        {"ModifyDate", newModifyDate}
                    };

                    // Every updated row gets the same status dictionary, holding all five written
                    // columns.
                    foreach (var id in ids)
                    {
                        AddOperationToJournal(OperationType.Update, id, status);
                    }
                }
            });

            return updated;
        }

        /// <summary>
        /// Rejects blank ids before touching the database. isTemplate defaults to 1 and is passed
        /// through as given, including null.
        /// </summary>
        public void AddFact(string ftmId, string amtId, long ownerId, DateTime createDate, DateTime modifyDate, int? isTemplate = 1)
        {
            if (String.IsNullOrWhiteSpace(ftmId))
                throw new ArgumentException("'ftmId' is null or empty");

            if (String.IsNullOrWhiteSpace(amtId))
                throw new ArgumentException("'amtId' is null or empty");
            VerifyDates(ref createDate, ref modifyDate);
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var query = "INSERT INTO " + TableName + " (FtmId, AmtId, OwnerId, CreateDate, ModifyDate, IsTemplate) VALUES( ?, ?, ?, ?, ?, ? )";
                var isJournalAllowed = IsJournalAllowed();
                if (isJournalAllowed)
                {
                    // With journaling on, the batch also selects the new row id so ExecuteScalar
                    // returns it for the journal entry; with journaling off, the scalar result is
                    // ignored.
                    query += ";select last_insert_rowid()";
                }
                using (var stCmd = GetSQLiteCommand(query))
                {
                    var paramFtmId = new SQLiteParameter { Value = ftmId };
                    var paramAmtId = new SQLiteParameter { Value = amtId };
                    var paramOwner = new SQLiteParameter { Value = ownerId };
                    var paramCreate = new SQLiteParameter { Value = createDate };
                    var paramModify = new SQLiteParameter { Value = modifyDate };
                    var paramIsTemplate = new SQLiteParameter { Value = isTemplate };
                    stCmd.Object.Parameters.Add(paramFtmId);
                    stCmd.Object.Parameters.Add(paramAmtId);
                    stCmd.Object.Parameters.Add(paramOwner);
                    stCmd.Object.Parameters.Add(paramCreate);
                    stCmd.Object.Parameters.Add(paramModify);
                    stCmd.Object.Parameters.Add(paramIsTemplate);

                    var result = stCmd.Object.ExecuteScalar();
                    if (isJournalAllowed)
                    {
                        // The new row id serves both as the journal operation id and as the ID
                        // value in the recorded state.
                        var operationId = result.ToInt64();
                        AddOperationToJournal(OperationType.Insert, operationId,
                            new Dictionary<string, object>
                            {
                                {"ID", operationId},
                                {"FtmId", ftmId},
                                {"AmtId", amtId},
                                {"OwnerId", ownerId},
                                {"CreateDate", createDate},
                                {"ModifyDate", modifyDate},
                                { "IsTemplate", isTemplate },
                            });
                    }
                }
            });
        }


        /// <summary>
        /// Holds the temporary OwnerId index name while the index exists, and null otherwise. A
        /// non-null value makes CreateTemporaryIndexForOwnerId a no-op and is what the delete and
        /// dispose paths drop.
        /// </summary>
        private string _tmpIndexNameForOwnerIdColumn = null;

        public void CreateTemporaryIndexForOwnerId()
        {
            if (_tmpIndexNameForOwnerIdColumn != null) return;

            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;

                // Stays null if the connection is null, so a later call will try again.
                _tmpIndexNameForOwnerIdColumn = CreateIndexForColumn(conn, "OwnerId");
            });
        }

        public void DeleteTemporaryIndexForOwnerId()
        {
            if (_tmpIndexNameForOwnerIdColumn == null) return;

            ExecuteCommandSync(conn =>
            {
                if (conn != null)
                {
                    DeleteIndex(conn, _tmpIndexNameForOwnerIdColumn);
                }
                // Cleared even when the connection is null and no DeleteIndex call was made, so
                // the name is forgotten either way.
                _tmpIndexNameForOwnerIdColumn = null;
            });
        }

        /// <summary>
        /// Clears IsTemplate on every fact whose OwnerId equals the argument, and returns whether
        /// any row changed.
        /// </summary>
        public bool SetFactIsTemplateToNullByOwner(long personFtmId)
        {
            bool updated = false;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                IEnumerable<long> ids = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                {
                    // The ids are gathered before the update so that each changed row gets a
                    // journal entry.
                    ids = EnumerateIdsByQuery("SELECT Id FROM " + TableName + " WHERE OwnerId = ?", personFtmId).ToList();
                }

                var query = "UPDATE " + TableName + " SET IsTemplate = NULL WHERE OwnerId = ?";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    stCmd.Object.Parameters.Add(new SQLiteParameter { Value = personFtmId });

                    updated = stCmd.Object.ExecuteNonQuery() > 0;
                }

                if (IsJournalAllowed())
                {
                    // The journal entry records only the cleared column.
                    var status = new Dictionary<string, object> { { "IsTemplate", null } };

                    foreach (var id in ids)
                    {
                        AddOperationToJournal(OperationType.Update, id, status);
                    }
                }
            });
            return updated;
        }

        /// <summary>
        /// True only when a row for this remote id and owner exists with a non-NULL IsTemplate. A
        /// missing row and a NULL flag both give false.
        /// </summary>
        public bool IsTemplate(string amtId, long ownerId)
        {
            bool result = false;
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;

                var query = "SELECT Id FROM " + TableName + " WHERE AmtId = ? AND OwnerId = ? AND IsTemplate IS NOT NULL";
                using (var stCmd = GetSQLiteCommand(query))
                {
                    stCmd.Object.Parameters.Add(new SQLiteParameter { Value = amtId });
                    stCmd.Object.Parameters.Add(new SQLiteParameter { Value = ownerId });
                    var id = stCmd.Object.ExecuteScalar();

                    result = id != null && !DBNull.Value.Equals(id);
                }
            });
            return result;
        }

        /// <summary>
        /// Shared single-row lookup. The values bind positionally to the '?' markers in
        /// whereSubquery, so their count and order must match it.
        /// </summary>
        private Fact GetFactForValue(object[] values, string whereSubquery)
        {
            if (String.IsNullOrWhiteSpace(whereSubquery))
                throw new ArgumentException("'whereSubquery' is null or empty");

            Fact fact = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                var query = string.Format(BaseSelectQuery, TableName) + whereSubquery;
                using (var stCmd = GetSQLiteCommand(query))
                {
                    stCmd.Object.Parameters.AddRange(values.Select(x => new SQLiteParameter { Value = x }).ToArray());

                    using (var reader = stCmd.Object.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            fact = ReadFact(reader);
                        }
                    }
                }
            });

            return fact;
        }

        /// <summary>
        /// Column indexes 0 to 2 follow the SELECT list in BaseSelectQuery, so reordering that
        /// string breaks this mapping.
        /// </summary>
        private Fact ReadFact(SQLiteDataReader sqlReader)
        {
            return new Fact
            {
                FtmID = sqlReader.GetString(0),
                AmtID = sqlReader.GetString(1),
                OwnerID = sqlReader.GetInt64(2)
            };
        }

        /// <summary>
        /// If a temporary OwnerId index was created, drops it through the caller's connection.
        /// Forgets its name even when the connection is null.
        /// </summary>
        void ISQLDisposable.Dispose(SQLiteConnection conn)
        {
            if (_tmpIndexNameForOwnerIdColumn == null)
            {
                return;
            }
            if (conn != null)
            {
                DeleteIndex(conn, _tmpIndexNameForOwnerIdColumn);
            }
            _tmpIndexNameForOwnerIdColumn = null;
        }
    }
}
