/*
 * Serves relationship rows (pairs of Person1ID and Person2ID) from the SQLite Relationship table,
 * both as ready-made SQL text for other query builders and as lookups run on the provider's
 * connection. Each batch lookup follows one pattern: commit pending Person and Relationship
 * changes, copy the requested person IDs into a temporary table, run a query that joins or filters
 * against that table, read the rows, then drop the table. Results are grouped or keyed by the
 * looked-up person ID, which the queries return as a leading LookupID column. A missing connection
 * or a failed temp-table creation leaves the result empty.
 */
using FTM.Data.DF.DataObjectProvider;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Properties;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteRelationshipProvider : SQLiteDataObjectProvider, IRelationshipProvider, IRelationshipProviderForReports
    {
        /// <summary>
        /// Alias of the extra first column that carries the looked-up person ID; the readers below
        /// insert it at position 0 of the column list to match.
        /// </summary>
        private const string LookupIDstr = "LookupID";

        public SQLiteRelationshipProvider(ISQLiteDatabaseManager databaseManager)
                : base(databaseManager)
        {
            IsNeedUpdateLatestLocalChanges = true;
        }

        public override string TableName
        {
            get { return "Relationship"; }
        }

        /// <summary>
        /// Flushes pending Person changes as this provider's constraint step, since relationship
        /// rows point at Person IDs through Person1ID and Person2ID.
        /// </summary>
        protected override void CommitConstraints()
        {
            DatabaseManager.PersonProvider.Commit();
        }

        /// <summary>
        /// Column defaults handed to the base provider: the type, status, nature, both order
        /// columns and the private flag all start at 0.
        /// </summary>
        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"RelType", 0},
                {"Status", 0},
                {"Nature", 0},
                {"Order1", 0},
                {"Order2", 0},
                {"Private", 0},
            };
        }

        protected override bool IsNeedUpdateLatestLocalChanges { get; }

        /// <summary>
        /// Builds SQL returning every relationship where either partner's ID is in the given table,
        /// in name order. The inner select computes both partners' reversed names; the part after
        /// UNION ALL adds relationships missing the sorting partner, giving them the blob x'ffff'
        /// in that name column, which SQLite orders after all text, so those rows land last under
        /// the trailing ORDER BY of the compound. The outer SELECT lists only ColumnNames, dropping
        /// the two helper name columns.
        /// </summary>
        public string GetQueryRelationshipsForRelatedPersons(string tableNameWithIDs, bool isSortedByWife)
        {
            var innerSelect = isSortedByWife ?
                   @"SELECT * FROM (SELECT r.*, " +
                   @"(SELECT p1.FullNameReversed FROM PERSON AS p1 JOIN Relationship r1 ON r1.Person1ID = p1.ID WHERE r1.ID = r.ID) " +
                   @"AS FullNameReversed1, Person.FullNameReversed AS FullNameReversed2 FROM " +
                   @"Person JOIN Relationship r ON r.Person2ID = Person.ID ORDER BY FullNameReversed2, FullNameReversed1) " +
                   @"UNION ALL SELECT r.*, Person.FullNameReversed AS FullNameReversed1, x'ffff' AS FullNameReversed2 " +
                   @"FROM Person JOIN Relationship r ON r.Person2ID IS NULL AND r.Person1ID = Person.ID ORDER BY FullNameReversed2, FullNameReversed1 "
                    :
                    @"SELECT * FROM (SELECT r.*, " +
                   @"Person.FullNameReversed AS FullNameReversed1, " +
                   @"(SELECT p2.FullNameReversed FROM PERSON AS p2 JOIN Relationship r2 ON r2.Person2ID = p2.ID WHERE r2.ID = r.ID) " +
                   @"AS FullNameReversed2 FROM Person " +
                   @"JOIN Relationship r ON r.Person1ID = Person.ID ORDER BY FullNameReversed1, FullNameReversed2) " +
                   @"UNION ALL SELECT r.*, x'ffff' AS FullNameReversed1, Person.FullNameReversed AS FullNameReversed2 " +
                   @"FROM Person JOIN Relationship r ON r.Person1ID IS NULL AND r.Person2ID = Person.ID ORDER BY FullNameReversed1, FullNameReversed2 ";

            string columnNames = string.Join(",", ColumnNames);

            // Placeholder {2} appears twice, so the ID table is checked against both Person1ID and
            // Person2ID.
            string query =
                string.Format(
                    @"SELECT {0} FROM ({1})" +
                    @"WHERE Person1ID IN (SELECT ID FROM {2}) OR Person2ID IN (SELECT ID FROM {2})",
                    columnNames, innerSelect, tableNameWithIDs);

            return query;
        }

        /// <summary>
        /// Builds SQL pairing each listed person with the relationship named by that person's
        /// PreferredRelID; the result is LookupID (the person ID) followed by the relationship
        /// columns, and people with no matching relationship yield no row.
        /// </summary>
        public string GetQueryPreferredRelationshipsForRelatedPersons(string tableNameWithIDs)
        {
            const string idColName = "ID";
            string query = string.Format(
                @"SELECT p.{0} as {2}, r.* FROM {3} r " +
                @"JOIN (SELECT {0}, {1} FROM Person WHERE {0} IN {4}) p " +
                @"ON r.{0} = p.{1}", idColName, "PreferredRelID", LookupIDstr, TableName,
                tableNameWithIDs);
            return query;
        }

        /// <summary>
        /// Builds SQL giving one row per person and relationship where the person is either
        /// partner, so a relationship with both partners in the list comes back twice, once under
        /// each LookupID. The ORDER BY LookupID keeps each person's rows together, which the
        /// grouping readers rely on.
        /// </summary>
        public string GetQueryAllRelationshipsForRelatedPersons(string tableNameWithIDs)
        {
            const string idColName = "ID";
            string query = string.Format(
                @"SELECT p.{0} AS {1}, r.* FROM {2} r " +
                @"JOIN {3} p " +
                @"ON r.{4} = p.{0} OR r.{5} = p.{0} ORDER BY {1}", idColName, LookupIDstr, TableName,
                tableNameWithIDs, "Person1ID", "Person2ID");
            return query;
        }


        /// <summary>
        /// Returns the partner IDs of one relationship, Person1 before Person2, skipping NULL
        /// columns: one or two IDs, or null when the row is missing, both partners are NULL, or no
        /// connection was available.
        /// </summary>
        public IList<long> GetPersonForRelationship(long relationshipId)
        {
            IList<long> persons = null;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                // Pending writes are committed first so the lookup sees relationships not yet
                // written to the table.
                DoCommitIfRequired(conn);

                var query = "SELECT Relationship.Person1ID, Relationship.Person2ID FROM Relationship WHERE Relationship.Id = ?";
                using (var command = GetSQLiteCommand(query))
                {
                    var param = new SQLiteParameter() { Value = relationshipId };
                    command.Object.Parameters.Add(param);
                    using (var reader = command.Object.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            var isDb0 = reader.IsDBNull(0);
                            var isDb1 = reader.IsDBNull(1);

                            if (isDb0 && isDb1)
                            {
                                return;
                            }

                            persons = new List<long>();
                            if (!isDb0)
                            {
                                persons.Add(reader.GetInt64(0));
                            }
                            if (!isDb1)
                            {
                                persons.Add(reader.GetInt64(1));
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            });

            return persons;
        }

        /// <summary>
        /// Streams every relationship's ID and partner IDs to the callback, reporting a NULL
        /// partner as 0; for example a row (12, 4, NULL) arrives as callback(12, 4, 0). The work
        /// runs on the long-operation queue unless the caller asks for the main one.
        /// </summary>
        public void IterateRelationship(Action<long, long, long> callback, bool useMainOperationQueue = false)
        {
            // Committing first makes unsaved relationships part of the iteration.
            Commit();
            var query = "SELECT ID, Person1ID, Person2ID FROM Relationship";

            Action<SQLiteDataReader> cbAction = (sqReader) =>
                {
                    long id = sqReader.GetInt64(0);
                    long p1id = 0;
                    if (!sqReader.IsDBNull(1))
                    {
                        p1id = sqReader.GetInt64(1);
                    }

                    long p2id = 0;
                    if (!sqReader.IsDBNull(2))
                    {
                        p2id = sqReader.GetInt64(2);
                    }

                    callback(id, p1id, p2id);
                };

            RunQueryWithAction(cbAction, query, useMainOperationQueue ? MainOperationQueue : LongOperationQueue);
        }

        /// <summary>
        /// Returns data objects for all relationships touching any of the given persons, in the
        /// name order built by GetQueryRelationshipsForRelatedPersons; rows the reader helper
        /// cannot turn into an object are skipped.
        /// </summary>
        public IEnumerable<IDataObject> GetReleatedRelationships(IList<int> lookupPersonsIDs, bool isSortedByWife = false)
        {
            IList<IDataObject> result = new List<IDataObject>();
            ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    // Both providers are committed because the query joins Person and
                    // Relationship.
                    DatabaseManager.PersonProvider.Commit();
                    DatabaseManager.RelationshipProvider.Commit();

                    string tempTableName = SQLiteHelpers.CreateIDsTempTable(conn, lookupPersonsIDs, true, true);
                    if (string.IsNullOrEmpty(tempTableName))
                    {
                        return;
                    }

                    var query = GetQueryRelationshipsForRelatedPersons(tempTableName, isSortedByWife);
                    using (var command = GetSQLiteCommand(query))
                    {
                        using (var reader = command.Object.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var dataObj = CreateDataObjectFromSQLReader(reader, false, true);
                                if (dataObj != null)
                                {
                                    result.Add(dataObj);
                                }
                            }
                        }
                    }
                    // Runs only when the query finishes normally; an exception thrown by the
                    // reader skips this drop.
                    SQLiteHelpers.DeleteIDsTempTable(conn, tempTableName);
                });
            return result;
        }

        /// <summary>
        /// Maps each person ID to the data object of that person's preferred relationship; persons
        /// without one are absent from the dictionary.
        /// </summary>
        public IDictionary<int, IDataObject> GetPreferredRelationships(IList<int> lookupPersonsIDs)
        {
            var result = new Dictionary<int, IDataObject>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                DatabaseManager.PersonProvider.Commit();
                DatabaseManager.RelationshipProvider.Commit();

                string tempTableName = SQLiteHelpers.CreateIDsTempTable(conn, lookupPersonsIDs, true, true);
                if (string.IsNullOrEmpty(tempTableName))
                {
                    return;
                }
                
                // The column list gets LookupID at position 0 to mirror the query's leading
                // column, and index 0 is flagged in partialColumnNums for the reader helper.
                var columnNames = ColumnNames.ToList();
                columnNames.Insert(0, LookupIDstr);
                var partialColumnNums = new HashSet<int>() {0};

                var query = GetQueryPreferredRelationshipsForRelatedPersons(tempTableName);
                using (var command = GetSQLiteCommand(query))
                {
                    using (var reader = command.Object.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var dataObj = CreateDataObjectFromSQLReader(reader, false, columnNames, true, true, partialColumnNums);
                            if (dataObj != null)
                            {
                                // The key is read straight from column 0, the person ID, and rows
                                // whose value there does not convert are dropped.
                                int? key = reader.GetValue(0).FromDbToNInt32();
                                if (key != null)
                                {
                                    result.Add(key.Value, dataObj);
                                }
                            }
                        }
                    }
                }

                SQLiteHelpers.DeleteIDsTempTable(conn, tempTableName);
            });
            return result;
        }


        /// <summary>
        /// Maps each person ID to the list of all relationships that person belongs to. Rows arrive
        /// ordered by LookupID, so a new list is opened whenever the lookup ID changes: rows (5,a),
        /// (5,b), (9,c) give {5: [a, b], 9: [c]}.
        /// </summary>
        public IDictionary<int, IEnumerable<IDataObject>> GetPeopleRelationships(IList<int> lookupPersonsIDs)
        {
            var result = new Dictionary<int, IEnumerable<IDataObject>>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                DatabaseManager.PersonProvider.Commit();
                DatabaseManager.RelationshipProvider.Commit();
                string tempTableName = SQLiteHelpers.CreateIDsTempTable(conn, lookupPersonsIDs, true, true);
                if (string.IsNullOrEmpty(tempTableName))
                {
                    return;
                }

                var columnNames = ColumnNames.ToList();
                columnNames.Insert(0, LookupIDstr);
                var partialColumnNums = new HashSet<int>() { 0 };

                var query = GetQueryAllRelationshipsForRelatedPersons(tempTableName);
                using (var command = GetSQLiteCommand(query))
                {
                    using (var reader = command.Object.ExecuteReader())
                    {
                        IList<IDataObject> relationsList = null;
                        int lastIndex = 0;
                        while (reader.Read())
                        {
                            var dataObj = CreateDataObjectFromSQLReader(reader, false, columnNames, true, true, partialColumnNums);
                            if (dataObj != null)
                            {
                                // A lookup ID that does not convert becomes 0, which matches the
                                // starting lastIndex and so opens no new list.
                                int curIndex = reader.GetValue(0).FromDbToNInt32() ?? 0;
                                if (curIndex != lastIndex)
                                {
                                    lastIndex = curIndex;
                                    relationsList = new List<IDataObject>();
                                    result.Add(curIndex, relationsList);
                                    
                                }

                                if (relationsList != null)
                                {
                                    relationsList.Add(dataObj);
                                }
                            }
                        }
                    }
                }

                SQLiteHelpers.DeleteIDsTempTable(conn, tempTableName);
            });
            return result;
        }

        /// <summary>
        /// Same grouping as GetPeopleRelationships, but keeps only relationship IDs read from the
        /// raw columns, without building data objects.
        /// </summary>
        public IDictionary<int, IEnumerable<int>> GetRelationshipsByPersonID(IList<int> lookupPersonsIDs)
        {
            var result = new Dictionary<int, IEnumerable<int>>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                DatabaseManager.PersonProvider.Commit();
                DatabaseManager.RelationshipProvider.Commit();

                string tempTableName = SQLiteHelpers.CreateIDsTempTable(conn, lookupPersonsIDs, true, true);
                if (string.IsNullOrEmpty(tempTableName))
                {
                    return;
                }


                var columnNames = ColumnNames.ToList();
                columnNames.Insert(0, LookupIDstr);

                int lookupIdIndex = 0;
                // The ID column is found in the shifted list, so its index already accounts for
                // the LookupID column in front; with ColumnNames beginning "ID", it is 1.
                var relationshipIdIndex = columnNames.FindIndex(a => a.Equals("ID", StringComparison.OrdinalIgnoreCase));

                var query = GetQueryAllRelationshipsForRelatedPersons(tempTableName);
                using (var command = GetSQLiteCommand(query))
                {
                    using (var reader = command.Object.ExecuteReader())
                    {
                        IList<int> relationsList = null;
                        int lastIndex = 0;
                        while (reader.Read())
                        {
                            int curIndex = reader.GetValue(lookupIdIndex).ToInt32();
                            int relationshipId = reader.GetValue(relationshipIdIndex).ToInt32();
                            if (curIndex != lastIndex)
                            {
                                lastIndex = curIndex;
                                relationsList = new List<int>();
                                result.Add(curIndex, relationsList);
                            }

                            if (relationsList != null)
                            {
                                relationsList.Add(relationshipId);
                            }
                        }
                    }
                }

                SQLiteHelpers.DeleteIDsTempTable(conn, tempTableName);
            });
            return result;
        }

        /// <summary>
        /// Runs the FixRelationships SQL script from resources as one non-query command, after
        /// committing pending Person and Relationship changes so the script sees them.
        /// </summary>
        public void FixRelationShips()
        {
            ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    DatabaseManager.PersonProvider.Commit();
                    DatabaseManager.RelationshipProvider.Commit();
                    using (var command = GetSQLiteCommand(Resources.FixRelationships))
                    {
                        command.Object.ExecuteNonQuery();
                    }
                });
        }

        /// <summary>
        /// Finds relationships linked to the given note, matching the note's LinkId to the
        /// relationship ID with its LinkTableId fixed at 7; the note ID is bound as the single
        /// parameter.
        /// </summary>
        public IEnumerable<long> GetRelationshipIdsByNoteId(long noteId)
        {
            var query = @"SELECT r.Id FROM Relationship r INNER JOIN Note n " +
                        string.Format(" ON r.Id = n.LinkId AND n.LinkTableId = {0} ", 7) +
                        @"WHERE n.Id = ?";
            return GetObjectIDsByQuery(query, noteId);
        }
    }
}
