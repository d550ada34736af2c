/*
 * Enumerates the sync tables, one member per synced record kind, numbered from 0 in declaration
 * order.
 */
using System.Data.SQLite;
using System.Transactions;

using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjects.DynamicObjects;
using FTM.Data.DF.SQLiteImpl.Journaling;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Query;
using FTM.Data.DF.Journaling;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
  public enum SyncTables
  {
    /// <summary>
    /// Sync_Person is 0 and each following member adds one, so Sync_Media is 14.
    /// </summary>
    Sync_Person,
    Sync_Relationship,
    Sync_Fact,
    Sync_FactDelete,
    Sync_Weblink,
    Sync_Note,
    Sync_Repository,
    Sync_Source,
    Sync_Citation,
    Sync_CitationReference,
    Sync_Artifact,
    Sync_ArtifactReference,
    Sync_State,
    Sync_Setting,
    Sync_Media,
  }
}
