/*
 * Serves the Person table of a SQLite family-tree database. It handles person IDs, family names,
 * sort sequence, sorted year columns, column subsets for reports, duplicate search, tree
 * traversal, GUID lookups, email facts and orphan counts. Most methods run their SQL inside an
 * ExecuteCommandSync callback that returns early when the connection is null. Before reading, they
 * flush pending writes through Commit, DoCommitIfRequired, PrepareBeforeRead or the related
 * providers' Commit. Intermediate sets go into temporary tables whose names are fixed or
 * GUID-based, and several methods drop these in finally blocks. The only static state is the
 * lazily built maximum date that DefaultValues uses for new rows.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.CustomTables;
using FTM.Data.DF.DataObjectProvider.Sorted;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Properties;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomTables;
using FTM.Data.DF.Utils;
using FTM.Shared;

using MyFamily.Shared;

using SDNDate = MyFamily.Shared.SDNDate;

#endregion

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    // ReSharper disable once InconsistentNaming
    internal class SQLitePersonProvider : SQLiteDataObjectProvider, IPersonProvider, IPersonProviderForReports,
        IPersonProviderExtended
    {
        /// <summary>
        /// Table name put into every SQL string built here, both directly and through TableName.
        /// </summary>
        public const string cTableName = "Person";
        
        /// <summary>
        /// Built once, from the last day of SDNDate.MaxYear with no modifier. PublicationOnly lets
        /// racing first readers each build a value, but only one is kept. DefaultValues copies its
        /// sort date, modifier and year into all three date groups of a new row.
        /// </summary>
        private static Lazy<Date> _maxDate = new Lazy<Date>(
            () => Date.CreateInstance(SDNDate.Encode(SDNDate.MaxYear, 12, 31, DateModifier.None)),
            LazyThreadSafetyMode.PublicationOnly);

        // ReSharper disable once InconsistentNaming
        public SQLitePersonProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager) =>
            IsNeedUpdateLatestLocalChanges = true;

        /// <summary>
        /// Returns the constant, so the base class and the interpolated SQL below always address
        /// the same table.
        /// </summary>
        public override string TableName => cTableName;

        /// <summary>
        /// Base-class hook: flushes the pending writes of the fact, place, relationship and media
        /// file providers, in that order, each time the base invokes it.
        /// </summary>
        protected override void CommitConstraints()
        {
            DatabaseManager.FactProvider.Commit();
            DatabaseManager.PlaceProvider.Commit();
            DatabaseManager.RelationshipProvider.Commit();
            DatabaseManager.MediaFileProvider.Commit();
        }

        /// <summary>
        /// Column defaults for a new Person row. Each call produces a fresh GUID, zero privacy
        /// flag, zero counters and zero Sequence, and fills the birth, death and marriage sort,
        /// modifier and year columns from the maximum date.
        /// </summary>
        protected override IDictionary<string, object> DefaultValues()
        {
            // Forcing the Lazy here means the first insert pays the cost of building the date;
            // later calls reuse it.
            var date = _maxDate.Value;

            return new Dictionary<string, object>
            {
                {"PersonGUID", Guid.NewGuid()},
                {"Private", 0},
                {"MediaLinkedCounts", 0},
                {"LinkedCounts", 0},
                {"Sequence", 0},
                {"BirthDateSort1", date.SortDate},
                {"BirthDateModifier1", date.SortModifier},
                {"BirthDateYear", date.Year},
                {"DeathDateSort1", date.SortDate},
                {"DeathDateModifier1", date.SortModifier},
                {"DeathDateYear", date.Year},
                {"MarriageDateSort1", date.SortDate},
                {"MarriageDateModifier1", date.SortModifier},
                {"MarriageDateYear", date.Year}
            };
        }

        /// <summary>
        /// Get-only and set to true in the constructor, so it stays true for the life of the
        /// instance.
        /// </summary>
        protected override bool IsNeedUpdateLatestLocalChanges { get; }

        /// <summary>
        /// Returns the first column of the lowest-ID Person row whose ID is not in ignorePersons.
        /// Returns 0 when no such row exists or the connection is null.
        /// </summary>
        public long GetFirstPerson(params long[] ignorePersons)
        {
            long res = 0;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                // Flushes pending writes so that a person added but not yet committed can be the
                // result.
                DoCommitIfRequired(conn);

                string lSQL;
                if (ignorePersons.Length != 0)
                {
                    // Capacity 2n-1 is the exact length of the placeholder list; for n = 3 that is
                    // "?,?,?", five characters.
                    var stringBuilder = new StringBuilder(ignorePersons.Length + ignorePersons.Length - 1);
                    stringBuilder.Append("?");
                    for (var i = 1; i < ignorePersons.Length; i++)
                    {
                        stringBuilder.Append(",?");
                    }

                    // With placeholders only, each ignored ID is bound as a value rather than
                    // written into the SQL text.
                    lSQL = $"SELECT * FROM {TableName} WHERE ID NOT IN ({stringBuilder}) ORDER BY ID LIMIT 1";
                }
                else
                {
                    // An empty ignore array takes this branch, because "IN ()" would not be valid
                    // here.
                    lSQL = $"SELECT * FROM {TableName} ORDER BY ID LIMIT 1";
                }

                using (var lSQLCommand = conn.CreateCommand())
                {
                    lSQLCommand.CommandText = lSQL;

                    // Parameters are positional, so they must be added in the same order as the
                    // "?" marks; an empty array adds none.
                    foreach (long ignorePerson in ignorePersons)
                    {
                        SQLiteParameter param = new SQLiteParameter { Value = ignorePerson };
                        lSQLCommand.Parameters.Add(param);
                    }

                    object result = lSQLCommand.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches and DBNull when the column
                    // holds NULL; both leave res at 0.
                    if (result != null && !DBNull.Value.Equals(result))
                    {
                        res = result.ToInt64();
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Collects the people cited by a source in two ways. A person is cited when a fact on that
        /// person is linked to the source, and both partners are cited when a fact on a
        /// relationship is. The HashSet keeps each ID once, even when a person is reached through
        /// several facts.
        /// </summary>
        public ICollection<long> GetPeopleAssociatedWithSource(long sourceId)
        {
            var ids = new HashSet<long>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                // Flushes this provider and the source link, fact and relationship providers
                // first, so the temporary copy below includes edits still pending in memory.
                DoCommitIfRequired(conn);
                DatabaseManager.SourceLinkProvider.Commit();
                DatabaseManager.FactProvider.Commit();
                DatabaseManager.RelationshipProvider.Commit();

                // The GUID in "N" format (32 hex digits, no dashes) makes the table name unique
                // per call, so concurrent calls on the same connection do not collide.
                var tempTableName = "Temp_FactTable_" + Guid.NewGuid().ToString("N");

                // Copies every fact that the source's links point at. The first "?" restricts
                // links to the Fact table, and the second selects the source.
                string sl = "CREATE TEMPORARY TABLE " + tempTableName + " as SELECT f.* FROM SourceLink sl JOIN " +
                            "Fact f ON sl.LinkID = f.ID AND sl.LinkTableID = ? WHERE sl.SourceID = ? ORDER BY " +
                            "f.LinkTableID";
                using (var sc = conn.CreateCommand())
                {
                    sc.CommandText = sl;

                    // sl.LinkTableID
                    var emailParam = new SQLiteParameter { Value = TableIndexes.Fact };
                    sc.Parameters.Add(emailParam);

                    // SourceID
                    emailParam = new SQLiteParameter { Value = sourceId };
                    sc.Parameters.Add(emailParam);

                    // Must finish before the try block, because both reads below select from this
                    // table.
                    sc.ExecuteNonQuery();
                }

                // The finally block drops the temporary table even if a read throws; DROP ... IF
                // EXISTS keeps it harmless if creation had not completed.
                try
                {
                    // Get the LinkIDs of the people in the Source
                    var sql = $"SELECT LinkID FROM {tempTableName} WHERE {tempTableName}.LinkTableId = ?";

                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = sql;

                        var emailParam = new SQLiteParameter { Value = TableIndexes.Person };
                        c.Parameters.Add(emailParam);

                        using (var reader = c.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                long personId = reader.GetInt64(0);
                                // Non-positive LinkIDs are skipped, so only positive person IDs
                                // are returned.
                                if (personId > 0)
                                {
                                    ids.Add(personId);
                                }
                            }
                        }
                    }

                    // Now get the Person1ID and Person2ID of the relationships in the source
                    sql = $"SELECT Relationship.Person1ID, Relationship.Person2ID FROM Relationship JOIN (SELECT * " +
                          $"FROM {tempTableName} WHERE {tempTableName}.LinkTableId = ?) as GotFacts WHERE " +
                          $"Relationship.Id = GotFacts.LinkID";

                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = sql;

                        var emailParam = new SQLiteParameter { Value = TableIndexes.Relationship };
                        c.Parameters.Add(emailParam);

                        using (var reader = c.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Either partner column may be NULL, for example in a relationship
                                // with one partner recorded, so each is checked on its own.
                                if (!reader.IsDBNull(0))
                                {
                                    long personId = reader.GetInt64(0);
                                    if (personId > 0)
                                    {
                                        ids.Add(personId);
                                    }
                                }

                                if (!reader.IsDBNull(1))
                                {
                                    long personId = reader.GetInt64(1);
                                    if (personId > 0)
                                    {
                                        ids.Add(personId);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    var removeTempTableSql = $"DROP TABLE IF EXISTS {tempTableName}";
                    using (var r = conn.CreateCommand())
                    {
                        r.CommandText = removeTempTableSql;
                        r.ExecuteNonQuery();
                    }
                }
            });

            return ids;
        }
        /// <summary>
        /// Calls action once per Person row with the FamilyName value read by GetStringOrNull.
        /// whereClause is appended verbatim after WHERE, and parameters bind positionally to its
        /// "?" marks. A null or empty clause reads every row.
        /// </summary>
        public void ProcessPersonFamilyName(Action<string> action, string whereClause, params object[] parameters)
        {
            // Flushes this provider's pending writes so the query sees them.
            Commit();

            string sql;
            if (string.IsNullOrEmpty(whereClause))
            {
                sql = $"SELECT FamilyName FROM {TableName}";
            }
            else
            {
                sql = $"SELECT FamilyName FROM {TableName} WHERE {whereClause}";
            }

            Action<SQLiteDataReader> handlerAction = delegate (SQLiteDataReader sqReader)
            {
                string famName = sqReader.GetStringOrNull(0);
                action(famName);
            };

            RunQueryWithAction(handlerAction, sql, CancellationToken.None, parameters);
        }

        /// <summary>
        /// Maps each non-NULL family name to the number of people who have it. The keys use
        /// ordinal, case-sensitive comparison, and names that are NULL are left out.
        /// </summary>
        public IDictionary<string, int> GetPersonFamilyNameUsage()
        {
            Commit();

            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);

            RunQueryWithAction(sqReader =>
                {
                    // Dictionary.Add throws on a repeated key; GROUP BY returns one row per
                    // distinct name, so each key arrives once.
                    result.Add(sqReader.GetString(0), sqReader.GetInt32(1));
                }, $"SELECT FamilyName, Count(FamilyName) FROM {TableName} WHERE FamilyName IS NOT NULL GROUP BY FamilyName;");

            return result;
        }

        /// <summary>
        /// Stores each person's 1-based position in the given enumeration into Sequence, inside one
        /// transaction. progress receives a percentage every 100 rows and 100 at the end. For 250
        /// people it receives 40, 80 and then 100; for an empty sequence it receives only 100.
        /// </summary>
        public void SaveSortedPeople(IEnumerable<long> people, Action<int> progress)
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                // If anything throws before trans.Commit, disposing the transaction rolls back
                // every Sequence update made so far.
                using (var trans = conn.BeginTransaction())
                {
                    var lSqlLevel = $"UPDATE {TableName} SET Sequence = ? WHERE ID = ?";
                    // One prepared command with two positional parameters is reused for every row;
                    // only the values change per iteration.
                    using (var wrapper = GetSQLiteCommand(lSqlLevel))
                    {
                        // Counting enumerates people once before the loop enumerates it again, so
                        // the sequence must give the same items both times.
                        int count = people.Count();
                        var param = new SQLiteParameter();
                        wrapper.Object.Parameters.Add(param);
                        param = new SQLiteParameter();
                        wrapper.Object.Parameters.Add(param);

                        int progressI = 0;

                        // Checked once before the loop; each update is then journaled with the new
                        // Sequence value when the journal is on.
                        bool isJornalDkeepNeeded = IsJournalAllowed();
                        foreach (long personId in people)
                        {
                            // The pre-increment makes the first person's Sequence 1, and the same
                            // counter drives progress.
                            wrapper.Object.Parameters[0].Value = ++progressI;
                            wrapper.Object.Parameters[1].Value = personId;
                            wrapper.Object.ExecuteNonQuery();

                            if (isJornalDkeepNeeded)
                            {
                                AddOperationToJournal(Journal.OperationType.Update, personId,
                                    new Dictionary<string, object> {{"Sequence", progressI}});
                            }

                            if (progressI % 100 == 0)
                            {
                                // The float cast avoids integer division; 100 of 250 gives 0.4 *
                                // 100 = 40.
                                progress((int)((float)progressI / count * 100));
                            }
                        }

                        progress(100);
                        trans.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Returns list of all IDs of Person object.
        /// </summary>
        public IList<long> GetAllIDs()
        {
            // Replaces a null result from GetObjectIDsByQuery with an empty list, so callers never
            // receive null.
            return GetObjectIDsByQuery($"SELECT ID FROM {TableName}") ?? new List<long>();
        }

        /// <summary>
        /// Returns a task that completes with a sorted person provider that covers also-known-as
        /// names. A null sortDescriptions throws at once, before any work starts.
        /// </summary>
        public Task<ISortedPersonDataProvider> GetSortedPeopleWithAKAEntities(
            IEnumerable<SortDescriptor> sortDescriptions)
        {
            if (sortDescriptions == null)
            {
                throw new ArgumentNullException(nameof(sortDescriptions));
            }

            // Flushes person and fact writes before sorting, since the sorted provider reads both
            // tables.
            Commit();
            DatabaseManager.FactProvider.Commit();

            var sortedDataProv = new SQLiteSortedPersonDataProvider(this, sortDescriptions, AsyncOperationQueue,
                DatabaseManager);
            return sortedDataProv.Sort().ContinueWith(t =>
            {
                // Rethrows the first inner exception, so awaiting the result surfaces the sort's
                // own exception rather than a nested AggregateException. A canceled sort is not
                // treated as a fault, and the provider is still returned.
                if (t.Status == TaskStatus.Faulted)
                {
                    throw t.Exception.InnerException;
                }

                return (ISortedPersonDataProvider)sortedDataProv;
            });
        }

        /// <summary>
        /// Reads one integer column for every Person row, sorted in SQL. columnName is inserted
        /// verbatim into the SQL. NULL values are not kept in place; each one is appended as
        /// SDNDate.MaxYear after all real values, in either direction. For 1900, NULL and 1850
        /// ascending, the result is [1850, 1900, MaxYear].
        /// </summary>
        protected List<int> GetSortedValuesOfColumn(string columnName, bool ascending = true, bool addAka = false,
            IList<long> idFilter = null)
        {
            var result = new List<int>();
            SQLiteIDsTempTable tempTable = null;

            try
            {
                var joinSql = string.Empty;
                var akaJoin = string.Empty;

                // A non-empty idFilter is written to a temporary ID table and inner-joined, so
                // only those people are read. A null or empty filter reads everyone.
                if (idFilter != null && idFilter.Count > 0)
                {
                    tempTable = new SQLiteIDsTempTable(MainOperationQueue);
                    tempTable.SetIDs(idFilter);
                    joinSql = $"JOIN {tempTable.TempTableName} ON {TableName}.ID = {tempTable.TempTableName}.ID";
                }

                // With addAka, each person joins to their name fact and to every preferred Name
                // fact linked to them, so one person can contribute more than one row.
                if (addAka)
                {
                    akaJoin = $"JOIN Fact ON {TableName}.NameFactID == Fact.ID " +
                              $"OR (Fact.FactTypeID == {(int)FactType.Name} " +
                              $"AND Fact.LinkID == {TableName}.ID " +
                              $"AND Fact.LinkTableID == {(int)TableIndexes.Person} " +
                              $"AND Fact.Preferred == 1)";
                }

                string sql = $"SELECT {columnName} FROM {TableName} {joinSql} {akaJoin} ORDER BY {columnName}{(ascending ? "" : " DESC")}";
                ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // The cast yields null when the queue is not a command cache manager, and the
                    // null is passed on as is.
                    var cachedCommandManager = MainOperationQueue as ISQLiteCommandCacheManager;
                    PrepareBeforeRead(conn, cachedCommandManager);

                    int numNulls = 0;
                    using (var wrapper = GetSQLiteCommand(sql))
                    using (var reader = wrapper.Object.ExecuteReader())
                    {
                        // An empty result skips both loops and leaves the list empty.
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    result.Add(reader.GetInt32(0));
                                }
                                else
                                {
                                    ++numNulls;
                                }
                            }

                            // NULLs were only counted inside the loop, so that their MaxYear
                            // values land at the end of the list whatever the sort direction.
                            for (int i = 0; i < numNulls; ++i)
                            {
                                result.Add(SDNDate.MaxYear);
                            }
                        }
                    }
                });

                return result;
            }
            finally
            {
                // Disposed in finally so the temporary ID table is released even when the query
                // throws.
                tempTable?.Dispose();
            }
        }

        /// <summary>
        /// Sorted birth years; the arguments pass straight through to GetSortedValuesOfColumn.
        /// </summary>
        public List<int> GetAllSortedBirthDateYears(bool ascending = true, bool addAka = false,
            IList<long> idFilter = null)
        {
            return GetSortedValuesOfColumn("BirthDateYear", ascending, addAka, idFilter);
        }

        /// <summary>
        /// Sorted death years, through the same shared routine.
        /// </summary>
        public List<int> GetAllSortedDeathDateYears(bool ascending = true, bool addAka = false,
            IList<long> idFilter = null)
        {
            return GetSortedValuesOfColumn("DeathDateYear", ascending, addAka, idFilter);
        }

        /// <summary>
        /// Sorted marriage years, through the same shared routine.
        /// </summary>
        public List<int> GetAllSortedMarriageDateYears(bool ascending = true, bool addAka = false,
            IList<long> idFilter = null)
        {
            return GetSortedValuesOfColumn("MarriageDateYear", ascending, addAka, idFilter);
        }

        /// <summary>
        /// Returns an unstarted Task, which the caller must start. completion receives each
        /// candidate pair (main table ID, second table ID) and returns false to stop. With
        /// fileDatabasename given (and its password, if it has one), the current people are
        /// compared with that file's people; otherwise the current file is compared with itself.
        /// </summary>
        public Task QuickFindDuplicates(QuickSearchParameters options, Func<long, long, bool> completion, string fileDatabasename = null,
            string fileDatabasenamePassword = null)
        {
            // The task body compares two temporary copies of Person rows with a cross join,
            // filtered by the options, and streams each matching ID pair to completion.
            return new Task(
                () =>
                {
                    ExecuteCommandSync(conn =>
                    {
                        if (conn == null)
                        {
                            return;
                        }

                        var cachedCommandManager = MainOperationQueue as ISQLiteCommandCacheManager;
                        // Flushes pending writes so both temporary copies reflect the current
                        // state of the Person table.
                        PrepareBeforeRead(conn, cachedCommandManager);

                        string attachedDbName = string.Empty;

                        // The temporary table names are fixed, so the finally block below can
                        // always drop them by name.
                        const string mainTableName = "FDFSQLitePersonProviderMainTable";
                        const string secondTableName = "FDFSQLitePersonProviderSecondTable";

                        string surnameClause = "";
                        // The prefix is put into a LIKE literal with single quotes doubled, so a
                        // prefix of O'Neil becomes 'O''Neil%' and matches family names starting
                        // with it.
                        if (!string.IsNullOrWhiteSpace(options.SurnamePrefix))
                        {
                            string surnamePrefix = options.SurnamePrefix.Replace("'", "''");
                            surnameClause = $"FamilyName LIKE '{surnamePrefix}%'";
                        }

                        StringBuilder querySQL = new StringBuilder();
                        // The remaining WHERE conditions are appended to this builder in order,
                        // each joined with AND.
                        querySQL.AppendFormat($"SELECT {mainTableName}.ID AS PID, {secondTableName}.ID AS TID FROM {mainTableName}, {secondTableName} WHERE ");

                        bool isDbUsed = false;

                        try
                        {
                            // Compares against another file: that file is attached to this
                            // connection, and its people become the second table.
                            if (!string.IsNullOrEmpty(fileDatabasename))
                            {
                                // If the file is attached to another DB - then we can do a single SQL call to do this

                                // Attach the databases - and if there is a filter by individuals - pop them int the DB as well
                                attachedDbName = Path.GetFileNameWithoutExtension(fileDatabasename);

                                string individualsClause = "";
                                // The individuals filter applies only to the second table,
                                // matching OIDs in the attached file's Person table.
                                if (options.Individuals != null && options.Individuals.Count > 0)
                                {
                                    string lIDsToCheck = string.Join(", ", options.Individuals);

                                    individualsClause = $" WHERE OID IN ({lIDsToCheck})";
                                }

                                // Single quotes in both the path and the password are doubled so
                                // they stay inside their SQL literals.
                                string sqlAttach = $"ATTACH DATABASE '{fileDatabasename.Replace("'", "''")}' AS {attachedDbName} KEY '{fileDatabasenamePassword?.Replace("'", "''")}'";
                                using (var cmdAttach = GetSQLiteCommand(sqlAttach))
                                {
                                    cmdAttach.Object.ExecuteNonQuery();
                                }

                                // Set only after ATTACH succeeds, so the finally block detaches
                                // only a database that was actually attached.
                                isDbUsed = true;

                                // Now move the data in
                                string mainTableBefore = $"'{attachedDbName}'.{TableName}";

                                string sqlMain =
                                    $"CREATE TEMPORARY TABLE IF NOT EXISTS {mainTableName} AS SELECT * FROM {TableName}";
                                string sqlSecond =
                                    $"CREATE TEMPORARY TABLE IF NOT EXISTS {secondTableName} AS SELECT * FROM {mainTableBefore}";

                                // The Soundex variant adds a NameSoundex column built from the
                                // Soundex codes of GivenName and FamilyName, and pairs are later
                                // matched on that column.
                                if (options.UseSoundex)
                                {
                                    // For soundex we need to sort
                                    sqlMain =
                                        $"CREATE TEMPORARY TABLE IF NOT EXISTS {mainTableName} AS SELECT *, Soundex(GivenName) || Soundex(FamilyName) AS NameSoundex FROM {TableName}";
                                    sqlSecond =
                                        $"CREATE TEMPORARY TABLE IF NOT EXISTS {secondTableName} AS SELECT *, Soundex(GivenName) || Soundex(FamilyName) AS NameSoundex FROM {mainTableBefore}";
                                }

                                // The WHERE clauses follow the FROM of the second table only; in
                                // this branch the main table always holds every person in the
                                // current file.
                                sqlSecond += individualsClause;

                                if (!string.IsNullOrEmpty(surnameClause))
                                {
                                    // The surname condition opens a WHERE when there is no
                                    // individuals filter and joins it with AND otherwise.
                                    if (string.IsNullOrWhiteSpace(individualsClause))
                                    {
                                        sqlSecond += $" WHERE {surnameClause}";
                                    }
                                    else
                                    {
                                        sqlSecond += $" AND {surnameClause}";
                                    }
                                }                              

                                // In this branch an ORDER BY is added only with Soundex; without
                                // it the copies are not ordered.
                                if (options.UseSoundex)
                                {
                                    var sortClause = " ORDER BY NameSoundex";
                                    sqlMain += sortClause;
                                    sqlSecond += sortClause;
                                }

                                // Excute the commands
                                using (var tabMainCmd = GetSQLiteCommand(sqlMain))
                                {
                                    // The main table must exist before the second one, to match
                                    // the self-compare order below where the second table is
                                    // copied from the main one.
                                    tabMainCmd.Object.ExecuteNonQuery();
                                }

                                using (var tabSecCmd = GetSQLiteCommand(sqlSecond))
                                {
                                    tabSecCmd.Object.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // Self-compare: the main copy holds the current people, filtered
                                // by surname and ordered by NameSoundex or FullName, and the
                                // second copy duplicates it.
                                string sqlMain = $"CREATE TEMPORARY TABLE IF NOT EXISTS {mainTableName} AS SELECT * FROM {TableName}";
                                if (options.UseSoundex)
                                {
                                    // For soundex we need to sort
                                    sqlMain =
                                        $"CREATE TEMPORARY TABLE IF NOT EXISTS {mainTableName} AS SELECT *, Soundex(GivenName) || Soundex(FamilyName) AS NameSoundex FROM {TableName}";
                                }

                                if (!string.IsNullOrWhiteSpace(surnameClause))
                                {
                                    sqlMain += $" WHERE {surnameClause}";
                                }

                                if (options.UseSoundex)
                                {
                                    sqlMain += " ORDER BY NameSoundex";
                                }
                                else
                                {
                                    sqlMain += " ORDER BY FullName";
                                }

                                using (var tabMainCmd = GetSQLiteCommand(sqlMain))
                                {
                                    tabMainCmd.Object.ExecuteNonQuery();
                                }
                                string sqlSecond = $"CREATE TEMPORARY TABLE IF NOT EXISTS {secondTableName} AS SELECT * FROM {mainTableName}";
                                using (var tabSecCmd = GetSQLiteCommand(sqlSecond))
                                {
                                    tabSecCmd.Object.ExecuteNonQuery();
                                }

                                // Only in self-compare: TID - PID > 0 keeps each unordered pair
                                // once and drops a person paired with themselves. For IDs 5 and 9,
                                // (5,9) is kept while (9,5) and (5,5) are dropped.
                                querySQL.Append("(TID - PID) > 0 AND ");
                            }

                            // Sex must match, unless either person's Sex is 2, which pairs with
                            // any value.
                            querySQL.AppendFormat($"({mainTableName}.Sex = {secondTableName}.Sex OR {mainTableName}.Sex = 2 OR {secondTableName}.Sex = 2)");

                            if (options.UseSoundex)
                            {
                                // Names are compared either as combined Soundex codes or as exact
                                // FullName values, depending on UseSoundex.
                                querySQL.AppendFormat($" AND {mainTableName}.NameSoundex = {secondTableName}.NameSoundex");
                            }
                            else
                            {
                                querySQL.AppendFormat($" AND {mainTableName}.FullName = {secondTableName}.FullName");
                            }

                            if (options.CompareBirthDates)
                            {
                                // Adding 1 and using a strict "<" admits years up to the delta
                                // apart. A delta of 2 gives 3, so 1900 and 1902 match while 1900
                                // and 1903 do not.
                                uint deltaYears = options.BirthYearDelta + 1;
                                // Two NULL years also match. One NULL against a real year makes
                                // the ABS term NULL, so that pair is excluded.
                                querySQL.AppendFormat($" AND (ABS({mainTableName}.BirthDateYear - {secondTableName}.BirthDateYear) < {deltaYears} OR ({secondTableName}.BirthDateYear IS NULL AND {mainTableName}.BirthDateYear IS NULL))");
                            }

                            if (options.CompareBirthPlaces)
                            {
                                // Places pass when PARTIAL_EQUALITY is true for them or both are
                                // NULL; a single NULL place excludes the pair.
                                querySQL.AppendFormat($" AND (PARTIAL_EQUALITY({mainTableName}.BirthPlace, {secondTableName}.BirthPlace) OR ({secondTableName}.BirthPlace IS NULL AND {mainTableName}.BirthPlace IS NULL))");
                            }

                            if (options.CompareDeathDates)
                            {
                                uint deltaYears = options.DeathYearDelta + 1;
                                // The death year test follows the same delta rule as birth years:
                                // a delta of 0 gives 1 and requires equal years.
                                querySQL.AppendFormat($" AND (ABS({mainTableName}.DeathDateYear - {secondTableName}.DeathDateYear) < {deltaYears} OR (({secondTableName}.DeathDateYear IS NULL AND {mainTableName}.DeathDateYear IS NULL)))");
                            }

                            if (options.CompareDeathPlaces)
                            {
                                querySQL.AppendFormat($" AND (PARTIAL_EQUALITY({mainTableName}.DeathPlace, {secondTableName}.DeathPlace) OR ({secondTableName}.DeathPlace IS NULL AND {mainTableName}.DeathPlace IS NULL))");
                            }

                            // These using declarations end with the try block, so the reader is
                            // closed before the finally block drops the tables it reads from.
                            using var tabliCmd = GetSQLiteCommand(querySQL.ToString());
                            using var reader = tabliCmd.Object.ExecuteReader();

                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Rows with a NULL ID on either side are skipped without
                                    // calling completion.
                                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                                    {
                                        long id1 = reader.GetInt64(0);
                                        long id2 = reader.GetInt64(1);
                                        // A false return ends the task body at once; the finally
                                        // block still drops the tables and detaches.
                                        if (!completion(id1, id2))
                                        {
                                            // quit - not required - e.g. we can continue and parepare more work
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Cleanup runs whether the query finished, stopped early or threw.
                            // DROP ... IF EXISTS tolerates tables that were never created.
                            string cleanupMain = $"DROP TABLE IF EXISTS {mainTableName}";
                            using (var cmm = GetSQLiteCommand(cleanupMain))
                            {
                                cmm.Object.ExecuteNonQuery();
                            }
                            string cleanupSec = $"DROP TABLE IF EXISTS {secondTableName}";
                            using (var csec = GetSQLiteCommand(cleanupSec))
                            {
                                csec.Object.ExecuteNonQuery();
                            }
                            if (isDbUsed)
                            {
                                // Detaches by the same schema name used when attaching.
                                string sqlDetach = $"DETACH DATABASE '{attachedDbName}'";
                                using var cmdDetach = GetSQLiteCommand(sqlDetach);
                                cmdDetach.Object.ExecuteNonQuery();
                            }
                        }
                    });
                });
        }

        #region IPersonProviderReports

        /// <summary>
        /// Gets partial person objects with ID, family name, sex and birth data for all individuals.
        /// </summary>
        public IList<IDataObject> GetAllPersonsForSurmaneReport()
        {
            // No order indexes are passed, so GetPartialDataObjects adds no ORDER BY and row order
            // is whatever SQLite returns.
            var colNames = new List<string>
            {
                "ID",
                "FamilyName",
                "Sex",
                "BirthDateYear",
                "BirthDate"
            };

            return GetPartialDataObjects(colNames);
        }

        public IList<IDataObject> GetAllPersonsForListOfIndividualsReport()
        {
            // The column list for the list-of-individuals report; these rows are also returned
            // without an ORDER BY.
            var colNames = new List<string>
            {
                "ID",
                "NameFactID",
                "GivenName",
                "FamilyName",
                "NameSuffix",
                "FullNameReversed",
                "BirthFactID",
                "BirthDate",
                "MarriageFactID",
                "MarriageDate",
                "DeathFactID",
                "DeathDate",
                "PreferredRelID"
            };

            return GetPartialDataObjects(colNames);
        }

        public IList<IDataObject> GetAllPersonsForDataErrorsReport()
        {
            // Same column set as the LDS summary except for the four birth sort columns; this
            // report is unordered.
            var colNames = new List<string>
            {
                "ID",
                "NameFactID",
                "GivenName",
                "FamilyName",
                "NameSuffix",
                "BirthFactID",
                "BirthDate",
                "BirthPlaceID",
                "SexFactID",
                "Sex",
                "PreferredRelID",
                "MarriageFactID",
                "MarriageDate",
                "MarriagePlaceID",
                "MarriagePlace",
                "DeathFactID",
                "DeathPlaceID",
                "DeathDate"
            };

            return GetPartialDataObjects(colNames);
        }

        public IList<IDataObject> GetAllPersonsForLdsSummaryReport()
        {
            var colNames = new List<string>
            {
                "ID",
                "NameFactID",
                "GivenName",
                "FamilyName",
                "NameSuffix",
                "BirthFactID",
                "BirthDate",
                "BirthPlaceID",
                "SexFactID",
                "Sex",
                "PreferredRelID",
                "MarriageFactID",
                "MarriageDate",
                "MarriagePlaceID",
                "MarriagePlace",
                "DeathFactID",
                "DeathPlaceID",
                "DeathDate",
                "BirthDateSort1",
                "BirthDateModifier1",
                "BirthDateSort2",
                "BirthDateModifier2"
            };

            // The indexes pick FamilyName, GivenName, BirthDateSort1, BirthDateModifier1,
            // BirthDateSort2 and BirthDateModifier2 as the ORDER BY keys, in that order. They must
            // be kept in step with the column list above.
            return GetPartialDataObjects(colNames, 3, 2, 18, 19, 20, 21);
        }

        /// <summary>
        /// Builds one partial object per Person row, holding only the named columns.
        /// orderByColumnIndexes picks ORDER BY keys by position in columns; an index out of range
        /// is ignored, so index 30 against 22 columns adds nothing.
        /// </summary>
        private List<IDataObject> GetPartialDataObjects( List<string> columns, params int[] orderByColumnIndexes )
        {
            var result = new List<IDataObject>();
            
            var orderStrs = new List<string>();
            foreach (int orderByColumnIndex in orderByColumnIndexes)
            {
                if ((orderByColumnIndex >= 0) && (orderByColumnIndex < columns.Count))
                {
                    orderStrs.Add(columns[orderByColumnIndex]);
                }
            }

            // With no valid index, the query carries no ORDER BY at all.
            bool useOrderBy = orderStrs.Count > 0;

            var sqlString = "SELECT " + string.Join(",", columns) + " FROM " + TableName;
            if (useOrderBy)
            {
                sqlString += " ORDER BY " + string.Join(",", orderStrs);
            }

            ExecuteCommandSync(
                conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cachedCommandManager = MainOperationQueue as ISQLiteCommandCacheManager;
                    PrepareBeforeRead(conn, cachedCommandManager);

                    using (var retriever = GetSQLiteCommand(sqlString))
                    using (var sqlReader = retriever.Object.ExecuteReader())
                    {
                        if (!sqlReader.HasRows)
                        {
                            return;
                        }

                        // The first column is checked for NULL and rows where it is NULL are
                        // skipped; every caller here puts ID in that position.
                        while (sqlReader.Read())
                        {
                            if (!sqlReader.IsDBNull(0)) // ID column
                            {
                                // Passes the column list on, so the created object is filled from
                                // just these columns.
                                IDataObject dataObject = base.CreateDataObjectFromSQLReader(sqlReader, false, columns);
                                result.Add(dataObject);
                            }
                        }
                    }
                });

            return result;
        }

        #endregion

        /// <summary>
        /// Returns (ID, family name) for people with positive IDs, ordered first by where their Sex
        /// value sits in customSexOrder. sortDescriptions then supply secondary sort keys. A null
        /// list throws ArgumentNullException and an empty one throws ArgumentException, since CASE
        /// needs at least one WHEN.
        /// </summary>
        public IList<Tuple<long, string>> GetSortedListIDAndFamNamesByCustomSexOrder(IList<string> customSexOrder, SortDescriptor[] sortDescriptions)
        {
            if (customSexOrder == null)
            {
                throw new ArgumentNullException(nameof(customSexOrder));
            }

            if (customSexOrder.Count == 0)
            {
                throw new ArgumentException(nameof(customSexOrder));
            }

            // Flushes this provider's pending writes before reading.
            Commit();

            // Builds "CASE Sex WHEN ? THEN 0 WHEN ? THEN 1 ... END", with the sex values bound
            // positionally. IndexOf returns the first position, so a repeated value maps to its
            // first index. A Sex value missing from the list makes the CASE NULL, and NULL sorts
            // ahead of every rank in ascending order.
            var casesSqlString = customSexOrder
                .Aggregate(
                    new StringBuilder(), 
                    (accum, orderVal) =>
                    {
                        accum.Append(value: $" WHEN ? THEN {customSexOrder.IndexOf(orderVal)} ");
                       
                        return accum;
                    }, 
                    accum =>
                    {
                        accum.Append(value: " END ");
                        return accum.ToString();
                    });

            string orderClause = null;
            if (sortDescriptions.Length > 0)
            {
                // The extra keys come from GetSQLClauseRepresentation and are appended after the
                // sex rank.
                orderClause = sortDescriptions.GetSQLClauseRepresentation();
            }

            var sqlString = $"SELECT ID, FamilyName FROM {TableName} WHERE ID > 0 ORDER BY CASE Sex {casesSqlString}";
            if (orderClause != null)
            {
                sqlString += $", {orderClause}";
            }

            Func<SQLiteDataReader, Tuple<long, string>> handlerFunction = sqlReader =>
            {
                long id = sqlReader.GetInt64(i: 0);
                // A NULL family name becomes the empty string rather than null.
                string famName = sqlReader.GetValue(i: 1) != DBNull.Value ? sqlReader.GetString(i: 1) : string.Empty;

                return new Tuple<long, string>(item1: id, item2: famName);
            };

            // The list is bound in its own order, matching the WHEN placeholders one to one. A
            // null result is replaced with an empty list.
            return ProcessQuery(handlerFunction, sqlString, customSexOrder.ToArray()) ?? new List<Tuple<long, string>>();
        }

        /// <summary>
        /// Same ordering rules as the method above, but also returns FullName and Sex as text for
        /// each person.
        /// </summary>
        public IList<ValueTuple<long, string, string, string>> GetSortedListIDFamNamesAndSexByCustomSexOrder(
            IList<string> customSexOrder, SortDescriptor[] sortDescriptions)
        {
            if (customSexOrder == null)
            {
                throw new ArgumentNullException(nameof(customSexOrder));
            }

            if (customSexOrder.Count == 0)
            {
                throw new ArgumentException(nameof(customSexOrder));
            }

            Commit();

            var casesSqlString = customSexOrder
                .Aggregate(
                    new StringBuilder(),
                    (accum, orderVal) =>
                    {
                        accum.Append($" WHEN ? THEN {customSexOrder.IndexOf(orderVal)} ");

                        return accum;
                    },
                    accum =>
                    {
                        accum.Append(" END ");
                        return accum.ToString();
                    });

            string orderClause = null;
            if (sortDescriptions.Length > 0)
            {
                orderClause = sortDescriptions.GetSQLClauseRepresentation();
            }

            var sqlString = $"SELECT ID,FamilyName,FullName,Sex FROM {TableName} WHERE ID > 0 ORDER BY CASE Sex {casesSqlString}";
            if (orderClause != null)
            {
                sqlString += $", {orderClause}";
            }

            Func<SQLiteDataReader, ValueTuple<long, string, string, string>> handlerFunction =
                delegate (SQLiteDataReader sqlReader)
                {
                    long id = sqlReader.GetInt64(0);
                    string famName = sqlReader.GetValue(1) != DBNull.Value ? sqlReader.GetString(1) : string.Empty;
                    string fullName = sqlReader.GetValue(2) != DBNull.Value ? sqlReader.GetString(2) : string.Empty;
                    // Sex is read through ToString, so a NULL Sex yields the empty string from
                    // DBNull.
                    string sex = sqlReader.GetValue(3).ToString();

                    return new ValueTuple<long, string, string, string>(id, famName, fullName, sex);
                };

            return ProcessQuery(handlerFunction, sqlString, customSexOrder.ToArray());
        }

        /// <summary>
        /// Returns the distinct people in personsToFilter who have a fact of one of the given types
        /// updated after sinceDate. A null or empty person list, or no fact types, gives an empty
        /// result without a query.
        /// </summary>
        public IEnumerable<long> FilterPersonByFactUpdate(IEnumerable<long> personsToFilter, DateTime sinceDate,
            params int[] factTypeIdentifiers)
        {
            if (personsToFilter == null || personsToFilter.Count() < 1 || factTypeIdentifiers.Length == 0)
            {
                return Enumerable.Empty<long>();
            }

            // The IDs and type numbers are numeric and written straight into the IN lists; only
            // sinceDate is bound as a parameter. personsToFilter is enumerated twice, once for
            // Count and once for Join.
            string sql = $@"SELECT DISTINCT LinkID FROM Fact 
                             WHERE LinkTableID = {(int)TableIndexes.Person} 
                                AND LinkID IN ({string.Join(",", personsToFilter)})
                                AND FactTypeID IN ({string.Join(",", factTypeIdentifiers)}) 
                                AND UpdateDate > ?";

            return GetObjectIDsByQuery(sql, sinceDate);
        }

        /// <summary>
        /// Builds a family-circle provider on the long-operation queue and returns it only after
        /// its Create has finished for the given person, level and sort.
        /// </summary>
        public async Task<IFamilyCircleSortedProvider> GetFamilyCirclePeople(long personId, int familyCircleLevel, SortDescriptor sortDescript)
        {
            var provider = new FamilyCircleSortedDataProvider(LongOperationQueue);
            await provider.Create(personId, familyCircleLevel, sortDescript);
            return provider;
        }

        /// <summary>
        /// Collects every person reachable downward from parentId, by repeatedly finding the
        /// children of relationships in which someone is a partner. The order of the returned list
        /// is not defined. parentId itself appears only if some chain leads back to it as a child.
        /// </summary>
        public List<long> GetAllDescendants(long parentId)
        {
            var result = new HashSet<long>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                // Uses the database queue's command cache here, where most methods above use
                // MainOperationQueue's.
                var manager = DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, manager);

                // Relationship and child rows are flushed so recently added links are followed.
                DatabaseManager.RelationshipProvider.Commit();
                DatabaseManager.ChildProvider.Commit();

                // Both placeholders are the same named parameter, so a single value covers either
                // partner column. Child rows with non-positive person IDs are excluded.
                var query = "SELECT ChildRelationship.PersonID as ChildPersonID " +
                            "FROM ChildRelationship " +
                            "JOIN Relationship ON ChildRelationship.RelationshipID = Relationship.ID " +
                            "WHERE(Person1ID = @param1 OR Person2ID = @param1) AND " +
                            "ChildRelationship.PersonID > 0";

                // The command is created directly on this connection and reused for the whole
                // recursion, with only its parameter value changing.
                using (var sql = new SQLiteCommand(query, conn))
                {
                    sql.Parameters.Add(new SQLiteParameter("@param1", parentId));

                    // Enumerate all relationships where parent is one of the people
                    EnumerateChild(sql, result, parentId);
                }
            });

            return result.ToList();
        }

        /// <summary>
        /// Returns people linked to the fact in either of two ways: the fact sits on the person
        /// directly, or it sits on a relationship in which the person is a partner.
        /// </summary>
        public IEnumerable<long> GetPersonIdsByFactId(long factId)
        {
            var sql = "SELECT p.Id FROM Person p INNER JOIN Relationship r " +
                      "ON p.Id = r.Person1ID " +
                      "OR p.Id = r.Person2ID " +
                      "INNER JOIN Fact f " +
                      $" ON (r.Id = f.LinkId AND f.LinkTableId = {(int)TableIndexes.Relationship}) " +
                      $"OR (p.Id = f.LinkId AND f.LinkTableId = {(int)TableIndexes.Person}) " +
                      "WHERE f.Id = ?";

            return GetObjectIDsByQuery(sql, factId);
        }

        /// <summary>
        /// Returns the person, if any, that owns the note with this ID, through the note's LinkID
        /// and its person link table index.
        /// </summary>
        public IEnumerable<long> GetPersonIdsByNoteId(long noteId)
        {
            var sql = "SELECT p.Id FROM Person p INNER JOIN Note n " +
                      $" ON p.Id = n.LinkId AND n.LinkTableId = {(int)TableIndexes.Person} " +
                      "WHERE n.Id = ?";

            return GetObjectIDsByQuery(sql, noteId);
        }

        /// <summary>
        /// Same lookup shape as the note method, through the WebLink table.
        /// </summary>
        public IEnumerable<long> GetPersonIdsByWebLinkId(long webLinkId)
        {
            var sql = "SELECT p.Id FROM Person p INNER JOIN WebLink w " +
                      $" ON p.Id = w.LinkId AND w.LinkTableId = {(int)TableIndexes.Person} " +
                      "WHERE w.Id = ?";

            return GetObjectIDsByQuery(sql, webLinkId);
        }

        /// <summary>
        /// Matches on TagId rather than the link row's own ID, so every person carrying the tag is
        /// returned.
        /// </summary>
        public IEnumerable<long> GetPersonIdsByTagId(long tagId)
        {
            var sql = "SELECT p.Id FROM Person p INNER JOIN TagLink tl " +
                      $" ON p.Id = tl.LinkId AND tl.LinkTableId = {(int)TableIndexes.Person} " +
                      "WHERE tl.TagId = ?";

            return GetObjectIDsByQuery(sql, tagId);
        }

        /// <summary>
        /// Runs the PersonIsLiving script from resources first, then reads the IDs flagged IsLiving
        /// from IsLivingVars. The two steps use separate ExecuteCommandSync calls and must stay in
        /// this order.
        /// </summary>
        public IEnumerable<long> GetIsLivingPersonIds()
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                var cachedCommandManager = MainOperationQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, cachedCommandManager);

                // The script is run with ExecuteNonQuery, so any rows it might produce are
                // discarded; only what it leaves in the database is read afterwards.
                string query = Resources.PersonIsLiving;
                using (var wrapper = GetSQLiteCommand(query))
                {
                    wrapper.Object.ExecuteNonQuery();
                }
            });

            string sql = $"SELECT ID FROM IsLivingVars WHERE IsLiving = 1";

            return GetObjectIDsByQuery(sql);
        }

        /// <summary>
        /// Appends the IsLivingGuest script to the living script before the run, then reads the
        /// IsLivingGuest flag.
        /// </summary>
        public IEnumerable<long> GetIsLivingAdultOrHasEmailPersonIds()
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                var cachedCommandManager = MainOperationQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, cachedCommandManager);

                string query = Resources.PersonIsLiving + Resources.IsLivingGuest;
                using (var wrapper = GetSQLiteCommand(query))
                {
                    wrapper.Object.ExecuteNonQuery();
                }
            });

            string sql = $"SELECT ID FROM IsLivingVars WHERE IsLivingGuest = 1";

            return GetObjectIDsByQuery(sql);
        }

        /// <summary>
        /// Runs the same combined script as the guest method but filters on the IsLivingAdult flag.
        /// </summary>
        public IEnumerable<long> GetIsLivingAdultPersonIds()
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                var cachedCommandManager = MainOperationQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, cachedCommandManager);

                string query = Resources.PersonIsLiving + Resources.IsLivingGuest;
                using (var wrapper = GetSQLiteCommand(query))
                {
                    wrapper.Object.ExecuteNonQuery();
                }
            });

            string sql = $"SELECT ID FROM IsLivingVars WHERE IsLivingAdult = 1";

            return GetObjectIDsByQuery(sql);
        }

        /// <summary>
        /// Runs the combined script once, then reads two sets from IsLivingVars: Item1 holds people
        /// flagged IsLivingGuest and Item2 those flagged noDeathInfo.
        /// </summary>
        public Tuple<IEnumerable<long>, IEnumerable<long>> GetIsLivingAdultOrHasEmailAndIsLivingPersonIds()
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                var cachedCommandManager = MainOperationQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, cachedCommandManager);

                string query = Resources.PersonIsLiving + Resources.IsLivingGuest;
                using (var wrapper = GetSQLiteCommand(query))
                {
                    wrapper.Object.ExecuteNonQuery();
                }
            });

            string sql = $"SELECT ID FROM IsLivingVars WHERE IsLivingGuest = 1";
            var res1 = GetObjectIDsByQuery(sql);

            sql = $"SELECT ID FROM IsLivingVars WHERE noDeathInfo  = 1";
            var res2 = GetObjectIDsByQuery(sql);

            return new Tuple<IEnumerable<long>, IEnumerable<long>>(res1, res2);
        }

        /// <summary>
        /// People with a preferred media file and a non-NULL crop value; an empty crop string still
        /// counts here.
        /// </summary>
        public IEnumerable<long> GetPersonIdsWithCroppedProfileImages()
        {
            string sql = "select ID from Person where PreferredMediaFileCrop is not null and " +
                         "PreferredMediaFileID is not null";

            return GetObjectIDsByQuery(sql);
        }

        /// <summary>
        /// People with any preferred media file, cropped or not.
        /// </summary>
        public IEnumerable<long> GetPersonIdsWithProfileImages()
        {
            string sql = "select ID from Person where PreferredMediaFileID is not null";

            return GetObjectIDsByQuery(sql);
        }

        /// <summary>
        /// People whose preferred media file is mediaId, bound as the single parameter.
        /// </summary>
        public IEnumerable<long> GetPersonIdsByPreferedMediaID(long mediaId)
        {
            string sql = "select ID from Person where PreferredMediaFileID = ?";

            return GetObjectIDsByQuery(sql, mediaId);
        }

        /// <summary>
        /// Unlike the cropped-image query above, this one also rejects a zero-length crop value.
        /// </summary>
        public IEnumerable<long> GetPersonIdsWithCroppedProfiles()
        {
            string sql = "select ID from Person where PreferredMediaFileID is not null" +
                         " AND (PreferredMediaFileCrop is not null AND length(PreferredMediaFileCrop) > 0)";

            return GetObjectIDsByQuery(sql);
        }

        /// <summary>
        /// relation_simple flattens each relationship into one row per non-NULL partner. The
        /// recursion starts from the bound root and adds the partners of every relationship in
        /// which a known person is a child. UNION rather than UNION ALL drops repeats, so cycles in
        /// the data end the recursion. The root is part of the result.
        /// </summary>
        private static readonly string _getAncestorsSQL =
             "with recursive relation_simple(id, personid) as " +
             " (select id, person1id from relationship where person1id is not null union all" +
             " select id, person2id from relationship where person2id is not null), " +
             " ancestors (personId) as ( " +
             " select ?" +
             " union " +
             "select rs.personid " +
             "from ancestors a " +
             "join childrelationship cr on a.personId = cr.personId " +
             "join relation_simple rs on cr.relationshipid=rs.id) " +
            "select * from ancestors";

        /// <summary>
        /// Walks downward: starting from the bound root, it adds the children of every relationship
        /// in which a known person is a partner. As with the ancestor query, UNION removes repeats
        /// and the root is included.
        /// </summary>
        private static readonly string _getDescendantsSQL =
                "with recursive relation_simple(id, personid) as " +
        " (select id, person1id from relationship where person1id is not null union all" +
        " select id, person2id from relationship where person2id is not null), " +
        " descendants(personId) as ( " +
        " select ? " +
        " union " +
        "select cr.personid " +
        "from descendants d " +
        "join relation_simple rs on rs.personid=d.personId " +
        "join childrelationship cr on rs.id = cr.relationshipid)" +
        "select * from descendants";

        /// <summary>
        /// Collects the root and its ancestors, then every descendant of those ancestors, which
        /// reaches siblings, cousins and the root's own line. A root with no parents gives the
        /// root and its descendants.
        /// </summary>
        private static readonly string _getAncestorsDescendantsSQL =
            "with recursive relation_simple(id, personid) as " +
        " (select id, person1id from relationship where person1id is not null union all" +
        " select id, person2id from relationship where person2id is not null), " +
        " ancestors (personId) as ( " +
        " select ?" +
        " union " +
        "select rs.personid " +
        "from ancestors a " +
        "join childrelationship cr on a.personId = cr.personId " +
        "join relation_simple rs on cr.relationshipid=rs.id), " +
        " descendants(personId) as ( " +
        " select personId from ancestors" +
        " union " +
        "select cr.personid " +
        "from descendants d " +
        "join relation_simple rs on rs.personid=d.personId " +
        "join childrelationship cr on rs.id = cr.relationshipid)" +
        "select * from ancestors union select * from descendants";

        /// <summary>
        /// The single "?" in the query takes rootPersonId.
        /// </summary>
        public IEnumerable<long> GetAncestorsByRootPersonId(long rootPersonId)
        {
            return GetObjectIDsByQuery(_getAncestorsSQL, rootPersonId);
        }

        public IEnumerable<long> GetDescendantsByRootPersonId(long rootPersonId)
        {
            return GetObjectIDsByQuery(_getDescendantsSQL, rootPersonId);
        }

        public IEnumerable<long> GetAncestorsDescendantsByRootPersonId(long rootPersonId)
        {
            return GetObjectIDsByQuery(_getAncestorsDescendantsSQL, rootPersonId);
        }

        /// <summary>
        /// Depth-first walk shared with GetAllDescendants. All child IDs are read and the reader is
        /// closed before recursing, because the same command is executed again with a new
        /// parameter. The result set also serves as the visited set, which stops cycles and repeat
        /// visits. Parent 1 with children 2 and 3, where 2 has child 4, gives {2, 4, 3}.
        /// </summary>
        private void EnumerateChild(SQLiteCommand cmd, HashSet<long> result, long parentId)
        {
            cmd.Parameters[0].Value = parentId;
            var localResult = new List<long>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    localResult.Add(reader.GetInt64(0));
                }
            }

            foreach (long l in localResult)
            {
                if (!result.Contains(l))
                {
                    result.Add(l);
                    EnumerateChild(cmd, result, l);
                }
            }
        }

        /// <summary>
        /// Returns the root's ancestry through one chosen parent and one chosen grandparent, with
        /// the root, the parent and descendants added on request. The SQL is built by
        /// GenerateGetFourColorsAncestorsSQL and has no parameters.
        /// </summary>
        public IEnumerable<long> GetFourColorAncestorsByRootPersonId(long rootPersonId, bool parentFather,
            bool grandParentFather,
            bool includeRoot, bool includeParent, bool includeDescendants)
        {
            var sql = GenerateGetFourColorsAncestorsSQL(rootPersonId, parentFather, grandParentFather, includeRoot,
                includeParent, includeDescendants);
            return GetObjectIDsByQuery(sql);
        }

        /// <summary>
        /// rootPersonId is numeric and written into the SQL text. person1id or person2id selects
        /// which partner counts as the parent at each level.
        /// </summary>
        private string GenerateGetFourColorsAncestorsSQL(long rootPersonId, bool parentFather, bool grandParentFather,
            bool includeRoot, bool includeParent, bool includeDescendants)
        {
            var sb = new StringBuilder();
            sb.Append(
                "with recursive relation_simple(id, personid) as (select id, person1id from relationship where person1id is not null union all select id, person2id from relationship where person2id is not null),");
            string parentString = parentFather ? "person1id" : "person2id";
            // parent picks a single person: from the root's first preferred child relationship by
            // cr.id and r.id, the partner in the chosen column, which may be NULL.
            sb
                .Append(" parent(personId) as ( select r." + parentString + " from childrelationship cr" +
                        " join relationship r on r.id = cr.relationshipid" +
                        $" where cr.personid = {rootPersonId} and cr.preferred = 1 order by cr.id, r.id limit 1 ),");

            string grandParentString = grandParentFather ? "person1id" : "person2id";
            // grandparent applies the same rule to that parent, so only one grandparent line is
            // followed; the parent's other partner's line is never reached.
            sb.Append(
                " grandparent(personId) as ( select r." + grandParentString + " from parent p" +
                " join childrelationship cr on cr.personid = p.personid" +
                " join relationship r on r.id = cr.relationshipid" +
                " where cr.preferred = 1 and p.personId is not null order by cr.id, r.id limit 1 ),");

            // The recursion starts from the grandparent alone and then climbs through both
            // partners of each relationship above it.
            sb.Append(" ancestors(personId) as (");
            sb.Append(
                " select personId from grandparent where personid is not null union select rs.personid from ancestors a join childrelationship cr on a.personId = cr.personId join relation_simple rs on cr.relationshipid = rs.id)");

            // With descendants, the start set is the ancestors plus, on request, the root and the
            // parent, and the walk then goes down from all of them.
            if (includeDescendants)
            {
                sb.Append(", descendants(personId) as (");
                if (includeRoot)
                {
                    sb.Append($" select {rootPersonId} union");
                }

                if (includeParent)
                {
                    sb.Append(" select personId from parent where personid is not null union");
                }

                sb.Append(
                    " select personId from ancestors union select cr.personid from descendants d join relation_simple rs on rs.personid=d.personId join childrelationship cr on rs.id = cr.relationshipid)");
            }

            // These lines begin the final SELECT, so the root and parent rows are unioned with the
            // output table in both modes.
            if (includeRoot)
            {
                sb.Append($" select {rootPersonId} union");
            }

            if (includeParent)
            {
                sb.Append(" select personId from parent where personid is not null union");
            }

            // Both tables use UNION, so each person ID appears at most once in the output.
            string outputTable = includeDescendants ? "descendants" : "ancestors";
            sb.Append(" select personId from " + outputTable);

            return sb.ToString();
        }

        /// <summary>
        /// Maps each given GUID that exists in Person to its ID; GUIDs that are not found are
        /// simply absent. A null or empty array returns an empty dictionary without touching the
        /// database.
        /// </summary>
        public IDictionary<Guid, long> GetPersonIdsByGuids(params Guid[] personGuidList)
        {
            var result = new Dictionary<Guid, long>();

            if (personGuidList == null || personGuidList.Length == 0)
            {
                return result;
            }

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                var cachedCommandManager = DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, cachedCommandManager);

                SQLiteDataReader reader = null;
                // Several GUIDs are written to a uniquely named temporary table and matched with
                // IN; a single GUID is bound as a DbType.Guid parameter.
                if (personGuidList.Length > 1)
                {
                    string tempTableName = "TEMP_GUIDS_" + Guid.NewGuid().ToString("N");
                    conn.WriteListIntoTemporaryTable(personGuidList.ToList(), tempTableName);

                    string sql = "SELECT ID, PersonGUID " +
                                 $"FROM {TableName} WHERE PersonGUID IN {tempTableName}";

                    using (var wrapper = GetSQLiteCommand(sql))
                    {
                        reader = wrapper.Object.ExecuteReader();
                    }
                }
                else if (personGuidList.Length == 1)
                {
                    string sql = "SELECT ID, PersonGUID " +
                                 $"FROM {TableName} WHERE PersonGUID = ?";

                    using (var wrapper = GetSQLiteCommand(sql))
                    {
                        wrapper.Object.Parameters.Add(new SQLiteParameter(DbType.Guid, personGuidList.First()));

                        reader = wrapper.Object.ExecuteReader();
                    }
                }
                else
                {
                    return;
                }

                using (reader)
                {
                    if (!reader.HasRows)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        long id = reader.GetInt64(0);
                        Guid personGuid = reader.GetGuid(1);

                        // The indexer assignment means that if two rows share a GUID, the last one
                        // read sets the ID.
                        result[personGuid] = id;
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Returns true when at least one GUID in the list has no Person row with that PersonGUID.
        /// A null or empty list also returns true, as does a null connection, because result starts
        /// true.
        /// </summary>
        public bool ListContainsGuidsWhichAreNotInPersonGUIDs(IList<Guid> personGuidList)
        {
            bool result = true;

            if ((personGuidList?.Count ?? 0) == 0)
            {
                return result;
            }

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                var cachedCommandManager = DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager;

                PrepareBeforeRead(conn, cachedCommandManager);

                string tempTableName = "TEMP_GUIDS_" + Guid.NewGuid().ToString("N");
                conn.WriteListIntoTemporaryTable(personGuidList.ToList(), tempTableName);

                // LIMIT 1 stops at the first unmatched GUID, since only existence matters. The
                // temporary table's ID column holds the GUIDs.
                string sql = $"SELECT * FROM {tempTableName} WHERE ID NOT IN (SELECT PersonGUID FROM {TableName}) LIMIT 1";

                using (var wrapper = GetSQLiteCommand(sql))
                using (var reader = wrapper.Object.ExecuteReader())
                {
                    // Finding no row means every GUID was matched, which is the only path that
                    // returns false.
                    if (!reader.HasRows || !reader.Read())
                    {
                        result = false;
                    }
                }
            });

            return result;
        }
        
        /// <summary>
        /// Groups the text of every PersonEmail fact by the person it is linked to, keeping facts
        /// in read order. Rows with a NULL link or text are skipped. When isEmailValid is given, a
        /// value it rejects is dropped, and a person with no accepted emails has no entry.
        /// </summary>
        public IDictionary<long, IList<string>> GetPersonsEmailFacts(Predicate<string> isEmailValid = null)
        {
            Dictionary<long, IList<string>> result = new Dictionary<long, IList<string>>();

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                var cachedCommandManager = DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, cachedCommandManager);

                // Email facts live in Fact, so that provider is flushed before reading.
                DatabaseManager.FactProvider.Commit();

                string sql = $"SELECT LinkID, Text FROM Fact WHERE FactTypeID = {(int)FactType.PersonEmail} " +
                             $"AND LinkTableID = {(int)CustomTableIndexes.Person}";

                using (var wrapper = GetSQLiteCommand(sql))
                using (var reader = wrapper.Object.ExecuteReader())
                {
                    if (!reader.HasRows)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                        {
                            long personId = reader.GetInt64(0);
                            var email = reader.GetString(1);

                            if (isEmailValid == null || isEmailValid(email))
                            {
                                // The list is created on a person's first accepted email and
                                // reused for later ones.
                                if (!result.TryGetValue(personId, out IList<string> list))
                                {
                                    list = new List<string>();
                                    result.Add(personId, list);
                                }

                                list.Add(email);
                            }
                        }
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Loads personsIds into a temporary PersonsToDelete table, then runs the GetOrphanedData
        /// script from resources. That script's first row gives fact, name and note counts; all
        /// three stay 0 when the connection is null.
        /// </summary>
        public (long FactCount, long NameCount, long NoteCount) GetOrphanedReferencesData(
            IEnumerable<long> personsIds)
        {
            (long FactCount, long NameCount, long NoteCount) result = new ValueTuple<long, long, long>();

            ExecuteCommandSync(
                conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // Removes any PersonsToDelete table left on this connection, so the CREATE
                    // below does not fail.
                    DropTableIfExists("PersonsToDelete");

                    //Create temp table with ids to delete
                    var createTableCmd = "CREATE TEMPORARY TABLE [PersonsToDelete] (ID INTEGER PRIMARY KEY)";
                    // ID is the primary key, so the IDs must be distinct; a repeated ID violates
                    // it and the insert fails.
                    using (var wrapper = GetSQLiteCommand(createTableCmd))
                    {
                        wrapper.Object.ExecuteNonQuery();
                    }

                    //Fill temp table
                    string idsString = string.Join(",",
                        personsIds.Select(x => string.Format("({0})", x)));
                    // All IDs go into one multi-row VALUES statement; [4, 7] becomes "VALUES
                    // (4),(7)".
                    var insertValuesCmd = "INSERT INTO [PersonsToDelete] VALUES " + idsString;
                    using (var wrapper = GetSQLiteCommand(insertValuesCmd))
                    {
                        wrapper.Object.ExecuteNonQuery();
                    }

                    //Check orphaned counts
                    var sql = Resources.GetOrphanedData;
                    using (var wrapper = GetSQLiteCommand(sql))
                    using (var reader = wrapper.Object.ExecuteReader())
                    {
                        // Only the first row is read. Its three integer columns are widened into
                        // the tuple's long fields.
                        reader.Read();

                        result.FactCount = reader.GetInt32(0);
                        result.NameCount = reader.GetInt32(1);
                        result.NoteCount = reader.GetInt32(2);
                    }
                });

            return result;
        }
    }
}
