using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using DataObjectProviderJournalSQLiteProvider =
    FTM.Data.DF.SQLiteImpl.DataObjectProvider.ISQLiteJournalProvider;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    /// <summary>
    /// Provides access to TNG sync relationship data.
    /// </summary>
    internal class SQLSyncRelationshipProvider : SQLSyncProvider, ISyncRelationshipProvider, ISQLDisposable
    {
        /// <summary>
        /// Column order here is what ReadRelationship reads by ordinal, 0 to 6. {0} takes the table
        /// name, and the trailing space lets a WHERE clause be appended directly.
        /// </summary>
        private readonly string BaseSelectQuery = "SELECT Id, FtmId, AmtId, PersonId, OtherId, OwnerId, Type FROM {0} ";
        /// <summary>
        /// Name of the index made by CreateTemporaryIndexForPersonId, or null when there is none.
        /// Create, Delete and Dispose all check it, so the index is created at most once and
        /// dropped at most once.
        /// </summary>
        private string _tmpIndexNameForPersonIdColumn;

        /// <summary>
        /// Initialises a new instance of the <see cref="SQLSyncRelationshipProvider"/> class.
        /// </summary>
        /// <param name="dbQueue">"A <see cref="IDatabaseQueue"/> instance from a <see cref="SQLSyncDataProvider"/>.</param>
        /// <param name="journalProvider">Journal provider instance.</param>
        public SQLSyncRelationshipProvider(
            IDatabaseQueue dbQueue,
            DataObjectProviderJournalSQLiteProvider journalProvider
        ) : base(dbQueue, journalProvider)
        {
        }
        /// <summary>
        /// Gets the name of the table in the database that we are interacting with for TNG sync relationships.
        /// </summary>
        public override string TableName => "Sync_Relationship";

        /// <summary>
        /// Name of the table in the database that we are interacting with for updates, when it differs from the
        /// name defined in the sync provider.
        /// </summary>
        protected override string GetDataTableName
        {
            get { return "Relationship"; }
        }

        /// <summary>
        /// Returns the IDs of all relationships created between the two sync versions.
        /// </summary>
        /// <param name="begin">Initial sync version for the interval (exclusive).</param>
        /// <param name="end">Last sync version for the interval (exclusive).</param>
        public override IEnumerable<long> GetCreatedObjectsIdBetweenSyncVersions(long begin, long end)
        {
            IEnumerable<long> result = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                // Joins data-table relationships to sync rows of Type 2 or 4. The two persons may
                // match in either order, so a pair stored as (A, B) in one table and as (B, A) in
                // the other still joins. Only rows whose sync row has no FtmId count. Both bounds
                // are exclusive: begin 5 and end 9 take SyncVersion 6, 7 and 8.
                string query =
                    $"SELECT ID FROM {GetDataTableName} r JOIN (SELECT PersonID, OtherId, FtmId FROM {TableName} " +
                    "WHERE Type = 2 OR Type = 4) ON (Person1ID = PersonID AND Person2ID = OtherId) OR (Person2ID = PersonID AND Person1ID = OtherId) " +
                    "WHERE (Person1ID IS NOT NULL AND Person2ID IS NOT NULL) AND FtmId IS NULL AND r.SyncVersion > ? AND r.SyncVersion < ?";
                // ToList collects the IDs inside the callback instead of leaving enumeration to
                // the caller.
                result = EnumerateIdsByQuery(query, begin, end).ToList();
            });
            // result stays null when no connection was given, and the caller then gets an empty
            // sequence.
            return result ?? Enumerable.Empty<long>();
        }
        /// <summary>
        /// Gets <see cref="Relationship">relationships</see> by PersonID.
        /// </summary>
        /// <param name="personID">person <see cref="IDRef.ID">ID</see></param>
        /// <returns><list type="bullet">
        /// <item>If relationships with entered PersonID has been found, list of <see cref="Relationship"/></item>
        /// <item>otherwise, <see langword="null"/></item>
        /// </list></returns>
        public List<Relationship> GetRelationshipsForPersonID(long personID)
        {
            const string whereSubquery = "WHERE PersonId = ?";
            // The helper returns null rather than an empty list when no row matches.
            return GetRelationshipsForValues(new object[] { personID }, whereSubquery);
        }
        /// <summary>
        /// Gets <see cref="Relationship">relationship</see> by FtmId.
        /// </summary>
        /// <param name="ftmID">tree <see cref="IDRef.ID">ID</see></param>
        /// <returns><list type="bullet">
        /// <item>Relationship object (if relationship with entered ID has been found)</item>
        /// <item>otherwise, <see langword="null"/></item>
        /// </list></returns>
        public Relationship GetRelationshipForFtmID(string ftmID)
        {
            const string whereSubquery = "WHERE FtmId = ?";
            // Only the first matching row is read, so any further rows with the same FtmId are not
            // returned.
            return GetRelationshipForValues(new object[] { ftmID }, whereSubquery);
        }
        /// <summary>
        /// Gets <see cref="Relationship">relationship</see> by AmtId.
        /// </summary>
        /// <param name="amtID">sync API <see cref="IDRef.ID">ID</see></param>
        /// <returns><list type="bullet">
        /// <item>Relationship object (if relationship with entered ID has been found)</item>
        /// <item>otherwise, <see langword="null"/></item>
        /// </list></returns>
        public Relationship GetRelationshipForAmtID(string amtID)
        {
            const string whereSubquery = "WHERE AmtId = ?";
            // As with FtmId, only the first row with this AmtId is returned.
            return GetRelationshipForValues(new object[] { amtID }, whereSubquery);
        }
        /// <summary>
        /// Adds a new relationship to the database.
        /// </summary>
        /// <param name="relationship"><see cref="Relationship"/> object to add.</param>
        public void AddRelationship(Relationship relationship)
        {
            // The dates are passed by ref, so the values written below, and journaled, are the
            // ones left after VerifyDates.
            VerifyDates(ref relationship.CreatedTime, ref relationship.ModifiedTime);
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                // Placeholders are positional, so the parameters below must be added in the same
                // order as this column list.
                string query = "INSERT INTO " + TableName + " (FtmId, AmtId, PersonId, OtherId, OwnerId, Type, " +
                               "CreateDate, ModifyDate) VALUES( ?, ?, ?, ?, ?, ?, ?, ?)";
                bool isJournalAllowed = IsJournalAllowed();
                if (isJournalAllowed)
                {
                    // With the extra statement, ExecuteScalar returns the new row's id for the
                    // journal. Without it, the result is not used.
                    query += ";select last_insert_rowid()";
                }
                using (var command = GetSQLiteCommand(query))
                {
                    command.Object.Parameters.Add(new SQLiteParameter { Value = relationship.FtmID });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = relationship.AmtID });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = relationship.PersonID });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = relationship.OtherID });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = relationship.OwnerID });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = relationship.Type });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = relationship.CreatedTime });
                    command.Object.Parameters.Add(new SQLiteParameter { Value = relationship.ModifiedTime });
                    object result = command.Object.ExecuteScalar();
                    if (isJournalAllowed)
                    {
                        var lastInsertedRowId = IntegralUnboxing.ToInt64(result);
                        // The journal entry is keyed by the new rowid and holds every inserted
                        // column, including ID.
                        AddOperationToJournal(OperationType.Insert, lastInsertedRowId, new Dictionary<string, object>
                        {
                            { "ID", result },
                            { "FtmId", relationship.FtmID },
                            { "AmtId", relationship.AmtID },
                            { "PersonId", relationship.PersonID },
                            { "OtherId", relationship.OtherID },
                            { "OwnerId", relationship.OwnerID },
                            { "Type", relationship.Type },
                            { "CreateDate", relationship.CreatedTime },
                            { "ModifyDate", relationship.ModifiedTime }
                        });
                    }
                }
            });
        }
        /// <summary>
        /// Deletes a relationship by the relationship's FamilySearchID (FS ID) instead of FtreeID.
        /// </summary>
        /// <param name="amtID">The relationship's FamilySearchID</param>
        public void DeleteRelationshipByAmtID(string amtID)
        {
            // {0} is left in the template for the table name. Every row with this AmtId is
            // removed.
            const string queryTemplate = "DELETE FROM {0} WHERE AmtId = ?";
            DeleteItemByValue(amtID, queryTemplate);
        }
        /// <summary>
        /// Deletes a relationship by the id.
        /// </summary>
        /// <param name="id">The relationship's primary key ID in the database.</param>
        public void DeleteRelationshipByID(long id)
        {
            const string queryTemplate = "DELETE FROM {0} WHERE Id = ?";
            DeleteItemByValue(id, queryTemplate);
        }
        /// <summary>
        /// Delete a relationship by person id.
        /// </summary>
        /// <param name="personId">the family search person id.</param>
        public void DeleteRelationshipsByPersonId(long personId)
        {
            // Only rows where the person is PersonId are removed. Rows holding the person as
            // OtherId stay.
            const string queryTemplate = "DELETE FROM {0} WHERE PersonId = ?";
            DeleteItemByValue(personId, queryTemplate);
        }
        /// <summary>
        /// Updates a relationship with a bad AmtId to a good one (as returned from the sync data).
        /// </summary>
        /// <param name="amtId">The FamilySearch ID of the Relationship.</param>
        /// <param name="ftmId">The local RelationshipID of the Relationship.</param>
        /// <returns></returns>
        public bool UpdateRelationshipWithBadAmtId(string amtId, string ftmId)
        {
            bool updated = false;
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                // The IDs must be gathered before the UPDATE. Afterwards the rows no longer
                // satisfy AmtId != amtId and could not be found for the journal.
                IEnumerable<long> updatedRecordIds = Enumerable.Empty<long>();
                if (IsJournalAllowed())
                {
                    string queryTemplate = $"SELECT Id FROM {TableName} WHERE AmtId != ? AND FtmId = ?";
                    updatedRecordIds = EnumerateIdsByQuery(queryTemplate, amtId, ftmId).ToList();
                }
                // Named parameters let @amtId appear twice with one binding. Rows that already
                // hold amtId are not touched, so repeating the call returns false.
                string query = $"UPDATE {TableName} SET AmtId = @amtId WHERE AmtId != @amtId AND FtmId = @ftmId";
                using (var command = GetSQLiteCommand(query))
                {
                    command.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    command.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    updated = (command.Object.ExecuteNonQuery() > 0);
                }
                if (IsJournalAllowed())
                {
                    var values = new Dictionary<string, object>()
                    {
                        { "AmtId", amtId }
                    };
                    // Each updated row gets an Update entry that holds only the new AmtId.
                    foreach (long journalRowId in updatedRecordIds)
                    {
                        AddOperationToJournal(OperationType.Update, journalRowId, values);
                    }
                }
            });
            return updated;
        }
        /// <summary>
        /// Retrieves a relationship by its given AmtId or FtmID
        /// </summary>
        /// <param name="amtID">The FamilySearch ID of the Relationship</param>
        /// <param name="ftmID">The local RelationshipID of the Relationship.</param>
        /// <returns></returns>
        public Relationship GetRelationshipForAmtIdOrFtmId(string amtID, string ftmID)
        {
            // ftmID binds to the first ? and amtID to the second. A match on either counts, and if
            // they hit different rows only one row comes back.
            const string whereSubquery = "WHERE FtmId = ? OR AmtId = ?";
            return GetRelationshipForValues(new object[] { ftmID, amtID }, whereSubquery);
        }
        /// <summary>
        /// Gets all the <see cref="Relationship"/> objects of the person with the given ID, as the Person1ID,
        /// Person2ID from the API, persisted as PersonID and OtherID.
        /// </summary>
        /// <param name="personID">The Relationship's first person's ID.</param>
        /// <param name="otherID">The Relationship's second person's ID.</param>
        /// <returns>A <see cref="List{Relationship}"/> menbers list of the relationships
        /// of the given person.</returns>
        public List<Relationship> GetRelationshipsByPersonIdOrOtherId(long personID, long otherID)
        {
            // Either column may match, so a person stored as OtherId is found by passing the same
            // value for both IDs.
            const string whereSubquery = "WHERE PersonId = ? OR OtherId = ?";
            return GetRelationshipsForValues(new object[] { personID, otherID }, whereSubquery);
        }
        public void CreateTemporaryIndexForPersonId()
        {
            // A second call does nothing while the index exists.
            if (_tmpIndexNameForPersonIdColumn != null)
            {
                return;
            }
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                // If there is no connection the name stays null, and a later call tries again.
                _tmpIndexNameForPersonIdColumn = CreateIndexForColumn(conn, "PersonId");
            });
        }
        public void DeleteTemporaryIndexForPersonId()
        {
            if (_tmpIndexNameForPersonIdColumn == null)
            {
                return;
            }
            ExecuteCommandSync(conn =>
            {
                if (conn != null)
                {
                    DeleteIndex(conn, _tmpIndexNameForPersonIdColumn);
                }
                // The name is cleared even without a connection, so no later call tries to drop
                // this index.
                _tmpIndexNameForPersonIdColumn = null;
            });
        }
        /// <summary>
        /// Gets relationship by (some part of) its complex primary key.
        /// </summary>
        /// <param name="values">Values to find relationship with. Non-empty array with all values for bind variables.</param>
        /// <param name="whereSubquery">WHERE subquery. Contains any non-empty sequence of bind variables (fe. "WHERE column_A = ?, column_B = ?"].</param>
        /// <returns><list type="bullet">
        /// <item>Relationship object (if relationship with entered primary key has been found)</item>
        /// <item>otherwise, <see langword="null"/></item>
        /// </list></returns>
        /// <exception cref="ArgumentException">If the whereSubquery parameter is null, empty, or whitespace.</exception>
        private Relationship GetRelationshipForValues(object[] values, string whereSubquery)
        {
            // Arguments are checked before any database work, so bad input throws in the caller.
            if (string.IsNullOrWhiteSpace(whereSubquery))
            {
                throw new ArgumentException("'whereSubquery' is null or empty");
            }
            if (values == null || values.Length == 0)
            {
                throw new ArgumentException("'values' is null or empty");
            }
            Relationship rel = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                string query = string.Format(BaseSelectQuery, TableName) +
                                whereSubquery;
                using (var sqlCommand = GetSQLiteCommand(query))
                {
                    // Values bind in order to the ? placeholders, so their count and order must
                    // match whereSubquery.
                    for (int i = 0; i < values.Length; i++)
                    {
                        var p = new SQLiteParameter { Value = values[i] };
                        sqlCommand.Object.Parameters.Add(p);
                    }
                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        // Only the first row is read, and null stays when there is none.
                        if (sqlReader.Read())
                        {
                            rel = ReadRelationship(sqlReader);
                        }
                    }
                }
            });
            return rel;
        }
        /// <summary>
        /// Gets relationships by (some part of) its complex primary key.
        /// </summary>
        /// <param name="values">Values to find relationship with. Non-empty array with all values for bind variables.</param>
        /// <param name="whereSubquery">WHERE subquery. Contains any non-empty sequence of bind variables (fe. "WHERE column_A = ?, column_B = ?"].</param>
        /// <returns><list type="bullet">
        /// <item>Relationship object (if relationship with entered primary key has been found)</item>
        /// <item>otherwise, <see langword="null"/></item>
        /// </list></returns>
        /// <exception cref="ArgumentException">If the whereSubquery parameter is null, empty, or whitespace.</exception>
        private List<Relationship> GetRelationshipsForValues(object[] values, string whereSubquery)
        {
            if (string.IsNullOrWhiteSpace(whereSubquery))
            {
                throw new ArgumentException("'whereSubquery' is null or empty");
            }
            List<Relationship> relationships = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                string query = string.Format(BaseSelectQuery, TableName) +
                                whereSubquery;
                using (var sqlCommand = GetSQLiteCommand(query))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        var p = new SQLiteParameter { Value = values[i] };
                        sqlCommand.Object.Parameters.Add(p);
                    }
                    using (var sqlReader = sqlCommand.Object.ExecuteReader())
                    {
                        // The list is created only when a row exists, so callers get null, not an
                        // empty list, for no match.
                        if (sqlReader.Read())
                        {
                            relationships = new List<Relationship>();
                            do
                            {
                                relationships.Add(ReadRelationship(sqlReader));
                            }
                            while (sqlReader.Read());
                        }
                    }
                }
            });
            return relationships;
        }
        /// <summary>
        /// Reads relationship info from SQL reader
        /// </summary>
        /// <param name="sqlReader">SQL reader</param>
        /// <returns>Relationship object</returns>
        private Relationship ReadRelationship(SQLiteDataReader sqlReader)
        {
            // Ordinals follow the column order of BaseSelectQuery.
            Relationship rel = new Relationship
            {
                ID = sqlReader.GetInt64(0),
                FtmID = sqlReader.IsDBNull(1) ? null : sqlReader.GetString(1),
                AmtID = sqlReader.IsDBNull(2) ? null : sqlReader.GetString(2),
                PersonID = sqlReader.GetInt64(3),
                OtherID = sqlReader.GetInt64(4),
                OwnerID = sqlReader.GetInt64(5),
                Type = sqlReader.GetInt32(6)
            };
            return rel;
        }

        /// <summary>
        /// Drops the temporary index on the given connection instead of queuing work, with the same
        /// check-then-clear steps as DeleteTemporaryIndexForPersonId.
        /// </summary>
        void ISQLDisposable.Dispose(SQLiteConnection conn)
        {
            if (_tmpIndexNameForPersonIdColumn == null)
            {
                return;
            }
            if (conn != null)
            {
                DeleteIndex(conn, _tmpIndexNameForPersonIdColumn);
            }
            _tmpIndexNameForPersonIdColumn = null;
        }
    }
}
