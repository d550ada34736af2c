/*
 * Base contract each sync interface here extends: a sync-data availability flag plus artifact-map
 * lookups and edits keyed by ftmId.
 */
namespace FTM.Data.DF.DataObjectProvider
{
    public interface ISyncProvider
    {
        bool IsSyncDataAvailable { get; }

        bool IsMediaPresentInArtifactMap(long ftmId);
        string GetArtifactAmtIdByFtmId(int ftmId);
        bool ChangeFtmIdInArtifactMap(long currentFtmId, long newFtmId);
        void RemoveAllReferencesFromArtifactRef(string amtID);
    }
}
