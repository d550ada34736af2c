using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public class SqLiteDatabaseComparer
    {
        /// <summary>
        /// "main" is SQLite's own schema name for the database the connection opened; "second" is
        /// the alias given to the attached file.
        /// </summary>
        private const string OriginalDatabase = "main";
        private const string SecondDatabase = "second";

        private readonly SQLiteConnection _connection;
        
        public SqLiteDatabaseComparer(SQLiteConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Because this is an iterator, the ATTACH runs only when enumeration starts, and the
        /// DETACH runs when enumeration finishes or the enumerator is disposed. A caller that stops
        /// early must dispose the enumerator, which foreach does.
        /// </summary>
        public IEnumerable<ICompareItem> Compare(string pathToSecondFile, string password)
        {
            using (new AttachedDatabaseContext(_connection, pathToSecondFile, password, SecondDatabase))
            {
                foreach (var diffItem in CompareVersion())
                {
                    yield return diffItem;
                }
                
                foreach (var diffItem in CompareStructures())
                {
                    yield return diffItem;
                }

                foreach (var diffItem in CompareTablesStructure())
                {
                    yield return diffItem;
                }

                foreach (var diffItem in CompareTablesData())
                {
                    yield return diffItem;
                }
            }
        }

        /// <summary>
        /// The two user_version values are compared as strings; an item is yielded only when they
        /// differ.
        /// </summary>
        private IEnumerable<ICompareItem> CompareVersion()
        {
            var originalVersion = SqLiteHelper.GetCurrentUserVersion(_connection, OriginalDatabase);
            var secondVersion = SqLiteHelper.GetCurrentUserVersion(_connection, SecondDatabase);
            
            if (originalVersion != secondVersion)
            {
                yield return new VersionDifferenceItem(originalVersion, secondVersion);
            }
        }

        /// <summary>
        /// Compares names per object type (table, index, trigger, view). Except treats each list as
        /// a set, so duplicate names collapse and only the presence of a name counts.
        /// </summary>
        private IEnumerable<ICompareItem> CompareStructures()
        {
            foreach (var type in SqLiteHelper.Types)
            {
                var originalStructures = SqLiteHelper.EnumerateStructures(_connection, OriginalDatabase, type).ToList();
                var secondStructures = SqLiteHelper.EnumerateStructures(_connection, SecondDatabase, type).ToList();

                foreach (var missed in originalStructures.Except(secondStructures))
                {
                    yield return new StructureDifferenceItem(missed, type, DifferenceType.MissedInSecond);
                }

                foreach (var redundant in secondStructures.Except(originalStructures))
                {
                    yield return new StructureDifferenceItem(redundant, type, DifferenceType.MissedInOriginal);
                }
            }
        }

        /// <summary>
        /// Runs only for tables found in both files; tables present on one side only are already
        /// reported by CompareStructures.
        /// </summary>
        private IEnumerable<ICompareItem> CompareTablesStructure()
        {
            var originalTables = SqLiteHelper.GetTables(_connection, OriginalDatabase).ToList();
            var secondTables = SqLiteHelper.GetTables(_connection, SecondDatabase).ToList();

            foreach (var tableName in originalTables.Intersect(secondTables))
            {
                var originalColumns = SqLiteHelper.GetColumns(_connection, OriginalDatabase, tableName).ToList();
                var secondColumns = SqLiteHelper.GetColumns(_connection, SecondDatabase, tableName).ToList();

                // Matching columns by name alone stops a column whose type changed from also being
                // reported as missing; the Join below reports the type change instead.
                var nameComparer = EqualityComparerFactory.Create<(string name, string type)>(x => x.name.GetHashCode(), (x, y) => x.name == y.name);
                
                foreach (var missed in originalColumns.Except(secondColumns, nameComparer))
                {
                    var (name, type) = missed;
                    yield return new TableStructureDifferenceItem(tableName, name, type, null, DifferenceType.MissedInSecond);
                }

                foreach (var redundant in secondColumns.Except(originalColumns, nameComparer))
                {
                    var (name, type) = redundant;
                    yield return new TableStructureDifferenceItem(tableName, name, null, type, DifferenceType.MissedInOriginal);
                }

                // Pairs columns with the same name and keeps pairs whose type strings differ. For
                // example, Age as System.Int64 in one file and System.String in the other yields a
                // NotEqual item.
                foreach (var diff in originalColumns.Join(secondColumns, x => x.name, y => y.name, (x, y) => (x.name, x.type, y.type) )
                    .Where(x => x.Item2 != x.Item3))
                {
                    var (name, originalType, secondType) = diff;
                    yield return new TableStructureDifferenceItem(tableName, name, originalType, secondType,DifferenceType.NotEqual);
                }
            }

        }

        /// <summary>
        /// For each table found in both files, compares values cell by cell for every column
        /// present on both sides with the same name and type. Rows are paired by ID when both sides
        /// have an ID column and by rowid otherwise.
        /// </summary>
        private IEnumerable<ICompareItem> CompareTablesData()
        {
            var originalTables = SqLiteHelper.GetTables(_connection, OriginalDatabase).ToList();
            var secondTables = SqLiteHelper.GetTables(_connection, SecondDatabase).ToList();

            foreach (var tableName in originalTables.Intersect(secondTables))
            {
                var originalColumns = SqLiteHelper.GetColumns(_connection, OriginalDatabase, tableName).ToList();
                var secondColumns = SqLiteHelper.GetColumns(_connection, SecondDatabase, tableName).ToList();

                // Matching here needs the same name and the same type, so columns whose type
                // changed are left out of the value comparison.
                var nameComparer = EqualityComparerFactory.Create<(string name, string type)>(x => 7*x.name.GetHashCode() + 13*x.type.GetHashCode(), (x, y) => x.name == y.name && x.type == y.type);

                // Rows are paired by ID when both tables have an ID column (any case),
                // otherwise by SQLite rowid.
                var useRowId = originalColumns.All(item => !string.Equals(item.name, "ID", StringComparison.OrdinalIgnoreCase))
                    || secondColumns.All(item => !string.Equals(item.name, "ID", StringComparison.OrdinalIgnoreCase)); 
                
                // When the ID column is present on both sides with the same type, it is compared
                // by set membership rather than by value: IDs found on one side only become
                // missing-row items.
                foreach (var column in originalColumns.Intersect(secondColumns, nameComparer))
                {
                    if (string.Equals(column.name, "ID", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var all in GetIdMissedInOriginal(tableName))
                        {
                            yield return all;
                        }

                        foreach (var all in GetIdMissedInSecond(tableName))
                        {
                            yield return all;
                        }

                        continue;
                    }

                    foreach (var item in GetDifferentRowsInfo(tableName, column.name, useRowId))
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Lists IDs found only in the attached database; each is reported with null values as
        /// missing in the original.
        /// </summary>
        private IEnumerable<ICompareItem> GetIdMissedInOriginal(string tableName)
        {
            var table = SqLiteHelper.QuoteIdentifier(tableName);
            using (var cmd = _connection.CreateCommand())
            {
                // ID, которых нет в original, они есть `only in second`
                cmd.CommandText = $"SELECT ID FROM second.{table} WHERE ID NOT IN (SELECT ID FROM main.{table})";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new TableRowDifferenceItem(tableName, reader.GetInt64(0), "ID", null, null, DifferenceType.MissedInOriginal);
                    }
                }
            }
        }

        /// <summary>
        /// The mirror of GetIdMissedInOriginal: lists IDs found only in main and reports each as
        /// missing in the second file.
        /// </summary>
        private IEnumerable<ICompareItem> GetIdMissedInSecond(string tableName)
        {
            var table = SqLiteHelper.QuoteIdentifier(tableName);
            using (var cmd = _connection.CreateCommand())
            {
                // ID, которых нет в second, они есть `only in original`
                cmd.CommandText = $"SELECT ID FROM main.{table} WHERE ID NOT IN (SELECT ID FROM second.{table})";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new TableRowDifferenceItem(tableName, reader.GetInt64(0), "ID", null, null, DifferenceType.MissedInSecond);
                    }
                }
            }
        }

        /// <summary>
        /// Joins the two tables on the key, so rows found on only one side are never reported here.
        /// Each differing cell yields one item. For example, Name 'Ann' in main and NULL in second
        /// gives Original "Ann" and Second null.
        /// </summary>
        private IEnumerable<ICompareItem> GetDifferentRowsInfo(string tableName, string column, bool useRowId)
        {
            // With useRowId set, the reported Id is SQLite's rowid rather than a column value.
            var key = useRowId ? "RowID" : "ID";
            var table = SqLiteHelper.QuoteIdentifier(tableName);
            var quotedColumn = SqLiteHelper.QuoteIdentifier(column);
            using (var cmd = _connection.CreateCommand())
            {
                // IS NOT, unlike <>, also reports a change between NULL and a value.
                cmd.CommandText = $"SELECT orig.{key}, orig.{quotedColumn}, sec.{quotedColumn} FROM main.{table} orig inner join second.{table} sec on orig.{key} = sec.{key} WHERE orig.{quotedColumn} IS NOT sec.{quotedColumn}";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new TableRowDifferenceItem(tableName, reader.GetInt64(0), column, GetValue(reader, 1), GetValue(reader, 2), DifferenceType.NotEqual);
                    }
                }
            }
        }
        
        /// <summary>
        /// Maps NULL to null and any other value to its ToString text, so numbers and text are
        /// compared in string form inside the items.
        /// </summary>
        private static string GetValue(SQLiteDataReader reader, int column)
        {
            return reader.IsDBNull(column) ? null : reader.GetValue(column).ToString();
        }
    }
}
