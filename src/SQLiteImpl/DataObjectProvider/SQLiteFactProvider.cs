/*
 * Reads, counts and updates Fact rows in a SQLite database, and groups them by person,
 * relationship, source, place or note for reports, searches and spell checking. Nearly every
 * public method passes a lambda to ExecuteCommandSync or ExecuteCommandByLongQueueSync, fills a
 * local captured by that lambda, and returns it once the synchronous call ends. Most of these
 * lambdas commit pending data from this and related providers before querying. Where a query must
 * filter by a list of IDs, the list is written to a temporary table that the SQL joins against;
 * the table is dropped or deleted afterwards. The two Preferred-flag methods also write journal
 * entries when IsJournalAllowed() is true.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Inherits command caching, the operation queues, journaling and row-to-object mapping from
    /// SQLiteDataObjectProvider; TableName feeds the table name into many of the SQL strings below.
    /// </summary>
    internal class SQLiteFactProvider : SQLiteDataObjectProvider, IFactProvider, IFactProviderForReports
    {
        /// <summary>
        /// Alias of the extra first column that the person-fact queries put in front of the Fact
        /// columns; the readers take column 0 as the ID used to group rows.
        /// </summary>
        private const string LookupIDstr = "LookupID";


        /// <summary>
        /// The get-only override IsNeedUpdateLatestLocalChanges can be assigned only here, so every
        /// instance reports true.
        /// </summary>
        public SQLiteFactProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
            IsNeedUpdateLatestLocalChanges = true;
        }

        #region Overrides

        /// <summary>
        /// Several queries build their SQL from this value with String.Format or concatenation, so
        /// changing it changes the table those queries read.
        /// </summary>
        public override string TableName { get { return "Fact"; } }

        /// <summary>
        /// A new dictionary is built on each call, so a caller that edits the result does not alter
        /// later defaults; Preferred starts false and every other listed column starts at 0.
        /// </summary>
        protected override IDictionary<string, Object> DefaultValues()
        {
            return new Dictionary<string, Object>
                       {
                           { "LinkID", 0 },
                           { "LinkTableID", 0 },
                           { "FactTypeID", 0 },
                           { "Preferred", false },
                           { "Private", 0 },
                           { "MediaLinkedCounts", 0 },
                           { "SourceLinkedCounts", 0 },
                           { "SyncVersion", 0 }
                       };
        }

        /// <summary>
        /// No setter exists outside the constructor, so the value stays fixed for the provider's
        /// lifetime.
        /// </summary>
        protected override bool IsNeedUpdateLatestLocalChanges { get; }

        /// <summary>
        /// Fact rows carry FactTypeID and PlaceID values, so the fact type and place providers are
        /// committed here together with this provider's own constraints.
        /// </summary>
        protected override void CommitConstraints()
        {
            DatabaseManager.FactTypeProvider.Commit();
            DatabaseManager.PlaceProvider.Commit();
        }

        /// <summary>
        /// Returns the IDs of facts cited by the given source through SourceLink rows whose
        /// LinkTableID is the Fact table index; the result is null, not an empty set, when no row
        /// matches or no connection is supplied.
        /// </summary>
        public ICollection<Int64> GetFactsAssociatedWithSource(Int64 sourceId)
        {
            HashSet<Int64> result = null;
            ExecuteCommandSync(conn => 
            {
                if (conn == null)
                    return;
                // Both this provider and the SourceLink provider are committed before the join, so
                // the query sees pending facts and pending citations together.
                DoCommitIfRequired(conn);
                DatabaseManager.SourceLinkProvider.Commit();
                const string query_sqlformat = "SELECT f.ID FROM SourceLink sl JOIN Fact f ON sl.LinkID = f.ID AND sl.LinkTableID = ? WHERE sl.SourceID = ?";
                using (var cache = GetSQLiteCommand(query_sqlformat))
                {
                    // Parameters are positional and must follow the order of the ? placeholders:
                    // the link table index first, then the source ID.
                    cache.Object.Parameters.Add(new SQLiteParameter { Value = TableIndexes.Fact });
                    cache.Object.Parameters.Add(new SQLiteParameter { Value = sourceId });
                    using (var sqReader = cache.Object.ExecuteReader())
                    {
                        // The set is created only when the reader has rows, which is why the read
                        // loop below never runs against a null set.
                        if (sqReader.HasRows)
                        {
                            if (result == null)
                                result = new HashSet<Int64>();
                        }
                        for (; sqReader.Read();)
                            result.Add(sqReader.GetInt64(0));
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the fact's LinkID only when its LinkTableID equals the Relationship table index;
        /// a missing fact, or a fact linked to any other table, gives null. Example: a row with
        /// LinkID 12 and the Relationship index gives 12.
        /// </summary>
        public Int64? GetAssociatedRelationship(Int64 factId)
        {
            Int64? result = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;
                DoCommitIfRequired(conn);
                // The fact ID is bound as a parameter; only the table name is formatted into the
                // text.
                string query_sqlformat = String.Format("SELECT LinkID, LinkTableID FROM {0} WHERE ID = ?", TableName);
                using (var cache = GetSQLiteCommand(query_sqlformat))
                {
                    cache.Object.Parameters.Add(new SQLiteParameter { Value = factId });
                    using (var sqReader = cache.Object.ExecuteReader())
                    {
                        if (sqReader.Read())
                        {
                            Int64 linkId = sqReader.GetInt64(0);
                            Int32 linkTableId = sqReader.GetInt32(1);
                            // The enum is cast to Int32 so it can be compared with the integer
                            // read from LinkTableID.
                            if (linkTableId == (Int32)TableIndexes.Relationship)
                                result = linkId;
                        }
                        ;
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the LinkID values, not the fact IDs, of facts with LinkTableID 5 and the fact
        /// type held in AKAFactTypeStr; the HashSet keeps an owner with two such facts only once,
        /// and null comes back when nothing matches.
        /// </summary>
        public ICollection<Int64> GetAkaFactIDList()
        {
            const string AKAFactTypeStr = "46";
            HashSet<Int64> result = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;
                DoCommitIfRequired(conn);
                // The fact type constant is concatenated into the SQL text, so this command binds
                // no parameters.
                string query_sqlformat = "SELECT LinkID FROM Fact WHERE LinkID > 0 AND LinkTableID = 5 AND FactTypeID = " + AKAFactTypeStr;
                using (var cache = GetSQLiteCommand(query_sqlformat))
                {
                    using (SQLiteDataReader sqReader = cache.Object.ExecuteReader())
                    {
                        if (sqReader.HasRows)
                        {
                            if (result == null)
                                result = new HashSet<Int64>();
                        }
                        for (; sqReader.Read();)
                            result.Add(sqReader.GetInt64(0));
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// True as soon as one fact linked to the given object and table has a PlaceID; LIMIT 1
        /// lets SQLite stop at the first match.
        /// </summary>
        public bool HasFactsWithPlacesLinkedToObject(Int64 objectId, Int64 objectTableId)
        {
            bool result = false;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;
                DoCommitIfRequired(conn);
                // The column value itself is never read; Read() succeeding is enough to set the
                // result.
                string query_sqlformat = "SELECT PlaceID FROM " + TableName + " WHERE LinkID = ? AND LinkTableID = ? AND PlaceID IS NOT NULL LIMIT 1";
                using (var cache = GetSQLiteCommand(query_sqlformat))
                {
                    cache.Object.Parameters.Add(new SQLiteParameter { Value = objectId });
                    cache.Object.Parameters.Add(new SQLiteParameter { Value = objectTableId });
                    using (var sqReader = cache.Object.ExecuteReader())
                    {
                        if (sqReader.Read())
                            result = true;
                        ;
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Calls action once for each distinct non-null Text with the number of facts sharing it.
        /// whereClause is appended to the SQL as raw text after AND, and parameters are bound to
        /// any placeholders it contains.
        /// </summary>
        public void ProcessFactDescription(Action<string, int> action, string whereClause, params object[] parameters)
        {
            // Commit runs here, before the query is handed to RunQueryWithAction, instead of
            // inside a queued lambda as the other methods do.
            Commit();
            string query_sqlformat = null;

            // With no whereClause only the Text IS NOT NULL filter applies, so every fact with
            // text is counted.
            if (String.IsNullOrEmpty(whereClause))
                query_sqlformat = String.Format("SELECT Text, Count(*) FROM {0} WHERE Text IS NOT NULL GROUP BY Text", TableName);

            else
                query_sqlformat = String.Format("SELECT Text, Count(*) FROM {0} WHERE Text IS NOT NULL AND {1} GROUP BY Text", TableName, whereClause);
            // Column 0 is the grouped Text and column 1 its Count(*), matching the order in both
            // query strings above.
            Action<SQLiteDataReader> readAction = (sqReader =>
            {
                string text = sqReader.GetString(0);
                int count = sqReader.GetInt32(1);
                action(text, count);
            });
            // CancellationToken.None is passed, so this scan cannot be cancelled by the caller.
            RunQueryWithAction(readAction, query_sqlformat, CancellationToken.None, parameters);
        }

        /// <summary>
        /// Clears Preferred on every fact of the given owner and fact type except ignoredFact, then
        /// returns the IDs of those facts. Example: owner 10 with facts 1, 2 and 3 of one type and
        /// ignoredFact 2 updates 1 and 3 and returns [1, 3]. The list is empty when nothing was
        /// updated.
        /// </summary>
        public IList<Int64> ResetPreferredFlag(Int64 linkID, Int32 linkTableID, Int64 factTypeID, Int64? ignoredFact = null)
        {
            IList<Int64> preferredFacts = new List<Int64>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;
                DoCommitIfRequired(conn);
                // The same parameter objects are added both to the UPDATE command in
                // UpdateFactPreferred and to the SELECT below, so both use identical values.
                SQLiteParameter linkIDParam = new SQLiteParameter { Value = linkID };
                SQLiteParameter linkTableIDParam = new SQLiteParameter { Value = linkTableID };
                SQLiteParameter factTypeIDParam = new SQLiteParameter { Value = factTypeID };
                SQLiteParameter ignoredFactParam = null;
                // ignoredFactParam stays null when no fact is excluded; every later use checks
                // ignoredFact first.
                if (ignoredFact != null)
                    ignoredFactParam = new SQLiteParameter { Value = ignoredFact };
                // When the update touched no rows the SELECT is skipped and the empty list is
                // returned.
                if (UpdateFactPreferred(ignoredFact, linkIDParam, linkTableIDParam, factTypeIDParam, ignoredFactParam) <= 0) 
                    return;
                // The SELECT repeats the UPDATE's filter, so it returns the same set of facts that
                // were just cleared.
                string query_sqlformat = ignoredFact != null ? "SELECT Fact.ID FROM Fact WHERE LinkID = ? AND LinkTableID = ? AND FactTypeID = ? AND ID <> ?" : "SELECT Fact.ID FROM Fact WHERE LinkID = ? AND LinkTableID = ? AND FactTypeID = ?";
                using (var cache = GetSQLiteCommand(query_sqlformat))
                {
                    cache.Object.Parameters.Add(linkIDParam);
                    cache.Object.Parameters.Add(linkTableIDParam);
                    cache.Object.Parameters.Add(factTypeIDParam);
                    if (ignoredFact != null)
                        cache.Object.Parameters.Add(ignoredFactParam);
                    using (SQLiteDataReader sqReader = cache.Object.ExecuteReader())
                    {
                        for (; sqReader.Read(); )
                            preferredFacts.Add(sqReader.GetInt64(0));
                    }
                }
            });
            return preferredFacts;
        }

        /// <summary>
        /// Runs the Preferred = 0 update and returns the number of rows SQLite reports as changed.
        /// When journaling is allowed, it first gathers the IDs that the update will touch and
        /// afterwards writes one Update journal entry per ID. ignoredFactParam must be non-null
        /// whenever ignoredFact has a value.
        /// </summary>
        private Int32 UpdateFactPreferred(Int64? ignoredFact, SQLiteParameter linkIDParam, SQLiteParameter linkTableIDParam, SQLiteParameter factTypeIDParam, SQLiteParameter ignoredFactParam)
        {
            IList<Int64> oldValIds = null;
            // The IDs are gathered before the UPDATE runs, using the same filter, so the journal
            // lists exactly the rows the update changes.
            if (IsJournalAllowed())
                oldValIds = ignoredFact != null
                                ? GetIdOfObjectsByFilter("LinkID = ? AND LinkTableID = ? AND FactTypeID = ? AND ID <> ?", true, new object[] {linkIDParam.Value, linkTableIDParam.Value, factTypeIDParam.Value, ignoredFactParam.Value})
                                : GetIdOfObjectsByFilter("LinkID = ? AND LinkTableID = ? AND FactTypeID = ?", true, new object[] { linkIDParam.Value, linkTableIDParam.Value, factTypeIDParam.Value });

            // Two fixed strings differ only in the trailing ID <> ? clause; the parameters added
            // below must match whichever one is chosen.
            string query_sqlformat = ignoredFact != null ? "UPDATE " + TableName + " SET Preferred = 0 WHERE LinkID = ? AND LinkTableID = ? AND FactTypeID  = ? AND ID <> ?" : "UPDATE " + TableName + " SET Preferred = 0 WHERE LinkID = ? AND LinkTableID = ? AND FactTypeID  = ?";
            using (var cache = GetSQLiteCommand(query_sqlformat))
            {
                cache.Object.Parameters.Add(linkIDParam);
                cache.Object.Parameters.Add(linkTableIDParam);
                cache.Object.Parameters.Add(factTypeIDParam);
                if (ignoredFact != null)
                    cache.Object.Parameters.Add(ignoredFactParam);
                Int32 result = cache.Object.ExecuteNonQuery();
                // oldValIds is null when journaling was not allowed before the update, so the
                // check guards against a journal state that changes between the two calls.
                if (IsJournalAllowed() && oldValIds != null)
                {
                    // One dictionary instance is shared by all journal entries, each recording
                    // Preferred set to 0.
                    Dictionary<string, object> parameters = new Dictionary<string, object> { { "Preferred", 0 } };
                    foreach (Int64 itemId in oldValIds)
                        AddOperationToJournal(Journal.OperationType.Update, itemId, parameters);
                }
                return result;
            }
        }

        /// <summary>
        /// Sets Preferred to 1 on a single fact and journals that change when allowed; unlike most
        /// methods here, it commits nothing before the update.
        /// </summary>
        public void SetPreferredFlag(Int64 factID)
        {
            ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                        return;
                    // An ID that does not exist updates no row, but the journal entry below is
                    // still written.
                    using (var cache = GetSQLiteCommand("UPDATE Fact SET Preferred = 1 WHERE ID = ?"))
                    {
                        cache.Object.Parameters.Add(new SQLiteParameter { Value = factID });
                        cache.Object.ExecuteNonQuery();
                    }
                    if (IsJournalAllowed())
                    {
                        Dictionary<string, object> parameters = new Dictionary<string, object> { { "Preferred", 1 } };
                        AddOperationToJournal(Journal.OperationType.Update, factID, parameters);
                    }
                });
        }

        /// <summary>
        /// Returns one (fact ID, source ID, person ID) tuple per SourceLink on facts linked to
        /// people, so a fact with two citations yields two tuples. A null or empty peopleFilter
        /// means all people. longOperation selects the long queue instead of the main one.
        /// </summary>
        public IList<Tuple<Int64, Int64, Int64>> FindFactAndCitationsForPeople(IList<Int64> peopleFilter, bool amongPreferedFactsOnly, bool longOperation)
        {
            List<Tuple<Int64, Int64, Int64>> result = new List<Tuple<Int64, Int64, Int64>>();
            // The cast gives the conditional a delegate type, because C# cannot infer one from two
            // method groups.
            Action<Action<SQLiteConnection>> queueAction = longOperation ? (Action<Action<SQLiteConnection>>)ExecuteCommandByLongQueueSync : ExecuteCommandSync;
            queueAction(conn =>
                {
                    if (conn == null)
                        return;
                    var query_sqlformat = String.Empty;
                    string tableNameWithIDs_presended = null;
                    if (peopleFilter != null && peopleFilter.Count > 0)
                    {
                        // The "N" format yields 32 hex digits with no hyphens, so the name is a
                        // valid identifier and unique for this call.
                        tableNameWithIDs_presended = "TempIDs_" + Guid.NewGuid().ToString("N");
                        SQLiteHelpers.WriteListIntoTemporaryTable(conn, peopleFilter, tableNameWithIDs_presended, null, true);
                        // In SQLite a CROSS JOIN keeps the left table as the outer loop, so the
                        // small ID table drives the lookup into Fact.
                        query_sqlformat = "SELECT Fact.ID, SourceLink.SourceID, Fact.LinkID FROM " + tableNameWithIDs_presended + " CROSS JOIN Fact on " + tableNameWithIDs_presended + ".ID = Fact.LinkID JOIN SourceLink ON Fact.ID = SourceLink.LinkID WHERE SourceLink.LinkTableID = ? and Fact.LinkTableID = ?";
                    }
                    else
                    {
                        query_sqlformat = "SELECT Fact.ID, SourceLink.SourceID, Fact.LinkID FROM Fact JOIN SourceLink ON Fact.ID = SourceLink.LinkID WHERE SourceLink.LinkTableID = ? and Fact.LinkTableID = ?";
                    }
                    // The optional Preferred filter is appended after the WHERE clause, separated
                    // by the space in the format string below.
                    var onlyPreferEnum = string.Empty;
                    if (amongPreferedFactsOnly)
                        onlyPreferEnum = "AND Fact.Preferred = 1";
                    string queryTotalString = String.Format("{0} {1}", query_sqlformat, onlyPreferEnum);
                    // The command is created directly on conn rather than taken from the command
                    // cache, and is disposed in the finally block.
                    SQLiteCommand cache = new SQLiteCommand(queryTotalString, conn);
                    // The first value binds SourceLink.LinkTableID to the Fact index, the second
                    // binds Fact.LinkTableID to the Person index, matching the placeholder order.
                    cache.Parameters.Add(new SQLiteParameter { Value = TableIndexes.Fact });
                    cache.Parameters.Add(new SQLiteParameter { Value = TableIndexes.Person });
                    try
                    {
                        using (var sqReader = cache.ExecuteReader())
                        {
                            if (sqReader.HasRows)
                            {
                                while (sqReader.Read())
                                    result.Add(new Tuple<Int64, Int64, Int64>(sqReader.GetInt64(0), sqReader.GetInt64(1), sqReader.GetInt64(2)));
                            }
                        }
                    }
                    finally
                    {
                        cache.Dispose();
                    }
                    // The temporary table is dropped only after the reader and command are
                    // disposed.
                    if (tableNameWithIDs_presended != null)
                    {
                        using (var command = new SQLiteCommand(conn))
                        {
                            command.CommandText = string.Format("DROP TABLE IF EXISTS " + tableNameWithIDs_presended);
                            command.ExecuteNonQuery();
                        }
                    }
                });
            return result;
        }

        /// <summary>
        /// Returns (fact ID, source ID, partner ID) tuples for cited relationship facts, with up to
        /// two tuples per row, one for each non-null partner. With a filter, a partner is kept only
        /// if it is in peopleFilter. Example: a relationship of persons 4 and 9 with filter [4]
        /// yields only the tuple for 4.
        /// </summary>
        public System.Collections.Generic.IList<Tuple<long, long, long>> FindFactAndCitationsForRelationships(System.Collections.Generic.IList<long> peopleFilter, bool amongPreferedFactsOnly, bool longOperation)
        {
            List<Tuple<Int64, Int64, Int64>> result = new List<Tuple<Int64, Int64, Int64>>();
            Action<Action<SQLiteConnection>> queueAction = longOperation ? (Action<Action<SQLiteConnection>>)ExecuteCommandByLongQueueSync : ExecuteCommandSync;
            queueAction(conn =>
                {
                    if (conn == null)
                        return;
                    // {0} takes the optional join on the ID table and {1} the optional Preferred
                    // filter; String.Format writes a null argument as an empty string.
                    const string query_sqlformat = "SELECT Fact.ID, SourceLink.SourceID, Relationship.Person1ID, Relationship.Person2ID FROM Fact JOIN SourceLink ON Fact.ID = SourceLink.LinkID JOIN Relationship ON Relationship.ID = Fact.LinkID  {0} WHERE SourceLink.LinkTableID = ? and Fact.LinkTableID = ? {1}";
                    string tableNameWithIDs_presended = null;
                    string joinStatement = null;
                    if (peopleFilter != null && peopleFilter.Count > 0)
                    {
                        tableNameWithIDs_presended = "TempIDs_" + Guid.NewGuid().ToString("N");
                        SQLiteHelpers.WriteListIntoTemporaryTable(conn, peopleFilter, tableNameWithIDs_presended, null, true);
                        // The OR join lets a relationship match when either partner is listed; if
                        // both are listed, the row is returned twice.
                        joinStatement = String.Format("JOIN {0} ON (({0}.ID = Relationship.Person1ID)  OR ({0}.ID = Relationship.Person2ID))", tableNameWithIDs_presended);
                    }
                    var onlyPreferEnum = string.Empty;
                    if (amongPreferedFactsOnly)
                        onlyPreferEnum = "AND Fact.Preferred = 1";
                    // Without a filter, joinStatement is null, so the query covers every
                    // relationship fact with a citation.
                    string queryTotalString = String.Format(query_sqlformat, joinStatement, onlyPreferEnum);
                    SQLiteCommand cache = new SQLiteCommand(queryTotalString, conn);
                    cache.Parameters.Add(new SQLiteParameter { Value = TableIndexes.Fact });
                    cache.Parameters.Add(new SQLiteParameter { Value = TableIndexes.Relationship });
                    try
                    {
                        using (var sqReader = cache.ExecuteReader())
                        {
                            if (sqReader.HasRows)
                            {
                                while (sqReader.Read())
                                {
                                    long factId = sqReader.GetInt64(0);
                                    long sourceId = sqReader.GetInt64(1);
                                    if (!sqReader.IsDBNull(2))
                                    {
                                        long person1Id = sqReader.GetInt64(2);
                                        // Contains scans the list for each row, so the cost grows
                                        // with filter size times row count.
                                        if (tableNameWithIDs_presended == null || peopleFilter.Contains(person1Id))
                                            result.Add(new Tuple<Int64, Int64, Int64>(factId, sourceId, person1Id));
                                    }
                                    if (!sqReader.IsDBNull(3))
                                    {
                                        long person2Id = sqReader.GetInt64(3);
                                        if (tableNameWithIDs_presended == null || peopleFilter.Contains(person2Id))
                                            result.Add(new Tuple<Int64, Int64, Int64>(factId, sourceId, person2Id));
                                    }
                                }
                                // Tuples compare by value, so Distinct collapses the copies
                                // produced when both partners matched the OR join. Example: with
                                // filter [4, 9] the row appears twice and each copy adds (f, s, 4)
                                // and (f, s, 9); two tuples remain.
                                result = result.Distinct().ToList();
                            }
                        }
                    }
                    finally
                    {
                        cache.Dispose();
                    }
                    if (tableNameWithIDs_presended != null)
                    {
                        using (var command = new SQLiteCommand(conn))
                        {
                            command.CommandText = string.Format("DROP TABLE IF EXISTS " + tableNameWithIDs_presended);
                            command.ExecuteNonQuery();
                        }
                    }
                });
            return result;
        }

        /// <summary>
        /// Builds a SELECT * on Fact for one link table, with optional Preferred and fact-type
        /// filters and the LinkID restricted to the IDs table. Example: factTypeIds [3, 7] adds
        /// "AND FactTypeID IN (3,7)". ORDER BY LinkID is what lets the reader group rows.
        /// </summary>
        private string GetQueryFactsForLinkedObjects(TableIndexes linkTable, string tableNameWithIDs, IList<int> factTypeIds = null, bool onlyPreferred = false)
        {
            // Fact type IDs are joined into the SQL text as a literal list, not bound as
            // parameters.
            var factTypeIdsStr = (factTypeIds != null) ? String.Format("({0})", string.Join<int>(",", factTypeIds)) : null; 
            string query = String.Format("SELECT * FROM {0} WHERE "
                + String.Format("{0} = {1} ", "LinkTableID", (int)linkTable)
                + (onlyPreferred ? String.Format("AND {0} = 1 ", "Preferred") : String.Empty)
                + (factTypeIds != null ? String.Format("AND {0} IN {1} ", "FactTypeID", factTypeIdsStr) : String.Empty)
                + String.Format("AND {0} IN (SELECT {1} FROM {2}) ", "LinkID", "ID", tableNameWithIDs)
                + String.Format("ORDER BY {0}", "LinkID"), TableName);
            return query;
        }

        /// <summary>
        /// Builds a UNION of two SELECTs that both start with a LookupID column. Facts linked
        /// directly to a listed person use their LinkID; relationship facts take the ID of the
        /// listed partner. A relationship fact therefore appears once per listed partner, and UNION
        /// keeps both rows because their LookupID values differ.
        /// </summary>
        private string GetQueryFactsForPeople(string tableNameWithIDs, IEnumerable<int> factTypeIds = null, bool onlyPreferred = false)
        {
            var factTypeIdsStr = (factTypeIds != null) ? String.Format("({0})", string.Join(",", factTypeIds)) : null;
            // The inner String.Format calls run first; the outer call then fills {0} with
            // LookupID, {1} with TableName, {2} with the IDs table and {3} with "LinkID", and the
            // closing ORDER BY {0} sorts by LookupID.
            string query = String.Format("SELECT {3} as {0}, * FROM {1} WHERE "
                                         + (onlyPreferred ? String.Format("{0} = 1 AND ", "Preferred") : String.Empty)
                                         + String.Format("{0} = {1} ", "LinkTableID", (int)TableIndexes.Person) //Get facts directly linked to person, e.g. Title.
                                         + (factTypeIds != null ? String.Format("AND {0} IN {1} ", "FactTypeID", factTypeIdsStr) : String.Empty)
                                         + String.Format("AND {0} IN {1} ", "LinkID", tableNameWithIDs)
                                         + "UNION "
                                         + "SELECT r.{0} as {0}, f.* FROM {1} f " //Get facts linked by Relationship, e.g. Marriage.
                                         + "JOIN (SELECT p.ID as {0}, r2.* FROM Relationship r2 JOIN {2} p ON r2.Person1ID = p.ID OR r2.Person2ID = p.ID ) r "
                                         + "ON r.ID = f.LinkID "
                                         + "WHERE " 
                                         + (onlyPreferred ? String.Format("{0} = 1 AND ", "Preferred") : String.Empty)
                                         + String.Format("{0} = {1} ", "LinkTableID", (int)TableIndexes.Relationship)
                                         + (factTypeIds != null ? String.Format("AND f.{0} IN {1} ", "FactTypeID", factTypeIdsStr) : String.Empty)
                                         + "ORDER BY {0}",
                                         LookupIDstr, TableName, tableNameWithIDs, "LinkID");
            return query;
        }

        /// <summary>
        /// Groups matching facts by LinkID into lists. It relies on the query's ORDER BY LinkID so
        /// that each ID's rows arrive together; otherwise Dictionary.Add would meet a repeated key.
        /// An empty IDs table name returns an empty dictionary.
        /// </summary>
        private IDictionary<Int32, IEnumerable<IDataObject>> GetFactsForLinkedObjects(TableIndexes linkTable, IList<Int32> linkIds, IList<Int32> factTypeIds = null, bool onlyPreferred = false)
        {
            var result = new Dictionary<Int32, IEnumerable<IDataObject>>();
            ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                        return;
                    // Commits through DatabaseManager.FactProvider rather than this instance's own
                    // commit path.
                    DatabaseManager.FactProvider.Commit();
                    // The helper returns the table's name; a null or empty name ends the lambda
                    // early, leaving the result empty.
                    string tableNameWithIDs = SQLiteHelpers.CreateIDsTempTable(conn, linkIds);
                    if (String.IsNullOrEmpty(tableNameWithIDs))
                        return;
                    string query = GetQueryFactsForLinkedObjects(linkTable, tableNameWithIDs, factTypeIds, onlyPreferred);
                    using (var cache = GetSQLiteCommand(query))
                    {
                        using (var sqReader = cache.Object.ExecuteReader())
                        {
                            IList<IDataObject> facts = null;
                            // prevLinkId starts at 0 and facts at null, so rows with LinkID 0 that
                            // come before any other group are not added.
                            int prevLinkId = 0;
                            while (sqReader.Read())
                            {
                                IDataObject f = CreateDataObjectFromSQLReader(sqReader, false, true);
                                if (f != null)
                                {
                                    // A new list starts whenever LinkID changes; with sorted rows
                                    // each ID gets exactly one list.
                                    int linkId = IntegralUnboxing.ToInt32(f["LinkID"]);
                                    if (linkId != prevLinkId)
                                    {
                                        prevLinkId = linkId;
                                        facts = new List<IDataObject>();
                                        result.Add(linkId, facts);
                                    }
                                    if (facts != null)
                                        facts.Add(f);
                                }
                            }
                        }
                    }
                    // The temporary table is removed only after reading finishes normally.
                    SQLiteHelpers.DeleteIDsTempTable(conn, tableNameWithIDs);
                });
            return result;
        }

        /// <summary>
        /// Groups facts for the listed people by the query's LookupID column. The person,
        /// relationship and fact providers are committed first because the query joins all three
        /// tables.
        /// </summary>
        private IDictionary<Int32, IEnumerable<IDataObject>> GetAllFactsForPeople(IList<Int32> peopleIds, IList<Int32> factTypeIds = null, bool onlyPreferred = false)
        {
            Dictionary<Int32, IEnumerable<IDataObject>> result = new Dictionary<Int32, IEnumerable<IDataObject>>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;
                DatabaseManager.FactProvider.Commit();
                DatabaseManager.PersonProvider.Commit();
                DatabaseManager.RelationshipProvider.Commit();
                string tableNameWithIDs = SQLiteHelpers.CreateIDsTempTable(conn, peopleIds);
                if (String.IsNullOrEmpty(tableNameWithIDs))
                    return;
                // LookupID is placed at index 0 of the column names so the mapped columns line up
                // with the query, whose first column is the lookup alias.
                List<String> extColNames = ColumnNames.ToList();
                extColNames.Insert(0, LookupIDstr);
                // The set holding index 0 is passed to the reader mapping together with the
                // extended column list.
                HashSet<Int32> nonNullableKeys = new HashSet<int> { 0 };
                string query = GetQueryFactsForPeople(tableNameWithIDs, factTypeIds, onlyPreferred);
                using (var cache = GetSQLiteCommand(query))
                {
                    using (var sqReader = cache.Object.ExecuteReader())
                    {
                        IList<IDataObject> facts = null;
                        // Rows arrive ordered by LookupID, so comparing against the previous ID is
                        // enough to start each person's list once.
                        int prevLookupId = 0;
                        while (sqReader.Read())
                        {
                            IDataObject f = CreateDataObjectFromSQLReader(sqReader, false, extColNames, true, true, nonNullableKeys);
                            if (f != null)
                            {
                                // A null LookupID becomes 0, and rows with 0 are skipped rather
                                // than grouped.
                                int lookupId = ((Int32?) IntegralUnboxing.FromDbToNInt32(sqReader.GetValue(0))) ?? 0;
                                if (lookupId != 0)
                                {
                                    if (lookupId != prevLookupId)
                                    {
                                        prevLookupId = lookupId;
                                        facts = new List<IDataObject>();
                                        result.Add(lookupId, facts);
                                    }
                                    if (facts != null)
                                        facts.Add(f);
                                }
                            }
                        }
                    }
                }
                SQLiteHelpers.DeleteIDsTempTable(conn, tableNameWithIDs);
            });
            return result;
        }

        /// <summary>
        /// Public entry point for the interface; all the work happens in GetAllFactsForPeople.
        /// </summary>
        public IDictionary<Int32, IEnumerable<IDataObject>> GetFactsForPeople(IList<Int32> peopleIds, IList<Int32> factTypeIds = null, bool onlyPreferred = false)
        {
            return GetAllFactsForPeople(peopleIds, factTypeIds, onlyPreferred);
        }

        public IDictionary<Int32, IEnumerable<IDataObject>> GetFactsForRelationships(IList<Int32> relationshipsIds, IList<Int32> factTypeIds = null, bool onlyPreferred = false)
        {
            // Relationships are committed here, outside the queue; GetFactsForLinkedObjects then
            // commits facts inside its own queued lambda.
            DatabaseManager.RelationshipProvider.Commit();
            return GetFactsForLinkedObjects(TableIndexes.Relationship, relationshipsIds, factTypeIds, onlyPreferred);
        }

        /// <summary>
        /// Returns the (RowId, ID) of the first fact after startSearchingFromRowId that matches
        /// regexp, or null. Facts with FactTypeID 1 are tested on their formatted name; all others
        /// on formatted place, short place, text or date. Passing back a returned RowId continues
        /// the search. Example: after (120, 45), pass 120.
        /// </summary>
        public Tuple<Int64, Int64> FindFactsByRegexp(string regexp, Int64 startSearchingFromRowId)
        {
            Tuple<Int64, Int64> result = null;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // regexp is placed inside SQL string literals, so single quotes are doubled; this
                // reassigns the captured parameter itself.
                regexp = regexp.Replace("'", "''");

                DatabaseManager.FactProvider.Commit();
                DatabaseManager.PlaceProvider.Commit();

                // Each custom SQL function receives its own registered parameter object,
                // identified by a new GUID passed as the first SQL argument.
                Guid paramId1 = Guid.NewGuid();
                CustomFunctionParameterProvider.Instance.AddParameter(paramId1, new FormattingFunctionParameterBase(null));
                // FactTypeID 1 rows are matched only through FORMAT_FACT_NAME; the query below
                // excludes them from the other four conditions.
                string whereCondition_fullname = "FactTypeID = 1 AND FORMAT_FACT_NAME('" + paramId1.ToString() + "', ID, FactTypeID, Text, PlaceID, Date) REGEXP '" + regexp +
                                                 "'";

                Guid paramId2 = Guid.NewGuid();
                CustomFunctionParameterProvider.Instance.AddParameter(paramId2, new FormattingFunctionParameterBase(null));
                // The scalar subquery supplies the place's Name column to FORMAT_FACT_PLACE, or
                // NULL when no place row matches.
                string whereCondition_diffName =
                    "FORMAT_FACT_PLACE('" + paramId2.ToString() + "', ID, FactTypeID, Text, PlaceID, Date, (SELECT Place.Name FROM Place WHERE Place.ID = Fact.PlaceId LIMIT 1) ) REGEXP '" + regexp + "'";

                Guid paramId3 = Guid.NewGuid();
                CustomFunctionParameterProvider.Instance.AddParameter(paramId3, new FormattingFunctionParameterBase(null));
                // This condition differs from the one above by passing the place's DisplayName
                // instead of Name.
                string whereCondition_placeShort =
                    "FORMAT_FACT_PLACESHORT('" + paramId3.ToString() + "', ID, FactTypeID, Text, PlaceID, Date, (SELECT Place.DisplayName FROM Place WHERE Place.ID = Fact.PlaceId LIMIT 1)) REGEXP '" +
                    regexp + "'";

                Guid paramId4 = Guid.NewGuid();
                CustomFunctionParameterProvider.Instance.AddParameter(paramId4, new FormattingFunctionParameterBase(null));
                string whereCondition_text = "FORMAT_FACT_TEXT('" + paramId4.ToString() + "', ID, FactTypeID, Text, PlaceID, Date) REGEXP '" + regexp + "'";

                Guid paramId5 = Guid.NewGuid();
                CustomFunctionParameterProvider.Instance.AddParameter(paramId5, new FormattingFunctionParameterBase(null));
                string whereCondition_date = "FORMAT_FACT_DATE('" + paramId5.ToString() + "', ID, FactTypeID, Text, PlaceID, Date) REGEXP '" + regexp + "'";

                // RowId > start with LIMIT 1 returns only the next match; the start value is
                // formatted into the text as a number.
                string query_sqlformat = "SELECT RowId, ID FROM Fact WHERE ((" + whereCondition_fullname + ")  OR  (FactTypeID != 1 AND (" + whereCondition_diffName + " OR " +
                    whereCondition_placeShort + " OR " + whereCondition_text + " OR " + whereCondition_date + ")))" + String.Format("AND RowId > {0} LIMIT 1", startSearchingFromRowId);

                try
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = query_sqlformat;
                        using (SQLiteDataReader sqReader = cmd.ExecuteReader())
                        {
                            if (sqReader.Read())
                            {
                                Int64 rowId = sqReader.GetInt64(0);
                                Int64 factId = sqReader.GetInt64(1);

                                result = new Tuple<Int64, Int64>(rowId, factId);
                            }
                            ;
                        }
                    }
                }
                finally
                {
                    // All five parameter registrations are removed in finally, so they are
                    // released even when the query throws.
                    CustomFunctionParameterProvider.Instance.RemoveParameter(paramId1);
                    CustomFunctionParameterProvider.Instance.RemoveParameter(paramId2);
                    CustomFunctionParameterProvider.Instance.RemoveParameter(paramId3);
                    CustomFunctionParameterProvider.Instance.RemoveParameter(paramId4);
                    CustomFunctionParameterProvider.Instance.RemoveParameter(paramId5);
                }
            });
            return result;
        }

        /// <summary>
        /// Returns (person ID, fact ID) pairs for facts at the given places, both those linked
        /// directly to people and those linked to relationships, where each matching partner gets a
        /// pair. Rows are sorted by FullNameReversed and then by localized fact type name. A null
        /// placeIds returns an empty list.
        /// </summary>
        public IList<Tuple<Int64, Int64>> GetPeopleAndFactsForPlace(IEnumerable<Int64> placeIds)
        {
            List<Tuple<Int64, Int64>> result = new List<Tuple<Int64, Int64>>();
            ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    if (placeIds == null) return;

                    var idsTmpTableName = string.Empty;
                    try
                    {
                        // The localized fact type table is emptied and filled again on every call,
                        // so fact types added since the last call are in it.
                        using (var createTempFactTypeLocalized = new SQLiteCommand(conn))
                        {
                            // The table is temporary, so it belongs to this connection, and IF NOT
                            // EXISTS lets later calls on the same connection reuse it.
                            createTempFactTypeLocalized.CommandText = "CREATE TEMPORARY TABLE IF NOT EXISTS Temp_FactTypeLocalizedNames (ID INTEGER, NAME NVARCHAR(1001))";
                            createTempFactTypeLocalized.ExecuteNonQuery();
                            createTempFactTypeLocalized.CommandText = "DELETE FROM Temp_FactTypeLocalizedNames";
                            createTempFactTypeLocalized.ExecuteNonQuery();
                            createTempFactTypeLocalized.CommandText = "INSERT INTO Temp_FactTypeLocalizedNames SELECT Id, FACT_TYPE_LOCALIZE(Id, Name) FROM FactType";
                            createTempFactTypeLocalized.ExecuteNonQuery();
                        }
                        // Place IDs are cast to int, and the created table's name is inserted
                        // directly after IN in both branches of the query.
                        idsTmpTableName = SQLiteHelpers.CreateIDsTempTable(conn, placeIds.Select(id => (int)id).ToList(), false, false);
                        // UNION ALL keeps duplicate pairs, and the relationship branch adds one
                        // row for each partner joined through the OR condition.
                        string tables1 = "SELECT PersonId, FactId, FullNameReversed, Temp_FactTypeLocalizedNames.Name FROM " +
                                            "(" +
                                               "SELECT Person.Id as PersonId, Person.FullNameReversed, Fact.ID as FactId, Fact.FactTypeId " +
                                               "FROM Fact " +
                                               "JOIN Relationship ON Relationship.ID = Fact.LinkID " +
                                               "JOIN Person ON (Person.ID = Relationship.Person1ID OR Person.ID = Relationship.Person2ID) " +
                                               "WHERE Fact.PlaceID IN " + idsTmpTableName + 
                                               " AND Fact.LinkTableID = @relationshipTableId " +
                                            "UNION " +
                                               "ALL SELECT Person.Id as PersonId, Person.FullNameReversed, Fact.ID as FactId, Fact.FactTypeId " +
                                                "FROM Fact " +
                                                "JOIN Person ON Person.ID = Fact.LinkID " +
                                                "WHERE Fact.PlaceID IN " + idsTmpTableName + " > 0 " +
                                                "AND Fact.LinkTableID = @personTableId" +
                                           ") " +
                                            "JOIN Temp_FactTypeLocalizedNames ON Temp_FactTypeLocalizedNames.ID = FactTypeId " +
                                        "ORDER BY FullNameReversed ASC, Temp_FactTypeLocalizedNames.Name ASC";
                        using (var cache = GetSQLiteCommand(tables1))
                        {
                            // The two parameters are named, so they bind by name to
                            // @relationshipTableId and @personTableId rather than by position.
                            var linkTableIdParam = new SQLiteParameter { ParameterName = "@relationshipTableId", Value = TableIndexes.Relationship };
                            cache.Object.Parameters.Add(linkTableIdParam);
                            linkTableIdParam = new SQLiteParameter { ParameterName = "@personTableId", Value = TableIndexes.Person };
                            cache.Object.Parameters.Add(linkTableIdParam);

                            cache.Object.ExecuteNonQuery();
                            using (var sqReader = cache.Object.ExecuteReader())
                            {
                                if (sqReader.HasRows)
                                {
                                    // Only the person and fact IDs are read; the name columns
                                    // exist only for the ORDER BY.
                                    while (sqReader.Read())
                                    {
                                        Int64 personId = sqReader.GetInt64(0);
                                        Int64 factId = sqReader.GetInt64(1);
                                        
                                        result.Add(new Tuple<Int64, Int64>(personId, factId));
                                    }
                                };
                            }
                        }
                    }
                    finally
                    {
                        // The temporary table is deleted only if it was created, and the finally
                        // block runs this even when the query throws.
                        if (!String.IsNullOrEmpty(idsTmpTableName))
                        {
                            SQLiteHelpers.DeleteIDsTempTable(conn, idsTmpTableName);
                        }
                    }
                });
            return result;
        }

        /// <summary>
        /// Counts distinct facts linked to the listed people, either directly with LinkTableID 5 or
        /// through a relationship with either partner listed, with LinkTableID 7. Example: person 4
        /// with 3 facts, person 9 with 2, and their shared relationship with 1 fact gives 6, since
        /// the shared fact counts once.
        /// </summary>
        public long GetFactCountAssociatedWithPersons(IList<long> personList)
        {
            long result = 0;
            ExecuteCommandSync(connection =>
            {
                if (connection == null)
                    return;
                // The as cast yields null when MainOperationQueue does not implement
                // ISQLiteCommandCacheManager, and that value is passed on as is.
                ISQLiteCommandCacheManager manager = MainOperationQueue as ISQLiteCommandCacheManager;
                DoCommitIfRequired(connection, manager);
                DatabaseManager.RelationshipProvider.Commit();

                // The ID table is created through MainOperationQueue and disposed in finally
                // whether or not the query succeeds.
                SQLiteIDsTempTable idsTmpTable = new SQLiteIDsTempTable(MainOperationQueue);
                idsTmpTable.SetIDs(personList);
                
                try
                {
                    // UNION drops repeats, so a relationship fact counts once even when both
                    // partners are in personList.
                    string query =
                        "SELECT COUNT() FROM ( " +
                              "SELECT Fact.ID FROM Fact " +
                              "JOIN " + idsTmpTable.TempTableName + " ON Fact.LinkID = " + idsTmpTable.TempTableName + ".ID " +
                                "WHERE Fact.LinkTableID = 5 " +
                              " UNION " +
                             "SELECT Fact.ID FROM Fact " +
                             "JOIN " +
                               "(SELECT Relationship.ID as RelationshipID " +
                                "FROM Relationship JOIN " + idsTmpTable.TempTableName + " ON Relationship.Person1ID = " + idsTmpTable.TempTableName + ".ID OR Relationship.Person2ID = " + idsTmpTable.TempTableName + ".ID) AS RelationshipJoined " +
                               "ON Fact.LinkID = RelationshipJoined.RelationshipID " +
                             "WHERE Fact.LinkTableID = 7 )";

                    using (var command = new SQLiteCommand(query, connection))
                    {
                        // COUNT() always returns a single row, and the null check leaves the
                        // result at 0 if ExecuteScalar still returns nothing.
                        object scalarResult = command.ExecuteScalar();
                        if (scalarResult != null)
                            result = IntegralUnboxing.ToInt64(scalarResult);
                    }
                }
                finally
                {
                    idsTmpTable.Dispose();
                }
            });
            return result;
        }

        /// <summary>
        /// Returns (ID, Text) for every fact with non-null text, excluding the four fact type IDs
        /// written into the query.
        /// </summary>
        public IList<Tuple<long, string>> GetFactInfoForSpellCheck()
        {
            IList<Tuple<Int64, String>> result = new List<Tuple<Int64, String>>();
            ExecuteCommandSync(connection =>
            {
                if (connection == null)
                    return;

                ISQLiteCommandCacheManager manager = MainOperationQueue as ISQLiteCommandCacheManager;
                DoCommitIfRequired(connection, manager);
                // The excluded fact type IDs are formatted straight into the SQL, not bound as
                // parameters.
                string query = string.Format("SELECT ID, Text FROM {0} WHERE Text is not null and FactTypeID not in ({1}, {2}, {3}, {4})"
                    , TableName
                    , 48
                    , 1
                    , 85
                    , 46
                    );
                using (var cache = GetSQLiteCommand(query))
                {
                    using (SQLiteDataReader reader = cache.Object.ExecuteReader())
                    {
                        // This return leaves only the lambda; the method still returns the empty
                        // list created above.
                        if (!reader.HasRows)
                            return;

                        while (reader.Read())
                        {
                            result.Add(new Tuple<long, string>(reader.GetInt64(0), reader.GetString(1)));
                        }
                    }
                }
            });
            return result;
        }

        #endregion

        public IEnumerable<Int64> GetFactIdsByPlaceId(Int64 placeId)
        {
            // Delegates to the base filter lookup, binding placeId to the single placeholder.
            return GetIdOfObjectsByFilter("PlaceId = ?", false, new object[] {placeId});
        }

        public IEnumerable<Int64> GetFactIdsByNoteId(Int64 noteId)
        {
            // Finds the fact that note n is attached to when the note's LinkTableId is the Fact
            // index, which is interpolated into the SQL as an integer.
            string query_sqlformat = "SELECT f.Id FROM Fact f INNER JOIN Note n " +
                $" ON f.Id = n.LinkId AND n.LinkTableId = {(int)TableIndexes.Fact} " +
                "WHERE n.Id = ?";
            return GetObjectIDsByQuery(query_sqlformat, new object[] { noteId });
        }

        /// <summary>
        /// Returns a flat list of (person ID, fact) pairs for facts with no SourceLink citation,
        /// covering facts linked directly to the listed people and relationship facts of either
        /// partner. A relationship fact appears once for each listed partner. A null personIds is
        /// treated as an empty list.
        /// </summary>
        public IEnumerable<Tuple<Int32, IDataObject>> GetPersonFactsForUnDocumentedFactsReport(IEnumerable<Int32> personIds, Boolean preferredOnly)
        {
            var result = new List<Tuple<Int32, IDataObject>>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;
                DatabaseManager.FactProvider.Commit();
                DatabaseManager.PersonProvider.Commit();
                DatabaseManager.RelationshipProvider.Commit();

                // ToList makes a single pass over the enumerable, so a lazy sequence is not read
                // again.
                var idsList = personIds?.ToList() ?? new List<Int32>();
                string tableNameWithIDs = SQLiteHelpers.CreateIDsTempTable(conn, idsList);
                if (string.IsNullOrEmpty(tableNameWithIDs))
                    return;
                // As in GetAllFactsForPeople, LookupID is prepended so column 0 of each row maps
                // to the lookup alias.
                List<String> extColNames = ColumnNames.ToList();
                extColNames.Insert(0, LookupIDstr);
                HashSet<Int32> nonNullableKeys = new HashSet<int> { 0 };
                string query = GetQueryPersonFactsForUnDocumentedFactsReport(tableNameWithIDs, preferredOnly);
                using (var cache = GetSQLiteCommand(query))
                {
                    using (var sqReader = cache.Object.ExecuteReader())
                    {
                        while (sqReader.Read())
                        {
                            IDataObject dataObject = CreateDataObjectFromSQLReader(sqReader, false, extColNames, true, true, nonNullableKeys);
                            if (dataObject != null)
                            {
                                // Pairs whose lookup value is null or 0 are dropped.
                                int lookupId = ((Int32?)IntegralUnboxing.FromDbToNInt32(sqReader.GetValue(0))) ?? 0;
                                if (lookupId != 0)
                                    result.Add(Tuple.Create(lookupId, dataObject));
                            }
                        }
                    }
                }
                SQLiteHelpers.DeleteIDsTempTable(conn, tableNameWithIDs);
            });
            return result;
        }

        /// <summary>
        /// Builds three SELECT statements joined with UNION ALL, each starting with a LookupID
        /// alias: the fact's LinkID for person facts, then Person1ID and Person2ID for relationship
        /// facts. The COUNT(*) = 0 subquery keeps only facts with no SourceLink row pointing at
        /// them.
        /// </summary>
        private string GetQueryPersonFactsForUnDocumentedFactsReport(String tempIdsTableName, Boolean preferredOnly)
        {
            // Converts the enum value to an Int32 once, so it can be interpolated into all three
            // SELECT parts.
            Int32 personFactTypeId = (Int32) FactTypeIndexes.FactTypePerson;
            // UNION ALL keeps both rows of a relationship fact when both partners are listed, one
            // under each partner's ID.
            return
                //get all person facts and gather facts without sources
                "SELECT f.LinkID as LookupID, f.* FROM Fact f " +
                $"WHERE (SELECT COUNT(*) FROM SourceLink WHERE SourceLink.LinkID = f.ID AND SourceLink.LinkTableID = {(Int32) TableIndexes.Fact}) = 0 " +
                $"AND f.LinkTableID = {(Int32) TableIndexes.Person} AND f.LinkID IN {tempIdsTableName} " +
                //exclude "Gender" fact
                $"AND f.FactTypeID <> {personFactTypeId} " +
                //only Preferred Person's facts
                (preferredOnly ? "AND f.Preferred = 1 " : String.Empty) +
                " UNION ALL " +
                //get all relationship facts for Person1 and gather facts without sources
                "SELECT r.Person1ID as LookupID, f.* FROM Fact f " +
                $"JOIN Relationship r ON f.LinkID = r.ID AND f.LinkTableID = {(Int32) TableIndexes.Relationship} " +
                $"WHERE (SELECT COUNT(*) FROM SourceLink WHERE SourceLink.LinkID = f.ID AND SourceLink.LinkTableID = {(Int32) TableIndexes.Fact}) = 0 " +
                "AND f.LinkID IN (SELECT ID FROM Relationship WHERE Person1ID IN " + tempIdsTableName + ") " +
                //exclude "Gender" fact
                $"AND f.FactTypeID <> {personFactTypeId} " +
                //only Preferred Person's facts
                (preferredOnly ? "AND f.Preferred = 1 " : String.Empty) +
                " UNION ALL " +
                //get all relationship facts for Person2 and gather facts without sources
                "SELECT r.Person2ID as LookupID, f.* FROM Fact f " +
                $"JOIN Relationship r ON f.LinkID = r.ID AND f.LinkTableID = {(Int32) TableIndexes.Relationship} " +
                $"WHERE (SELECT COUNT(*) FROM SourceLink WHERE SourceLink.LinkID = f.ID AND SourceLink.LinkTableID = {(Int32) TableIndexes.Fact}) = 0 " +
                "AND f.LinkID IN (SELECT ID FROM Relationship WHERE Person2ID IN " + tempIdsTableName + ") " +
                //exclude "Gender" fact
                $"AND f.FactTypeID <> {personFactTypeId} " +
                //only Preferred Person's facts
                (preferredOnly ? "AND f.Preferred = 1" : String.Empty);
        }
    }
}
