/*
 * Classifies a difference as missing from one side or as unequal values.
 */
using System.Data.SQLite;

using FTM.Data.DF.SQLiteImpl;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
  public enum DifferenceType
  {
    MissedInOriginal,
    MissedInSecond,
    NotEqual
  };
}
