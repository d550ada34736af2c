/*
 * Maps one table to objects of type T: it names the table and its columns, exposes its queue, and
 * builds T from a reader row, optionally reading only some columns.
 */
using FTM.Data.DF.SQLiteImpl;
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    internal interface ITableDataProvider<T>
    {
        string TableName { get; }

        T CreateDataObjectFromSQLReader(SQLiteDataReader reader);
        T CreateDataObjectFromSQLReader(SQLiteDataReader reader, List<string> columnsToRead);
        IDatabaseQueue DatabaseQueue { get; }
        IList<string> Columns { get; }
    }
}
