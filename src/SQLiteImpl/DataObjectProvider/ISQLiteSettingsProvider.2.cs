/*
 * Extends the settings provider with a sync version read through a given database queue, plus a
 * settable disabled flag.
 */
using System.Data.SQLite;
using System.Transactions;

using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Query;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
  public interface ISQLiteSettingsProvider : ISettingsProvider
  {
    long GetSyncVersion(IDatabaseQueue dbQueue);

    bool IsDisabled { get; set; }
  }
}
