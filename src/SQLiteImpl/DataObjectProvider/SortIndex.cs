/*
 * Create runs CREATE INDEX IF NOT EXISTS over the column descriptors in their sort directions. It
 * returns an object that keeps that index name and every descriptor passed in, and Dispose(conn)
 * later drops the index by that name.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// An index on a table's sort columns, named IX_Sorted_{table}_{columns}; Dispose drops it.
    /// Descriptors without a column (custom ORDER BY expressions) are left out, and a list of
    /// only such descriptors makes no index.
    /// </summary>
    internal class SortIndex : ISQLDisposable
    {
        private readonly string _indexName;

        private SortIndex(string indexName, IEnumerable<SortDescriptor> sortDescriptors)
        {
            _indexName = indexName;
            SortDescriptors = sortDescriptors;
        }

        public IEnumerable<SortDescriptor> SortDescriptors { get; }

        public static SortIndex Create(SQLiteConnection conn, string tableName, IEnumerable<SortDescriptor> sortDescriptors)
        {
            var descriptors = sortDescriptors.ToList();
            // Example: on table T, descriptors Name ascending, a custom expression and Date
            // descending give IX_Sorted_T_Name_Date ON T (Name ASC, Date DESC).
            var columns = descriptors.Where(sd => sd.ColumnName != null).ToList();
            string indexName = null;
            if (columns.Count > 0)
            {
                indexName = "IX_Sorted_" + tableName + "_" + string.Join("_", columns.Select(sd => sd.ColumnName));
                string columnList = string.Join(", ", columns.Select(sd => sd.ColumnName + (sd.Ascending ? " ASC" : " DESC")));
                // The name leaves out the directions, so two Creates on the same table and columns
                // share one index through IF NOT EXISTS, and either Dispose drops it for both.
                using (var cmd = new SQLiteCommand("CREATE INDEX IF NOT EXISTS " + indexName + " ON " + tableName + " (" + columnList + ")", conn))
                    cmd.ExecuteNonQuery();
            }

            return new SortIndex(indexName, descriptors);
        }

        public void Dispose(SQLiteConnection conn)
        {
            if (_indexName == null || conn == null)
                return;

            using (var cmd = new SQLiteCommand("DROP INDEX IF EXISTS " + _indexName, conn))
                cmd.ExecuteNonQuery();
        }
    }
}
