/*
 * Supplies the queue, column count, table name and per-row reader an enumerator needs, choosing
 * the main or long operation queue by flag.
 */
using System.Data.SQLite;

using FTM.Data.DF.SQLiteImpl;

namespace FTM.Data.DF.Utils
{
  internal interface INonBlockingEnumProvider<T>
  {
    IDatabaseQueue GetDbQueue(bool useLongOperationQueue);
    T ReadObject(SQLiteDataReader reader, string[] orderedColumnNames);
    int GerColumnsCount(bool useLongOperationQueue);
    string TableName { get; }
  }
}
