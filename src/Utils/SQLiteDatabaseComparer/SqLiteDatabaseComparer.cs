/*
 * Compares the database opened on a connection, SQLite's "main", with a second file attached for
 * the duration under the alias "second", and yields difference items lazily. Compare runs four
 * passes in a fixed order: user version, schema objects for each type in SqLiteHelper.Types,
 * column definitions of tables present in both files, then row values of those tables. Every query
 * reaches both databases through the one connection by schema prefix. The file is attached only
 * when enumeration starts and is detached when it ends.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public class SqLiteDatabaseComparer
    {
        private const string OriginalDatabase = "main";
        /// <summary>
        /// Must match the alias passed to AttachedDatabaseContext in Compare, because every query
        /// below uses it as a schema prefix.
        /// </summary>
        private const string SecondDatabase = "second";

        private readonly SQLiteConnection _connection;

        public SqLiteDatabaseComparer(SQLiteConnection connection)
        {
            _connection = connection;
        }

        public IEnumerable<ICompareItem> Compare(string pathToSecondFile, string password)
        {
            // The using is inside an iterator, so leaving a foreach over Compare early still
            // disposes the enumerator, which runs Dispose and detaches the file.
            using (var context = new AttachedDatabaseContext(_connection, pathToSecondFile, password, SecondDatabase))
            {
                foreach (var item in CompareVersion())
                {
                    yield return item;
                }

                foreach (var item in CompareStructures())
                {
                    yield return item;
                }

                foreach (var item in CompareTablesStructure())
                {
                    yield return item;
                }

                foreach (var item in CompareTablesData())
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Yields at most one item, and only when the two user_version values differ.
        /// </summary>
        private IEnumerable<ICompareItem> CompareVersion()
        {
            var original = SqLiteHelper.GetCurrentUserVersion(_connection, OriginalDatabase);
            var second = SqLiteHelper.GetCurrentUserVersion(_connection, SecondDatabase);
            if (original != second)
                yield return new VersionDifferenceItem(original, second);
        }

        /// <summary>
        /// For each structure type, both lists are compared with Except, a set operation that drops
        /// duplicates. Items only in main are reported as MissedInSecond, and items only in second
        /// as MissedInOriginal.
        /// </summary>
        private IEnumerable<ICompareItem> CompareStructures()
        {
            foreach (var type in SqLiteHelper.Types)
            {
                var original = SqLiteHelper.EnumerateStructures(_connection, OriginalDatabase, type).ToList();
                var second = SqLiteHelper.EnumerateStructures(_connection, SecondDatabase, type).ToList();

                foreach (var item in original.Except(second))
                {
                    yield return new StructureDifferenceItem(item, type, DifferenceType.MissedInSecond);
                }

                foreach (var item in second.Except(original))
                {
                    yield return new StructureDifferenceItem(item, type, DifferenceType.MissedInOriginal);
                }
            }
        }

        private IEnumerable<ICompareItem> CompareTablesStructure()
        {
            var originalTables = SqLiteHelper.GetTables(_connection, OriginalDatabase).ToList();
            var secondTables = SqLiteHelper.GetTables(_connection, SecondDatabase).ToList();
            // Only tables present in both files are checked column by column; a table in one file
            // only produces nothing here.
            var crossTables = originalTables.Intersect(secondTables);
            foreach (var tableName in crossTables)
            {
                var originalColumns = SqLiteHelper.GetColumns(_connection, OriginalDatabase, tableName).ToList();
                var secondColumns = SqLiteHelper.GetColumns(_connection, SecondDatabase, tableName).ToList();

                // Matching by name alone keeps a column whose type changed out of both Except
                // lists. It is reported once, by the Join below, for example Name TEXT against
                // Name INTEGER gives a NotEqual item.
                var nameComparer = EqualityComparerFactory.Create<(string name, string type)>(x => x.name.GetHashCode(),
                    (x, y) => x.name == y.name);

                foreach (var column in originalColumns.Except(secondColumns, nameComparer))
                {
                    var (name, type) = column;
                    yield return new TableStructureDifferenceItem(
                        tableName: tableName,
                        columnName: name,
                        originalColumnType: type,
                        secondColumnType: null,
                        difference: DifferenceType.MissedInSecond);
                }

                foreach (var column in secondColumns.Except(originalColumns, nameComparer))
                {
                    var (name, type) = column;
                    yield return new TableStructureDifferenceItem(
                        tableName: tableName,
                        columnName: name,
                        originalColumnType: null,
                        secondColumnType: type,
                        difference: DifferenceType.MissedInOriginal);
                }

                // The join pairs columns by name, and Where keeps the pairs whose type strings
                // differ. The string comparison is ordinal and case-sensitive, so "text" against
                // "TEXT" counts as a difference.
                foreach (var item in originalColumns.Join(secondColumns,
                    x => x.name, y => y.name, (x, y) => (name: x.name, originalColumnType: x.type, secondColumnType: y.type))
                    .Where(x => x.originalColumnType != x.secondColumnType))
                {
                    var (name, originalColumnType, secondColumnType) = item;
                    yield return new TableStructureDifferenceItem(
                        tableName: tableName,
                        columnName: name,
                        originalColumnType: originalColumnType,
                        secondColumnType: secondColumnType,
                        difference: DifferenceType.NotEqual);
                }
            }
        }

        /// <summary>
        /// Compares row data only for tables in both files, and within them only for columns with
        /// the same name and the same type on both sides.
        /// </summary>
        private IEnumerable<ICompareItem> CompareTablesData()
        {
            var originalTables = SqLiteHelper.GetTables(_connection, OriginalDatabase).ToList();
            var secondTables = SqLiteHelper.GetTables(_connection, SecondDatabase).ToList();

            var crossTables = originalTables.Intersect(secondTables);

            foreach (var tableName in crossTables)
            {
                var originalColumns = SqLiteHelper.GetColumns(_connection, OriginalDatabase, tableName).ToList();
                var secondColumns = SqLiteHelper.GetColumns(_connection, SecondDatabase, tableName).ToList();
                // Name and type must both match, so a column whose type changed is left out of the
                // data pass. The hash mixes both parts, which keeps it consistent with the
                // equality.
                var tupleComparer = EqualityComparerFactory.Create<(string name, string type)>(
                    x => (x.name.GetHashCode() * 7 + x.type.GetHashCode() * 13),
                    (x, y) => x.name == y.name && x.type == y.type);

                // A table with no ID column in one of the files has its rows paired by SQLite's
                // rowid instead, for example a table holding only Name.
                var useRowId = originalColumns.All(item => !item.name.Equals("ID", StringComparison.OrdinalIgnoreCase))
                    || secondColumns.All(item => !item.name.Equals("ID", StringComparison.OrdinalIgnoreCase));
                // An ID column shared by both files is compared by which IDs exist on each side;
                // every other shared column is compared value by value for rows matched on ID or
                // rowid.
                foreach (var column in originalColumns.Intersect(secondColumns, tupleComparer))
                {
                    if (column.name.Equals("ID", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var result in GetIdMissedInOriginal(tableName))
                        {
                            yield return result;
                        }
                        foreach (var result in GetIdMissedInSecond(tableName))
                        {
                            yield return result;
                        }
                        continue;
                    }
                    foreach (var result in GetDifferentRowsInfo(tableName, column.name, useRowId))
                    {
                        yield return result;
                    }
                }
            }
        }

        /// <summary>
        /// Lists IDs that exist in second but not in main. Each one becomes a MissedInOriginal item
        /// with null values, and GetInt64 requires the ID values to be integers.
        /// </summary>
        private IEnumerable<ICompareItem> GetIdMissedInOriginal(string tableName)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "SELECT ID FROM second." + tableName + " WHERE ID NOT IN (SELECT ID FROM main." +
                                  tableName + ")";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new TableRowDifferenceItem(tableName, reader.GetInt64(0), "ID", null, null,
                            DifferenceType.MissedInOriginal);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of GetIdMissedInOriginal: IDs present in main but absent from second become
        /// MissedInSecond items.
        /// </summary>
        private IEnumerable<ICompareItem> GetIdMissedInSecond(string tableName)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "SELECT ID FROM main." + tableName + " WHERE ID NOT IN (SELECT ID FROM second." +
                                  tableName + ")";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new TableRowDifferenceItem(tableName, reader.GetInt64(0), "ID", null, null,
                            DifferenceType.MissedInSecond);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs the rows of the two files on ID, or on rowid, with an inner join, so rows present
        /// on only one side never appear here. For example, ID 5 holding "Ann" in main and "Anna"
        /// in second yields (5, column, "Ann", "Anna", NotEqual).
        /// </summary>
        private IEnumerable<ICompareItem> GetDifferentRowsInfo(string tableName, string column, bool useRowId)
        {
            var idColumn = useRowId ? "RowID" : "ID";
            using (var cmd = _connection.CreateCommand())
            {
                // IS NOT, unlike <>, also reports a change between NULL and a value.
                cmd.CommandText = "SELECT orig." + idColumn + ", orig." + column + ", sec." + column +
                                  " FROM main." + tableName + " orig " +
                                  "inner join second." + tableName + " sec on orig." + idColumn + " = sec." + idColumn + " " +
                                  "WHERE orig." + column + " IS NOT sec." + column;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new TableRowDifferenceItem(tableName, reader.GetInt64(0), column,
                            GetValue(reader, 1),
                            GetValue(reader, 2),
                            DifferenceType.NotEqual);
                    }
                }
            }
        }

        /// <summary>
        /// SQL NULL becomes null rather than DBNull's empty-string text, so callers can tell NULL
        /// apart from an empty string.
        /// </summary>
        private static string GetValue(SQLiteDataReader reader, int column)
        {
            return reader.IsDBNull(column) ? null : reader.GetValue(column).ToString();
        }
    }
}
