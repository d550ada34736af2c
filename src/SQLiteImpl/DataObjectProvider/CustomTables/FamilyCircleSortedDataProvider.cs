/*
 * Builds a sorted, optionally filtered list of people from family-circle data in SQLite, held in
 * two temporary tables. Sort fills an unsorted table with IDs, names and ages, then copies its
 * rows into a sorted table with ORDER BY, and the base class reads the sorted one through
 * TempTableName. Create must run first: it runs the resource scripts, records the highest stored
 * level, makes sure both circle tables have an Age column, then creates the result tables and
 * sorts. SetFilteredIds and SetFamilyCircleLevel later drop, recreate and refill both result
 * tables on the database queue, clearing IsReady while the work runs. Filter IDs live in a
 * separate temporary table that Sort joins against.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Sorted;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Properties;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared.SortedList;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomTables
{
    internal class FamilyCircleSortedDataProvider : SQLiteSortedCustomTableDataProvider, IFamilyCircleSortedProvider
    {
        public static readonly string TableName = "FamilyCircleOptions";
        private static readonly string FamCircleDescTableName = "FamilyCircleDescendants";
        private static readonly string FamCircleAncTableName = "FamilyCircleAncestors";
        private bool _isReady;
        /// <summary>
        /// Reader column i is mapped to _columns[i], so rows read back must list their columns in
        /// this order.
        /// </summary>
        private List<string> _columns;
        /// <summary>
        /// Column name to SQL type, used to build the result tables and the Age column added to the
        /// circle tables.
        /// </summary>
        private Dictionary<string, string> _types;
        private FilterMode _filterMode;
        /// <summary>
        /// Null while no filter is set; otherwise the name of the temporary table holding the
        /// filter IDs.
        /// </summary>
        private string _tempTableWithFilteredIDs;
        /// <summary>
        /// Set by CreateEmptyResultTempTable and nulled by DropResultTempTable, as is
        /// _unsortedTempTableName.
        /// </summary>
        private string _sortedTempTableName;
        private string _unsortedTempTableName;
        /// <summary>
        /// Set by UpdateMaxFamilyCircleLevel; a FamilyCircleLevel above this value makes Sort
        /// select every person instead of the circle.
        /// </summary>
        private int _maxFamilyCircleLevel;
        
        public FamilyCircleSortedDataProvider(IDatabaseQueue databaseQueue) : base(databaseQueue)
        {
            _columns = new List<string>
            {
                FamilyCircleFields.IDTitle,
                FamilyCircleFields.NameTitle,
                FamilyCircleFields.AgeTitle,
                FamilyCircleFields.NewTitle
            };

            _types = new Dictionary<string, string>
            {
                {_columns[0], "INTEGER"},
                {_columns[1], "TEXT"},
                {_columns[2], "INTEGER"},
                {_columns[3], "BOOLEAN"}
            };
        }

        public override bool IsReady
        {
            get { return _isReady; }
        }

        protected void IsReady_Set(bool value)
        {
            _isReady = value;
        }

        protected override string TempTableName
        {
            // The base class reads rows from the sorted result table only.
            get { return _sortedTempTableName; }
        }

        /// <summary>
        /// Builds each object by position, and DB nulls become null. For example, a sorted row
        /// filled by Sort has no value in the fourth column, so the New entry comes out null.
        /// </summary>
        protected override IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlDataReader)
        {
            var dictionary = new Dictionary<string, object>();
            for (var i = 0; i < sqlDataReader.FieldCount; i++)
            {
                var columnName = _columns[i];
                object value = null;
                if (!sqlDataReader.IsDBNull(i))
                {
                    value = sqlDataReader.GetValue(i);
                }
                dictionary[columnName] = value;
            }
            return new DictionaryDataObject(_types, dictionary, true);
        }

        #region IFilteredDataProvider Members

        /// <summary>
        /// Returns an empty list when no filter is set or the query fails with SQLiteException. The
        /// setter applies its value through SetFilteredIds.
        /// </summary>
        public IList<Int64> FilteredIds
        {
            get
            {
                var result = new List<Int64>();

                if (_tempTableWithFilteredIDs != null)
                {
                    try
                    {
                        // The query runs synchronously on the queue; a null connection leaves the
                        // list empty.
                        DbQueue.ExecuteSync((conn) =>
                        {
                            if (conn == null)
                                return;

                            using (SQLiteCommand command = new SQLiteCommand("SELECT ID FROM " + _tempTableWithFilteredIDs, conn))
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                    result.Add(reader.GetInt64(0));
                            }
                        });
                    }
                    catch (SQLiteException)
                    {
                    }
                }

                return result;
            }
            set
            {
                // Blocks until the rebuild finishes, using Include mode and treating an empty list
                // as a reset.
                SetFilteredIds(value).Wait();
            }
        }

        #endregion

        #region IFilteredDataProviderImplementation

        public FilterMode FilterMode
        {
            get
            {
                return _filterMode;
            }
        }

        public Task SetFilteredIds(IList<long> filteredIds, FilterMode filterMode = FilterMode.Include, bool emptyIdsListResetsFilter = true)
        {
            // Computed before the field is overwritten, so a mode switch with identical IDs still
            // forces a rebuild further down.
            var filterModeChanged = _filterMode != filterMode;
            _filterMode = filterMode;
            // Cleared before the work is queued, so readers see the provider as not ready until
            // the queued lambda ends.
            IsReady_Set(false);
            return DbQueue.ExecuteAsync((conn) =>
            {
                if (conn == null)
                    return;

                bool hasChanges = true;
                // With the flag set, an empty list becomes null and takes the drop branch. With
                // the flag off and no filter table, an empty list creates an empty table; Sort
                // then yields nothing in Include mode and every row in Exclude mode.
                if (filteredIds?.Count == 0 && emptyIdsListResetsFilter)
                {
                    filteredIds = null;
                }

                // An existing include filter set to an empty list: the filter table is emptied and
                // the result tables are recreated empty with no Sort, so the lists come out empty.
                if (_tempTableWithFilteredIDs != null && filteredIds != null && filteredIds.Count == 0 && filterMode == FilterMode.Include)
                {
                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = "DELETE FROM " + _tempTableWithFilteredIDs;
                        command.ExecuteNonQuery();
                    }

                    DropResultTempTable(conn, true);
                    DropResultTempTable(conn, false);
                    CreateEmptyResultTempTable(conn, true);
                    CreateEmptyResultTempTable(conn, false);

                    filteredIds = null;
                    hasChanges = false;
                }
                else if (_tempTableWithFilteredIDs != null && filteredIds != null)
                {
                    long oldCount = 0;
                    using (var command = new SQLiteCommand("SELECT COUNT() FROM " + _tempTableWithFilteredIDs, conn))
                    {
                        var obj = command.ExecuteScalar();
                        if (obj != null)
                            oldCount = obj.ToInt64();
                    }

                    // Equal counts are required before comparing contents; different counts always
                    // count as a change. The int.MaxValue check keeps the capacity cast valid.
                    if (oldCount == filteredIds.Count && oldCount < int.MaxValue)
                    {
                        var oldIds = new List<long>((int) oldCount);
                        using (var command = new SQLiteCommand("SELECT ID FROM " + _tempTableWithFilteredIDs, conn))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                                oldIds.Add(reader.GetInt64(0));
                        }

                        // Except works on sets. Old {1,2,3} and new {3,2,1} in the same mode give
                        // no change. New {1,1,2} against old {1,2,3} leaves 3 missing, so it is a
                        // change.
                        var hasNewIds = filteredIds.Except(oldIds).Any();
                        var hasMissedIds = oldIds.Except(filteredIds).Any();
                        hasChanges = hasNewIds || hasMissedIds || filterModeChanged;
                        if (!hasChanges)
                        {
                            // Unchanged IDs and mode: nulling filteredIds skips the rewrite below and
                            // leaves the table as it is.
                            filteredIds = null;
                        }
                    }

                    // The old IDs are deleted so the write below replaces them instead of adding
                    // to them.
                    if (hasChanges)
                    {
                        using (var command = new SQLiteCommand("DELETE FROM " + _tempTableWithFilteredIDs, conn))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
                else if (_tempTableWithFilteredIDs == null && filteredIds != null)
                {
                    // A GUID suffix keeps the table name unique per provider instance.
                    _tempTableWithFilteredIDs = "FILTERED_FOR_SORTEDLIST_" + Guid.NewGuid().ToString("N");
                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = string.Format("CREATE TEMP TABLE IF NOT EXISTS {0} (ID INTEGER)",
                            _tempTableWithFilteredIDs);
                        command.ExecuteNonQuery();
                    }
                }
                else if (_tempTableWithFilteredIDs != null && filteredIds == null)
                {
                    // Clearing the filter drops its table, and Sort then runs without a join.
                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = "DROP TABLE IF EXISTS " + _tempTableWithFilteredIDs;
                        command.ExecuteNonQuery();
                    }
                    _tempTableWithFilteredIDs = null;
                }
                else
                {
                    // No filter before and none now, so there is nothing to rebuild.
                    hasChanges = false;
                }

                // At this point filteredIds is non-null only in the branches that need the IDs
                // written.
                if (_tempTableWithFilteredIDs != null && filteredIds != null)
                {
                    SQLiteHelpers.WriteListIntoTemporaryTable(conn, filteredIds, _tempTableWithFilteredIDs);
                }

                // A change rebuilds both result tables from scratch. Without a change, only
                // ResetCash runs and the existing rows stay.
                if (hasChanges)
                {
                    DropResultTempTable(conn, true);
                    DropResultTempTable(conn, false);
                    CreateEmptyResultTempTable(conn, true);
                    CreateEmptyResultTempTable(conn, false);
                    Sort(conn);
                }
                else
                {
                    ResetCash();
                }

                IsReady_Set(true);
            });
        }

        #endregion

        #region IFamilyCircleImplementation

        public long PersonId { get; private set; }
        public int FamilyCircleLevel { get; private set; }
        /// <summary>
        /// Returns 0 while not ready, otherwise the stored maximum plus one. For example, a stored
        /// 3 gives 4, which is the first level at which Sort switches to all persons.
        /// </summary>
        public int MaxFamilyCircleLevel
        {
            get
            {
                if (!IsReady)
                    return 0;
                return _maxFamilyCircleLevel + 1;
            }
        }

        public Task SetFamilyCircleLevel(int level)
        {
            // Setting the same level again returns at once, without rebuilding and without
            // touching IsReady.
            if (FamilyCircleLevel == level)
                return Task.CompletedTask;

            IsReady_Set(false);
            return DbQueue.ExecuteAsync((conn) =>
            {
                DropResultTempTable(conn, true);
                DropResultTempTable(conn, false);
                CreateEmptyResultTempTable(conn, true);
                CreateEmptyResultTempTable(conn, false);

                // The level is assigned inside the queued work, right before Sort, which reads it
                // for both the source choice and the @familyCircleLevel parameter.
                FamilyCircleLevel = level;
                Sort(conn);
                IsReady_Set(true);
            });
        }

        /// <summary>
        /// Updates the matching row in both result tables without re-sorting, so the row keeps its
        /// current position in the sorted table.
        /// </summary>
        public void UpdatePersonInfo(long id, string name, int year)
        {
            DbQueue.ExecuteSync((conn) =>
            {
                IsReady_Set(false);

                using (var commandSorted = new SQLiteCommand(conn))
                using (var commandUnsorted = new SQLiteCommand(conn))
                {
                    var ageParam = new SQLiteParameter("@age") { Value = year };
                    var nameParam = new SQLiteParameter("@name") { Value = name };
                    var idParam = new SQLiteParameter("@id") { Value = id };

                    commandSorted.CommandText = "UPDATE " + _sortedTempTableName + " SET " + FamilyCircleFields.AgeTitle + " = @age, " +
                                          FamilyCircleFields.NameTitle + " = @name WHERE Id = @id";
                    commandSorted.Parameters.Add(ageParam);
                    commandSorted.Parameters.Add(nameParam);
                    commandSorted.Parameters.Add(idParam);

                    commandUnsorted.CommandText = "UPDATE " + _unsortedTempTableName + " SET " + FamilyCircleFields.AgeTitle + " = @age, " +
                                          FamilyCircleFields.NameTitle + " = @name WHERE Id = @id";
                    commandUnsorted.Parameters.Add(ageParam);
                    commandUnsorted.Parameters.Add(nameParam);
                    commandUnsorted.Parameters.Add(idParam);

                    commandSorted.ExecuteNonQuery();
                    commandUnsorted.ExecuteNonQuery();
                }
                IsReady_Set(true);
            });
        }

        #endregion

        #region IFamilyCircleCreator

        /// <summary>
        /// The steps run in order on the queue: the table script, the options row, the circle
        /// script, the max-level read, the Age columns, then the result tables and Sort.
        /// </summary>
        public Task Create(long personId, int familyCircleLevel, SortDescriptor sortDescript)
        {
            IsReady_Set(false);
            return DbQueue.ExecuteAsync((conn) =>
            {
                using (var command = new SQLiteCommand(conn))
                {
                    command.CommandText = Resources.FamilyCircle_CreateTable;
                    command.ExecuteNonQuery();
                    // Inserts the options row for the chosen person, with two fresh GUID strings
                    // and descendantsGenerations fixed at 1.
                    command.CommandText = "INSERT INTO " + TableName + " (personID, uid1, uid2, descendantsGenerations) VALUES (@pid, @uid1, @uid2, @dg)";
                    command.Parameters.AddWithValue("@pid", personId);
                    command.Parameters.AddWithValue("@uid1", Guid.NewGuid().ToString());
                    command.Parameters.AddWithValue("@uid2", Guid.NewGuid().ToString());
                    command.Parameters.AddWithValue("@dg", 1);
                    command.ExecuteNonQuery();

                    command.CommandText = Resources.FamilyCircle;
                    command.ExecuteNonQuery();

                    // Runs after both resource scripts, so the maximum is read from the circle
                    // tables as they then stand.
                    UpdateMaxFamilyCircleLevel(conn);

                    FamilyCircleLevel = familyCircleLevel;
                    PersonId = personId;
                    SortOptions = new List<SortDescriptor> {sortDescript};
                    
                    // Sort selects the Age column from both circle tables, so it has to exist
                    // before Sort runs.
                    EnsureAgeColumnExist(conn, FamCircleDescTableName);
                    EnsureAgeColumnExist(conn, FamCircleAncTableName);
                    CreateEmptyResultTempTable(conn, true);
                    CreateEmptyResultTempTable(conn, false);
                    Sort(conn);
                }
                IsReady_Set(true);
            });
        }

        #endregion

        private void Sort(SQLiteConnection conn)
        {
            // ResetCash runs before the new rows are written, on every rebuild path.
            ResetCash();

            string whereClause1 = "";
            string whereClause2 = "";
            if (_tempTableWithFilteredIDs != null)
            {
                // The join targets the CTE alias inside the circle, and the Person table once the
                // level exceeds the stored maximum.
                var sourceTableName = FamilyCircleLevel <= _maxFamilyCircleLevel ? "FamilyCircleResult" : "Person";

                if (FilterMode == FilterMode.Include)
                    whereClause1 = "INNER JOIN " + _tempTableWithFilteredIDs + " ON " + sourceTableName + ".ID = " + _tempTableWithFilteredIDs +
                                   ".ID";
                else
                {
                    // Exclude mode keeps only the rows with no match. For example, with filter IDs
                    // {7}, a LEFT JOIN followed by "WHERE F.ID IS NULL" drops person 7 and keeps
                    // all others.
                    whereClause1 = "LEFT JOIN " + _tempTableWithFilteredIDs + " ON " + sourceTableName + ".ID = " + _tempTableWithFilteredIDs + ".ID ";
                    whereClause2 = "WHERE " + _tempTableWithFilteredIDs + ".ID IS NULL";
                }
            }

            string query1;
            if (FamilyCircleLevel <= _maxFamilyCircleLevel)
            {
                // The CTE unites ancestors and descendants up to the level. UNION removes repeated
                // (ID, Age) pairs, and the LEFT JOIN to Person gives a null name when no person
                // row matches.
                query1 = "WITH FamilyCircleResult as (SELECT ID, " + FamilyCircleFields.AgeTitle + 
                    " FROM FamilyCircleAncestors WHERE AncestorLevel <= @familyCircleLevel UNION SELECT ID, " + 
                    FamilyCircleFields.AgeTitle + " FROM FamilyCircleDescendants WHERE ChildLevel <= @familyCircleLevel) " + 
                    "INSERT INTO " + _unsortedTempTableName + " (" + FamilyCircleFields.IDTitle + ", " + FamilyCircleFields.NameTitle + ", " + FamilyCircleFields.AgeTitle + 
                    ") SELECT FamilyCircleResult.ID, Person.FullNameReversed, FamilyCircleResult." + FamilyCircleFields.AgeTitle + 
                    " FROM FamilyCircleResult LEFT JOIN Person ON FamilyCircleResult.ID = Person.ID " + whereClause1 + " " + whereClause2;
            }
            else
            {
                // prepare query - select all persons
                query1 = "INSERT INTO " + _unsortedTempTableName + " (" + FamilyCircleFields.IDTitle + ", " + FamilyCircleFields.NameTitle + ", " + FamilyCircleFields.AgeTitle +
                        ") SELECT Person.ID, Person.FullNameReversed, CALCULATE_AGE(Person.BirthDate) FROM Person " +
                        whereClause1 + whereClause2;
            }

            // Copies the unsorted rows in the order given by SortOptions. The New column is never
            // filled, so it stays NULL.
            string query2 = "INSERT INTO " + _sortedTempTableName + " (" + FamilyCircleFields.IDTitle + ", " + FamilyCircleFields.NameTitle + ", " + FamilyCircleFields.AgeTitle + ") SELECT " + FamilyCircleFields.IDTitle + ", " + FamilyCircleFields.NameTitle + ", " + FamilyCircleFields.AgeTitle
                         + " FROM " + _unsortedTempTableName + " ORDER BY " + SortDescriptorHelper.GetSQLClauseRepresentation(SortOptions);

            using (SQLiteCommand command = new SQLiteCommand(conn))
            {
                // Only the circle query uses this parameter; the all-persons query ignores it.
                command.Parameters.Add(new SQLiteParameter("@familyCircleLevel", FamilyCircleLevel));
                command.CommandText = query1;
                command.ExecuteNonQuery();
                command.CommandText = query2;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The name carries "True" or "False" from the bool, plus a GUID, so sorted and unsorted
        /// tables never collide. The column list is built from _types as comma-joined "name type"
        /// pairs.
        /// </summary>
        private void CreateEmptyResultTempTable(SQLiteConnection conn, bool isSorted)
        {
            var tempTableName = "FamilyCircle_" + isSorted.ToString() + "_" + Guid.NewGuid().ToString("N");

            using (var command = new SQLiteCommand(conn))
            {
                var tableFormat = _types.Aggregate(new StringBuilder(), (accum, kvp) =>
                {
                    if (accum.Length > 0)
                        accum.Append(',');
                    accum.Append(kvp.Key);
                    accum.Append(' ');
                    accum.Append(kvp.Value);
                    return accum;
                }, accum => accum.ToString());

                command.CommandText = "CREATE TEMP TABLE " + tempTableName + " (" + tableFormat + ")";
                command.ExecuteNonQuery();
            }

            if (isSorted)
                _sortedTempTableName = tempTableName;
            else
                _unsortedTempTableName = tempTableName;
        }

        /// <summary>
        /// Returns quietly when no table is recorded. Otherwise it runs a plain DROP TABLE and
        /// clears the matching field, so a later call does nothing.
        /// </summary>
        private void DropResultTempTable(SQLiteConnection conn, bool isSorted)
        {
            var tempTableName = isSorted ? _sortedTempTableName : _unsortedTempTableName;
            if (string.IsNullOrWhiteSpace(tempTableName))
                return;

            using (var command = new SQLiteCommand(conn))
            {
                command.CommandText = "DROP TABLE " + tempTableName;
                command.ExecuteNonQuery();
            }

            if (isSorted)
                _sortedTempTableName = null;
            else
                _unsortedTempTableName = null;
        }

        /// <summary>
        /// Adds the Age column only when it is missing, then fills it from the matching person's
        /// birth date; rows with no Person match get NULL from the subquery.
        /// </summary>
        private void EnsureAgeColumnExist(SQLiteConnection conn, string tableName)
        {
            // check if age column already exist
            var columns = conn.GetListOfColumns(tableName);
            if (!columns.Contains(FamilyCircleFields.AgeTitle))
            {
                using (var command = new SQLiteCommand(conn))
                {
                    command.CommandText = "ALTER TABLE " + tableName + " ADD " + FamilyCircleFields.AgeTitle
                                     + " " + _types[FamilyCircleFields.AgeTitle];
                    command.ExecuteScalar();

                    command.CommandText = "UPDATE " + tableName + " SET " + FamilyCircleFields.AgeTitle +
                                     " = (SELECT CALCULATE_AGE(Person.BirthDate) FROM Person WHERE Person.ID = " +
                                     tableName + ".Id LIMIT 1)";
                    command.ExecuteScalar();
                }
            }
        }

        private void UpdateMaxFamilyCircleLevel(SQLiteConnection conn)
        {
            using (var command = new SQLiteCommand(conn))
            {
                // Takes the larger of the highest ancestor level and the highest child level.
                command.CommandText = "SELECT MAX(Level) FROM (SELECT MAX(AncestorLevel) AS Level FROM FamilyCircleAncestors UNION SELECT MAX(ChildLevel) AS Level FROM FamilyCircleDescendants)";
                _maxFamilyCircleLevel = command.ExecuteScalar().ToInt32();
            }
        }
    }
}
