using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using DataObjectProviderJournalSQLiteProvider = FTM.Data.DF.SQLiteImpl.DataObjectProvider.ISQLiteJournalProvider;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    /// <summary>
    /// Provides access to TNG sync repository data. 
    /// </summary>
    internal class SQLSyncRepositoryProvider : SQLSyncProvider, ISyncRepositoryProvider
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="SQLSyncRepositoryProvider"/> class.
        /// </summary>
        /// <param name="dbQueue">"A <see cref="IDatabaseQueue"/> instance from a <see cref="SQLSyncDataProvider"/></param>
        /// <param name="journalProvider">Journal provider instance.</param>
        public SQLSyncRepositoryProvider(IDatabaseQueue dbQueue, DataObjectProviderJournalSQLiteProvider journalProvider) 
            : base(dbQueue, journalProvider)
        {
        }

        /// <summary>
        /// Gets the name of the table in the database that we are interacting with for TNG sync rpositories.
        /// </summary>
        public override string TableName => "Sync_Repository";

        /// <summary>
        /// Name of the table in the database that we are interacting with for updates, when it differs from the
        /// name defined in the sync provider.
        /// </summary>
        protected override string GetDataTableName {
            // The data table linked to Sync_Repository rows.
            get { return "Repository"; }
        }

        /// <summary>
        /// Gets the AmtID of the Repository with the given FtmID.
        /// </summary>
        public override string GetItemAmtId(string ftmId)
        {
            long id = 0;
            // Non-numeric input returns null without a query: "12" looks up 12, and "R12" gives
            // null.
            if (long.TryParse(ftmId, out id))
            {
                return GetRepositoryAmtId(id);
            }
            return null;
        }

        /// <summary>
        /// Gets the AmtID of the Repository with the given FtmID.
        /// </summary>
        public string GetRepositoryAmtId(long ftmId)
        {
            string res = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                string query = "SELECT AmtId FROM " + TableName + " WHERE FtmID = ?";
                using (var command = GetSQLiteCommand(query))
                {
                    var param = new SQLiteParameter { Value = ftmId };
                    command.Object.Parameters.Add(param);
                    object result = command.Object.ExecuteScalar();
                    // ExecuteScalar gives null for no row and DBNull for a NULL column. Both leave
                    // res null.
                    if (result != null && !DBNull.Value.Equals(result))
                    {
                        // A stored value that is not a string also yields null through the as
                        // cast.
                        res = result as string;
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Gets the FtmID of the Repository with the given AmtID.
        /// </summary>
        public long GetRepositoryFtmId(string amtId)
        {
            // 0 is the "not found" result, which GetItemFtmId maps to null.
            long res = 0;
            ExecuteCommandSync(conn =>
            {
                if (conn ==  null) return;
                string query = "SELECT FtmID FROM " + TableName + " WHERE AmtID = ?";
                using (var command = GetSQLiteCommand(query))
                {
                    var param = new SQLiteParameter { Value = amtId };
                    command.Object.Parameters.Add(param);
                    object result = command.Object.ExecuteScalar();
                    if (result != null && !DBNull.Value.Equals(result))
                    {
                        res = IntegralUnboxing.ToInt64(result);
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Gets the FTM ID of the Repository with the given AMT ID.
        /// </summary>
        public override string GetItemFtmId(string amtId)
        {
            long id = GetRepositoryFtmId(amtId);
            // 0 from GetRepositoryFtmId means no row, so it becomes null rather than "0".
            if(id == 0)
                return null;
            return id.ToString();
        }

        /// <summary>
        /// Gets all the repositories in the database.
        /// </summary>
        public List<Repository> GetAllRepositories()
        {
            List<Repository> res = new List<Repository>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                // Only rows with a positive Id are listed.
                string query = "SELECT FtmId, AmtID FROM " + TableName + " WHERE Id > 0";
                using (var command = GetSQLiteCommand(query))
                {
                    using (var reader = command.Object.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            res.Add(
                                new Repository
                                {
                                    FtmId = reader.GetInt64(0),
                                    AmtId = reader.GetString(1)
                                }
                            );
                        }
                    }
                }
            });
            return res;
        }
        /// <summary>
        /// Adds a new repository to the database.
        /// </summary>
        public void AddRepository(long ftmId, string amtId, DateTime createDate, DateTime modifyDate, int? isTemplate = 1)
        {
            // Dates are passed by ref so any change VerifyDates makes reaches both the row and the
            // journal entry.
            VerifyDates(ref createDate, ref modifyDate);
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                string query = "INSERT INTO " + TableName + " (FtmId, AmtId, CreateDate, ModifyDate, IsTemplate) " +
                               "VALUES( @ftmId, @amtId, @createDate, @modifyDate, @isTemplate );";

                bool isJournalAllowed = IsJournalAllowed();
                if (isJournalAllowed)
                {
                    // Makes ExecuteScalar return the new rowid, which is used only for the journal
                    // entry.
                    query += ";select last_insert_rowid()";
                }
                using (var command = GetSQLiteCommand(query))
                {                  
                    command.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    command.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    command.Object.Parameters.Add(new SQLiteParameter("@createDate", createDate));
                    command.Object.Parameters.Add(new SQLiteParameter("@modifyDate", modifyDate));
                    command.Object.Parameters.Add(new SQLiteParameter("@isTemplate", isTemplate));
                    object result = command.Object.ExecuteScalar();
                    if (isJournalAllowed)
                    {
                        var lastInsertedRowId = IntegralUnboxing.ToInt64(result);
                        AddOperationToJournal(OperationType.Insert, lastInsertedRowId, new Dictionary<string, object>
                        {
                            { "ID", result },
                            { "FtmId", ftmId },
                            { "AmtId", amtId },
                            { "CreateDate", createDate },
                            { "ModifyDate", modifyDate },
                            { "IsTemplate", isTemplate }
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Deletes a repository by the repository's AmtID (FS ID).
        /// </summary>
        /// <param name="amtId">The repository's TNG FamilySearch ID.</param>
        public void DeleteRepository(string amtId)
        {
            const string queryTemplate = "DELETE FROM {0} WHERE AmtId = ?";
            // Every repository row with this AmtId is removed.
            DeleteItemByValue(amtId, queryTemplate);
        }
    }
}
