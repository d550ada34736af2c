/*
 * Declares a sink for differences found when comparing an original and a compared SQLite table
 * set. Differences are reported inside sections for tables, columns, rows and values, opened by
 * BeginSection and closed by EndSection. Callbacks cover absent tables and columns, record counts,
 * unique records and differing values read from a data reader, plus errors.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Shared.Log;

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
    void OnError(Exception e);
  }
}
