/*
 * Stores artifact reference rows tying an ftmId and amtId to a person, an owner and an int type,
 * with timestamps. Queries and deletions filter on combinations of amtId, ftmId, person, owner and
 * type.
 */
#region

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync.DataObjects;
using System.Collections.Generic;

#endregion

namespace FTM.Data.DF.Sync
{
    public interface ISyncArtifactReferenceProvider : ISyncProvider
    {
        void AddArtifactReference(string ftmId, string amtId, long personId, long ownerId, int type, System.DateTime createDate, System.DateTime modifyDate);
        string GetArtifactReferenceFtmId(string amtId, long ownerId, int type);
        List<ArtifactReference> GetArtifactReferencesByAmtId(string amtId);
        List<ArtifactReference> GetArtifactReferencesByAmtIdAndPersonId(string amtId, long personId);
        List<ArtifactReference> GetArtifactReferencesByPersonId(long personId);
        List<ArtifactReference> GetArtifactReferencesByFtmIdAndOwnerIdOfType(string ftmId, long ownerId, int type);
        /// <summary>
        /// Existence check by amtId, owner and type; the overload below also requires a matching
        /// ftmId.
        /// </summary>
        bool Exists(string amtId, long ownerId, int type);
        bool Exists(string amtId, string ftmId, long ownerId, int type);
        void DeleteByOwnerOfType(long ownerId, int type);
        void DeleteByPersonAndOwnerOfType(long personId, long ownerId, int type);
        void DeleteByAmtIdAndOwnerOfType(string amtId, long ownerId, int type);
        void DeleteByAmtId(string amtId);
        /// <summary>
        /// Takes a long ftmId, unlike the string ftmId parameters elsewhere in this interface.
        /// </summary>
        void DeleteByPersonFtmId(long ftmId);
    }
}
