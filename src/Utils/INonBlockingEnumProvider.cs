/*
 * Supplies what a table enumerator needs: the table name, a database queue, the column count, and
 * a reader for turning one row into T.
 */
using FTM.Data.DF.SQLiteImpl;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    internal interface INonBlockingEnumProvider<T>
    {
        string TableName { get; }

        IDatabaseQueue GetDbQueue(bool useLongOperationQueue);

        T ReadObject(SQLiteDataReader reader, string[] orderedColumnNames);

        int GetColumnsCount(bool useLongOperationQueue);
    }
}
