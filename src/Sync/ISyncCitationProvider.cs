/*
 * Stores citation rows linking an ftmId and amtId to a citation id and an owner id, with
 * timestamps and a nullable isTemplate flag that defaults to 1.
 */
#region

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync.DataObjects;
using System.Collections.Generic;

#endregion

namespace FTM.Data.DF.Sync
{
    public interface ISyncCitationProvider : ISyncProvider
    {
        Citation GetCitation(string amtId);
        /// <summary>
        /// A citation id can map to several amtIds, so lookups by citation id return lists while
        /// lookups by amtId return one value.
        /// </summary>
        List<string> GetAmtIds(long citationId);
        List<Citation> GetCitations(long citationId);
        List<Citation> GetCitationsForOwner(long ownerId);
        List<string> GetCitationAmtIdsForOwner(long ownerId);
        long GetCitationId(string amtId);
        void DeleteCitationByAmtId(string amtId);
        void DeleteCitationsByOwnerId(long ownerId);

        bool UpdateCitationWithBadFtmId(string amtId, string ftmId, long citationId, long ownerId);

        void AddCitation(string ftmId, string amtId, long citationId, long ownerId, System.DateTime createDate, System.DateTime modifyDate, int? isTemplate = 1);
    }
}
