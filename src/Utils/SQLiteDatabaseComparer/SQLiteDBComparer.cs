/*
 * Compare2 walks the differences the comparer yields for the other file, checking for cancellation
 * before each one, and filters them by the table and column lists. Each kind then becomes one
 * writer call. The row queries name the schemas main and second on the one connection, so the
 * other file must be reachable on conn as second while the walk runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using FTM.Data.DF.Utils.CustomFunctions;
using FTM.Data.DF.Utils.SQLiteDatabaseComparer;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// Compares the open database with another file through SqLiteDatabaseComparer and hands the
    /// table, column and row differences to a diffs writer.
    /// </summary>
    internal static class SQLiteDBComparer
    {
        public static void Compare2(SQLiteConnection conn, string comparedFile, string password, IDiffsWriter writer,
            IList<string> tablesToCompare, IList<string> tablesToSkip, IList<string> columnsToSkip,
            IDictionary<string, IDictionary<string, IList<long>>> ignoredTableRows, bool compareOnlyFileNameOfMedia, CancellationToken ct)
        {
            var ignoreCase = StringComparer.OrdinalIgnoreCase;
            // A table passes when tablesToCompare is null or holds it, and tablesToSkip does not
            // hold it, ignoring case. Example: compare [Person] and skip [person] rejects Person.
            bool IsTableCompared(string table) =>
                (tablesToCompare == null || tablesToCompare.Contains(table, ignoreCase)) && (tablesToSkip == null || !tablesToSkip.Contains(table, ignoreCase));
            // A bare column name skips that column in every table, and Table.Column skips it in
            // one table only.
            bool IsColumnSkipped(string table, string column) =>
                columnsToSkip != null && (columnsToSkip.Contains(column, ignoreCase) || columnsToSkip.Contains(table + "." + column, ignoreCase));
            // Caches the join key per table, so both schemas are read once per table, not once per
            // differing row.
            var keys = new Dictionary<string, string>(ignoreCase);

            foreach (var item in new SqLiteDatabaseComparer(conn).Compare(comparedFile, password))
            {
                ct.ThrowIfCancellationRequested();
                switch (item)
                {
                    // Only tables are reported among the schema objects; the writer has no record for the others.
                    case StructureDifferenceItem structure when structure.Type == "table" && IsTableCompared(structure.Name):
                        // MissedInSecond fills the first argument. Every other difference type,
                        // NotEqual included, fills the second.
                        if (structure.DifferenceType == DifferenceType.MissedInSecond)
                            writer.TableAbsent(structure.Name, null);
                        else
                            writer.TableAbsent(null, structure.Name);
                        break;
                    // Only columns missing from one side reach the writer. The flag is true when
                    // the column is missing in the second file.
                    case TableStructureDifferenceItem column when column.DifferenceType != DifferenceType.NotEqual
                                                                   && IsTableCompared(column.TableName) && !IsColumnSkipped(column.TableName, column.ColumnName):
                        writer.ColumnAbsent(column.TableName, new[] { column.ColumnName }, column.DifferenceType == DifferenceType.MissedInSecond);
                        break;
                    case TableRowDifferenceItem row when IsTableCompared(row.TableName):
                        var table = SqLiteHelper.QuoteIdentifier(row.TableName);
                        // The key is ID only when both main and second have an ID column in any
                        // case. Example: ID in main but not in second gives RowID.
                        if (!keys.TryGetValue(row.TableName, out var key))
                            keys[row.TableName] = key = new[] { "main", "second" }.All(db => SqLiteHelper.GetColumns(conn, db, row.TableName)
                                .Any(c => string.Equals(c.name, "ID", StringComparison.OrdinalIgnoreCase))) ? "ID" : "RowID";
                        if (row.DifferenceType != DifferenceType.NotEqual)
                        {
                            // A row missing in the second file is read from main and flagged as
                            // original. Otherwise it is read from second.
                            var isOriginal = row.DifferenceType == DifferenceType.MissedInSecond;
                            using (var cmd = new SQLiteCommand($"SELECT * FROM {(isOriginal ? "main" : "second")}.{table} WHERE ID = @id", conn))
                            {
                                cmd.Parameters.AddWithValue("@id", row.Id);
                                using (var reader = cmd.ExecuteReader())
                                    writer.TableUniqueRecords(row.TableName, reader, isOriginal);
                            }
                            break;
                        }
                        // A value difference is dropped when its column is skipped, when
                        // ignoredTableRows lists its id under that table and column, or, with
                        // compareOnlyFileNameOfMedia, when AreFileNamesEqualFunction finds the
                        // MediaFile.FileName values equal.
                        if (IsColumnSkipped(row.TableName, row.ColumnName)
                            || ignoredTableRows != null && ignoredTableRows.TryGetValue(row.TableName, out var ignoredColumns)
                               && ignoredColumns.TryGetValue(row.ColumnName, out var ignoredIds) && ignoredIds.Contains(row.Id)
                            || compareOnlyFileNameOfMedia && string.Equals(row.TableName, "MediaFile", StringComparison.OrdinalIgnoreCase)
                               && string.Equals(row.ColumnName, "FileName", StringComparison.OrdinalIgnoreCase)
                               && (bool)new AreFileNamesEqualFunction().Invoke(new object[] { row.Original, row.Second }))
                            break;
                        var quotedColumn = SqLiteHelper.QuoteIdentifier(row.ColumnName);
                        // The writer gets a reader with three columns: the key, the main value and
                        // the second value.
                        using (var cmd = new SQLiteCommand($"SELECT orig.{key}, orig.{quotedColumn}, sec.{quotedColumn} FROM main.{table} orig INNER JOIN second.{table} sec ON orig.{key} = sec.{key} WHERE orig.{key} = @id", conn))
                        {
                            cmd.Parameters.AddWithValue("@id", row.Id);
                            using (var reader = cmd.ExecuteReader())
                                writer.ColumnValueDifferent(row.TableName, row.ColumnName, reader);
                        }
                        break;
                }
            }
        }
    }
}
