/*
 * Sync table identifiers numbered implicitly from 0, so Sync_Setting is 13 and Sync_Media 14;
 * inserting a member shifts every later value.
 */
namespace FTM.Data.DF.SQLiteImpl.Sync
{
    public enum SyncTables
    {
        Sync_Person,//0
        Sync_Relationship,//1
        Sync_Fact,//2
        Sync_FactDelete,//3
        Sync_Weblink,//4
        Sync_Note,//5
        Sync_Repository,//6
        Sync_Source,//7
        Sync_Citation,//8
        Sync_CitationReference,//9
        Sync_Artifact,//10
        Sync_ArtifactReference,//11
        Sync_State,//12
        Sync_Setting,
        Sync_Media,
    }
}
