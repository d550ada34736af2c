/*
 * Extends the cloud media contract for the SQLite implementation with calls that create and drop
 * its table. Callers can therefore manage the table's lifetime separately from the records stored
 * in it.
 */
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Query;
using FTM.Data.DF.Query.Filters;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjects.Dynamic;
using FTM.Data.DF.Utils;
using TaldaTor.Data.DF.SQLiteImpl.Sync.Commands;
using FTM.Data.DF.Utils.SQLiteCachedEnumerator;
using FTM.Shared.Commands;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.ChangeCommand;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CloudMediaProviderConst;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
  public interface ISQLiteCloudMediaProvider : ICloudMediaProvider
  {
    void CreateTable();
    void DropTable();
  }
}
