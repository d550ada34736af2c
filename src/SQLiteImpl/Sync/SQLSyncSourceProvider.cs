/*
 * Keeps a two-way mapping between FtmId and AmtId values in the "Sync_Source" table and reads and
 * writes it through the base provider. Each insert, update and lookup runs its SQL inside
 * ExecuteCommandSync and returns early if the supplied connection is null, so callers get the
 * default result (null, 0, false or an empty list). When IsJournalAllowed returns true, inserts
 * and updates also write journal entries keyed by the row Id. The string-based GetItemAmtId and
 * GetItemFtmId overrides wrap the long-based lookups and turn "not found" into null.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    internal class SQLSyncSourceProvider : SQLSyncProvider, ISyncSourceProvider
    {
        public SQLSyncSourceProvider(IDatabaseQueue dbQueue, DataObjectProvider.ISQLiteJournalProvider journalProvider) : base(dbQueue, journalProvider)
        {

        }

        /// <summary>
        /// Table holding the mapping rows; it is interpolated directly into every SQL statement
        /// below.
        /// </summary>
        public override string TableName
        {
            get
            {
                return "Sync_Source";
            }
        }

        protected override string GetDataTableName
        {
            get
            {
                return "MasterSource";
            }
        }

        /// <summary>
        /// The dates are passed to VerifyDates by reference, so the insert and the journal entry
        /// both use whatever values VerifyDates leaves. isTemplate defaults to 1 and is stored as
        /// given, including null.
        /// </summary>
        public void AddSource(long ftmId, string amtId, DateTime createDate, DateTime modifyDate, int? isTemplate = 1)
        {
            VerifyDates(ref createDate, ref modifyDate);
            ExecuteCommandSync((conn) =>
            {
                if (conn is null) return;
                string sql = $"INSERT INTO {TableName} (FtmId, AmtId, CreateDate, ModifyDate, IsTemplate) VALUES( @ftmId, @amtId, @createDate, @modifyDate, @isTemplate);";
                bool needJournal = this.IsJournalAllowed();
                if (needJournal)
                {
                    // The appended select makes ExecuteScalar return the new rowid, which the
                    // journal entry needs as its key; without journaling the scalar result is
                    // ignored.
                    sql += ";select last_insert_rowid()";
                }
                using (var cacheslot = GetSQLiteCommand(sql))
                {
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@createDate", createDate));
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@modifyDate", modifyDate));
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@isTemplate", isTemplate));
                    object newId = cacheslot.Object.ExecuteScalar();
                    if(needJournal)
                    {
                        // Converts the boxed integer from SQLite to long for the journal key,
                        // while the original boxed value is still stored under "ID".
                        long lnewId = Utils.IntegralUnboxing.ToInt64(newId);
                        AddOperationToJournal(Journal.OperationType.Insert, lnewId, new Dictionary<string, object>() { { "ID", newId }, { "FtmId", ftmId }, { "AmtId", amtId }, { "CreateDate", createDate }, { "ModifyDate", modifyDate }, { "IsTemplate", isTemplate } });
                    }
                }
            });
        }

        public bool UpdateSourceByFTMID(long ftmId, string amtId, DateTime createDate, DateTime modifyDate)
        {
            bool updated = false;
            ExecuteCommandSync((conn) =>
            {
                if (conn is null) return;
                // ToList runs the Id query before the UPDATE, so the journal covers the rows that
                // matched FtmId at that moment.
                IEnumerable<long> idsToJournal = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                {
                    idsToJournal = EnumerateIdsByQuery($"SELECT Id FROM {TableName} WHERE FtmId = ?", ftmId.ToString()).ToList();
                }
                string sql = $"UPDATE {TableName} SET AmtId = @amtId, CreateDate = @createDate, ModifyDate = @modifyDate WHERE FtmId = @ftmId";
                using (var cacheslot = GetSQLiteCommand(sql))
                {
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@createDate", createDate));
                    cacheslot.Object.Parameters.Add(new SQLiteParameter("@modifyDate", modifyDate));
                    // Every row sharing this FtmId is updated; updated is true if at least one row
                    // changed.
                    updated = cacheslot.Object.ExecuteNonQuery() > 0;
                }
                if(IsJournalAllowed())
                {
                    // Only the changed columns are journaled, and the same dictionary instance is
                    // reused for every matched Id.
                    Dictionary<string, object> values = new Dictionary<string, object>() { { "AmtId", amtId }, { "CreateDate", createDate }, { "ModifyDate", modifyDate } };
                    foreach(var id in idsToJournal)
                    {
                        AddOperationToJournal(Journal.OperationType.Update, id, values);
                    }
                }
            });
            return updated;
        }

        /// <summary>
        /// A non-numeric ftmId returns null without touching the database; "42" is parsed to 42 and
        /// looked up.
        /// </summary>
        public override string GetItemAmtId(string ftmId)
        {
            long id = 0;
            if (long.TryParse(ftmId, out id))
            {
                return GetSourceAmtId(id);
            }
            return null;
        }
        
        public string GetSourceAmtId(long ftmId)
        {
            string res = null;
            ExecuteCommandSync((conn) =>
            {
                if (conn is null) return;
                string sql = $"SELECT AmtId FROM {TableName} WHERE FtmID = ?";
                using (var cacheslot = this.GetSQLiteCommand(sql))
                {
                    // The unnamed parameter binds to the positional ? in the query.
                    SQLiteParameter param = new SQLiteParameter() { Value = ftmId };
                    cacheslot.Object.Parameters.Add(param);
                    object xx = cacheslot.Object.ExecuteScalar();
                    if (xx != null && !DBNull.Value.Equals(xx))
                    {
                        // The as cast yields null if the stored value is not a string.
                        res = xx as string;
                    }
                }
            });
            return res;
        }

        public long GetSourceFtmId(string amtId)
        {
            // 0 doubles as "not found", so a row whose FtmId really is 0 cannot be told apart from
            // a miss.
            long res = 0;
            ExecuteCommandSync((conn) =>
            {
                if (conn is null) return;
                string sql = $"SELECT FtmID FROM {TableName} WHERE AmtID = ?";
                using (var cacheslot = this.GetSQLiteCommand(sql))
                {
                    SQLiteParameter param = new SQLiteParameter() { Value = amtId };
                    cacheslot.Object.Parameters.Add(param);
                    object xx = cacheslot.Object.ExecuteScalar();
                    if (xx != null && !DBNull.Value.Equals(xx))
                    {
                        res = Utils.IntegralUnboxing.ToInt64(xx);
                    }
                }
            });
            return res;
        }

        public override string GetItemFtmId(string amtId)
        {
            long ftmId = GetSourceFtmId(amtId);
            // Turns the 0 "not found" result into null, so callers of the string API test for null
            // rather than for 0.
            if (ftmId == 0)
                return null;
            return ftmId.ToString();
        }

        public List<Source> GetAllSources()
        {
            List<Source> res = new List<Source>();
            ExecuteCommandSync((conn) =>
            {
                if (conn is null) return;
            // Rows whose Id is zero or negative are left out of the result.
            string sql = $"SELECT FtmId, AmtID FROM {TableName} WHERE Id > 0";
                using (var cacheslot = this.GetSQLiteCommand(sql))
                using (var results = cacheslot.Object.ExecuteReader())
                {
                    while (results.Read())
                    {
                        // Column 0 is read as FtmId and column 1 as AmtId, matching the SELECT
                        // order.
                        res.Add(new Source() { FtmId = results.GetInt64(0), AmtId = results.GetString(1) });
                    }
                }
            });
            return res;
        }

        public void DeleteSource(string amtId)
        {
            // The statement template keeps a {0} placeholder for DeleteItemByValue to fill, and
            // amtId is the value for the ? parameter.
            DeleteItemByValue(amtId, "DELETE FROM {0} WHERE AmtID = ?");
        }
    }
}
