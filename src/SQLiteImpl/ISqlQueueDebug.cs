/*
 * Reports whether a passed SQLite connection is the same connection.
 */
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl
{
  internal interface ISqlQueueDebug
  {
    bool IsSameConnection(SQLiteConnection conn);
  }
}
