/*
 * Receives the results of comparing two SQLite databases. The results are grouped into sections
 * for tables, columns, rows and values, each opened by BeginSection and closed by EndSection.
 * Row-level reports receive a SQLiteDataReader rather than copied values, and isOriginal tells
 * which of the two databases a finding belongs to. Errors met during the comparison go to OnError.
 */
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    public enum DiffSection
    {
        Tables,
        Columns,
        Rows,
        Values
    }

    public interface IDiffsWriter
    {
        void BeginSection(DiffSection section);
        void EndSection();
        void TableAbsent(string originalTableName, string comparedTableName);
        void TableRecordsCount(string tableName, long originalTableRecordsCount, long comparedTableRecordsCount);
        void TableUniqueRecords(string tableName, SQLiteDataReader reader, bool isOriginal);
        void ColumnAbsent(string tableName, IEnumerable<string> columnName, bool isOriginal);
        void ColumnValueDifferent(string tableName, string columnName, SQLiteDataReader reader);
        void WholeRowDifferent(string tableName, SQLiteDataReader reader);
        void OnError(System.Exception e);
    }
}
