using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Utils;
using System.Data.Common;
using System.Text;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    /// <summary>
    /// Artifact reference synchronization data provider implementation (SQLite version).
    /// </summary>
    internal class SQLSyncArtifactReferenceProvider : SQLSyncProvider, ISyncArtifactReferenceProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SQLSyncArtifactReferenceProvider" /> class.
        /// </summary>
        /// <param name="dbQueue">Database queue.</param>
        /// <param name="journalProvider">Sqlite journal provider.</param>
        public SQLSyncArtifactReferenceProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
            : base(dbQueue, journalProvider)
        {
        }

        /// <summary>
        /// Gets the table name for the given provider.
        /// </summary>
        /// <returns>The table name for the provider.</returns>
        public override string TableName
        {
            get { return "Sync_ArtifactReference"; }
        }

        /// <summary>
        /// Adds the artifact reference to the DB.
        /// </summary>
        /// <param name="ftmId">The FTM id to add.</param>
        /// <param name="amtId">The AMT id to add.</param>
        /// <param name="personId">The person id to add.</param>
        /// <param name="ownerId">The owner to add.</param>
        /// <param name="type">The type to add.</param>
        /// <param name="createDate">The create date.</param>
        /// <param name="modifyDate">The modify date.</param>
        public void AddArtifactReference(string ftmId, string amtId, long personId, long ownerId, int type, DateTime createDate, DateTime modifyDate)
        {
            // VerifyDates may rewrite both dates. The inserted row and the journal entry both use
            // the values it leaves.
            VerifyDates(ref createDate, ref modifyDate);

            this.ExecuteCommandSync(conn =>
            {
                // Without a connection nothing is inserted or journaled and no error is raised.
                if (conn == null)
                    return;

                string insertQuery = "INSERT INTO " + TableName + " (FtmId, AmtId, PersonId, OwnerId, Type, CreateDate, ModifyDate)" +
                                " VALUES( @ftmId, @amtId, @personId, @ownerId, @type, @createDate, @modifyDate);";

                bool isJournalAllowed = this.IsJournalAllowed();
                if (isJournalAllowed)
                {
                    // Makes ExecuteScalar return the new row's ID for the journal entry. Without
                    // journaling the insert runs alone and the result is not used.
                    insertQuery += ";select last_insert_rowid()";
                }

                using (var insertCommandSlot = GetSQLiteCommand(insertQuery))
                {
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@personId", personId));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ownerId", ownerId));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@type", type));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@createDate", createDate));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@modifyDate", modifyDate));

                    object result = insertCommandSlot.Object.ExecuteScalar();

                    if (isJournalAllowed)
                    {
                        // Add the inserted value to journal
                        var id = result.ToInt64();

                        // The journal key is the converted ID, while the ID entry holds the raw
                        // scalar object the query returned. The other keys mirror the inserted
                        // column names.
                        AddOperationToJournal(
                            OperationType.Insert,
                            id,
                            new Dictionary<string, object>()
                                {
                                    { "ID", result },
                                    { "FtmId", ftmId },
                                    { "AmtId", amtId },
                                    { "PersonId", personId },
                                    { "OwnerId", ownerId },
                                    { "Type", type },
                                    { "CreateDate", createDate },
                                    { "ModifyDate", modifyDate }});
                    }
                }
            });
        }

        /// <summary>
        /// Gets the FTM ID for a given AMT Id, owner and type.
        /// </summary>
        /// <param name="amtId">The AMT id to get the FTM id for.</param>
        /// <param name="ownerId">The owner to get the FTM id for.</param>
        /// <param name="type">The type to get the FTM id for.</param>
        /// <returns>Returns the FTM id for the given AMT Id, owner and type.</returns>
        public string GetArtifactReferenceFtmId(string amtId, long ownerId, int type)
        {
            string res = null;

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                string query = "SELECT FtmId FROM " + TableName + " WHERE AmtId = ? AND OwnerId = ? AND Type = ?";
                using (var commandSlot = GetSQLiteCommand(query))
                {
                    commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = amtId });
                    commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = ownerId });
                    commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = type });

                    using (SQLiteDataReader reader = commandSlot.Object.ExecuteReader())
                    {
                        // Only the first matching row is used. With no match, or no connection,
                        // the result is null.
                        if (reader.Read())
                        {
                            res = reader.GetString(0);
                        }
                    }
                }
            });

            return res;
        }

        /// <summary>
        /// Determines whether a given artifact already exists in db.
        /// </summary>
        /// <param name="amtId">The AMT ID to consider.</param>
        /// <param name="ownerId">The owner to consider.</param>
        /// <param name="type">The type to consider.</param>
        /// <returns>true when the artifact exists, false otherwise.</returns>
        public bool Exists(string amtId, long ownerId, int type)
        {
            // Matches on AmtId, OwnerId and Type whatever the FtmId; the overload below also
            // requires the FtmId.
            return ExistsWithParams("WHERE AmtId = ? AND OwnerId = ? AND Type = ?", amtId, ownerId, type);
        }

        /// <summary>
        /// Determines whether a given artifact already exists in db.
        /// </summary>
        /// <param name="amtId">The AMT ID to consider.</param>
        /// <param name="ftmId">The FTM id to consider.</param>
        /// <param name="ownerId">The owner to consider.</param>
        /// <param name="type">The type to consider.</param>
        /// <returns>true when the artifact exists, false otherwise.</returns>
        public bool Exists(string amtId, string ftmId, long ownerId, int type)
        {
            return ExistsWithParams("WHERE AmtId = ? AND FtmId = ? AND OwnerId = ? AND Type = ?", amtId, ftmId, ownerId, type);
        }

        /// <summary>
        /// Gets the artifact references by a given AMT id.
        /// </summary>
        /// <param name="amtId">The AMT ID to look for the references.</param>
        /// <returns>A list with matching references.</returns>
        public List<ArtifactReference> GetArtifactReferencesByAmtId(string amtId)
        {
            return GetArtifactReferences("WHERE AmtId = ?", amtId);
        }

        /// <summary>
        /// Gets the artifact references by a given AMT id and person id.
        /// </summary>
        /// <param name="amtId">The AMT ID to look for the references.</param>
        /// <param name="personId">The PERSON id to look for the references.</param>
        /// <returns>A list with matching references.</returns>
        public List<ArtifactReference> GetArtifactReferencesByAmtIdAndPersonId(string amtId, long personId)
        {
            return GetArtifactReferences("WHERE AmtId = ? AND PersonId = ?", amtId, personId);
        }

        /// <summary>
        /// Gets the artifact references by a given PERSON id.
        /// </summary>
        /// <param name="personId">The PERSON id to look for the references.</param>
        /// <returns>A list with matching references.</returns>
        public List<ArtifactReference> GetArtifactReferencesByPersonId(long personId)
        {
            return GetArtifactReferences("WHERE PersonId = ?", personId);
        }

        /// <summary>
        /// Gets the artifact references by FTM ID, owner and type.
        /// </summary>
        /// <param name="ftmId">The FTM id to look for.</param>
        /// <param name="ownerId">The owner to consider.</param>
        /// <param name="type">The type to consider.</param>
        /// <returns>A list with matching references.</returns>
        public List<ArtifactReference> GetArtifactReferencesByFtmIdAndOwnerIdOfType(string ftmId, long ownerId, int type)
        {
            return GetArtifactReferences("WHERE FtmId = ? AND OwnerId = ? AND Type = ?", ftmId, ownerId, type);
        }

        /// <summary>
        /// Deletes an artifact refeence using a given person id, owner and type.
        /// </summary>
        /// <param name="personId">The PERSON id to consider.</param>
        /// <param name="ownerId">The owner to consider.</param>
        /// <param name="type">The type to consider.</param>
        public void DeleteByPersonAndOwnerOfType(long personId, long ownerId, int type)
        {
            // Values bind to the placeholders in array order, so the array must list them in the
            // order the clause does.
            DeleteItemByValues(new object[] { personId, ownerId, type }, "DELETE FROM {0} WHERE PersonId =? AND OwnerId = ? AND Type = ?");
        }

        /// <summary>
        /// Deletes an artifact refeence using a given amt id, owner and type.
        /// </summary>
        /// <param name="amtId">The AMT ID to consider.</param>
        /// <param name="ownerId">The owner to consider.</param>
        /// <param name="type">The type to consider.</param>
        public void DeleteByAmtIdAndOwnerOfType(string amtId, long ownerId, int type)
        {
            DeleteItemByValues(new object[] { amtId, ownerId, type }, "DELETE FROM {0} WHERE AmtId =? AND OwnerId = ? AND Type = ?");
        }

        /// <summary>
        /// Deletes by owner of type.
        /// </summary>
        /// <param name="ownerId">The owner to consider.</param>
        /// <param name="type">The type to consider.</param>
        public void DeleteByOwnerOfType(long ownerId, int type)
        {
            DeleteItemByValues(new object[] { ownerId, type }, "DELETE FROM {0} WHERE OwnerId = ? AND Type = ?");
        }

        /// <summary>
        /// Executes an item delete by AMT ID.
        /// </summary>
        /// <param name="amtId">The amt id to consider.</param>
        public void DeleteByAmtId(string amtId)
        {
            DeleteItemByValues(new object[] { amtId }, "DELETE FROM {0} WHERE AmtId = ?");
        }

        /// <summary>
        /// Executes an item delete by person FTM id.
        /// </summary>
        /// <param name="ftmId">The FTM id for look.</param>
        public void DeleteByPersonFtmId(long ftmId)
        {
            // The value is matched against the PersonId column.
            DeleteItemByValues(new object[] { ftmId }, "DELETE FROM {0} WHERE PersonId = ?");
        }

        /// <summary>
        /// Executes a query based on SyncArtifactReference.
        /// </summary>
        /// <param name="whereClosure">The where closure to consider.</param>
        /// <param name="values">The values to use as search parameters.</param>
        /// <returns>A list of SyncArtifactReference that matches the given query.</returns>
        private List<ArtifactReference> GetArtifactReferences(string whereClosure, params object[] values)
        {
            // The trailing space separates the table name from the clause, which callers pass
            // starting with WHERE. The clause is concatenated into the SQL, so it must be a fixed
            // string. Values bind to its placeholders in array order.
            string selectQuery = "SELECT AmtId, FtmId, OwnerId, Type FROM " + TableName + " ";
            StringBuilder sb = new StringBuilder(selectQuery);
            List<ArtifactReference> res = new List<ArtifactReference>();

            this.ExecuteCommandSync(conn =>
            {
                // Without a connection an empty list is returned, the same as when nothing
                // matches.
                if (conn == null)
                    return;

                string localQuery = sb.Append(whereClosure).ToString();
                using (var commandSlot = GetSQLiteCommand(localQuery))
                {
                    foreach (SQLiteParameter parameter in values.Select(value => new SQLiteParameter { Value = value }))
                    {
                        commandSlot.Object.Parameters.Add(parameter);
                    }

                    using (SQLiteDataReader reader = commandSlot.Object.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only AmtId, FtmId, OwnerId and Type are selected, so the returned
                            // references get no PersonId from the row. The reader ordinals follow
                            // the SELECT list.
                            res.Add(new ArtifactReference
                            {
                                AmtId = reader.GetString(0),
                                FtmId = reader.GetString(1),
                                OwnerId = reader.GetInt32(2),
                                Type = reader.GetInt32(3)
                            });
                        }
                    }
                }
            });

            return res;
        }

        /// <summary>
        /// Determines whether the Artifact Reference exists with the specified parameters.
        /// </summary>
        /// <param name="whereClosure">The where closure to consider.</param>
        /// <param name="values">The values to use as search parameters.</param>
        /// <returns>true if exists, false otherwise.</returns>
        private bool ExistsWithParams(string whereClosure, params object[] values)
        {
            int count = 0;

            // The trailing space separates the table name from the WHERE clause that callers
            // supply.
            string selectQuery = "SELECT COUNT(*) FROM " + TableName + " ";
            StringBuilder sb = new StringBuilder(selectQuery);

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                string localQuery = sb.Append(whereClosure).ToString();
                using (var commandSlot = GetSQLiteCommand(localQuery))
                {
                    foreach (SQLiteParameter parameter in values.Select(value => new SQLiteParameter { Value = value }))
                    {
                        commandSlot.Object.Parameters.Add(parameter);
                    }

                    var scalarResult = commandSlot.Object.ExecuteScalar();
                    // COUNT(*) returns a row even when nothing matches; the check only guards the
                    // conversion. Without a connection count stays 0 and false is returned.
                    if (scalarResult != null && !DBNull.Value.Equals(scalarResult))
                    {
                        count = scalarResult.ToInt32();
                    }
                }
            });

            return count > 0;
        }
    }
}
