/*
 * Stores citation reference rows linking an ftmId and amtId to a fact, a person and a citation,
 * with timestamps; rows are queried and deleted by amtId or by combinations of these ids.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync.DataObjects;
using System.Collections.Generic;

namespace FTM.Data.DF.Sync
{
    public interface ISyncCitationReferenceProvider : ISyncProvider
    {
        void DeleteByFactId(long factId);
        void DeleteByAmtId(string amtId);
        void DeleteByCitationIdAndPersonId(long citationId, long personId);
        void DeleteBy(long citationId, long personId, long factId);
        List<CitationReference> GetCitationReferencesForCitationId(long citationId);
        List<CitationReference> GetCitationReferencesForFactId(long factId);
        List<CitationReference> GetCitationReferences(long citationId, long personId);
        List<CitationReference> GetCitationReferencesForFactIdAndPersonId(long factId, long personId);
        CitationReference GetCitationReference(string amtId);
        /// <summary>
        /// Maps the citation, fact and person triple back to its amtId string.
        /// </summary>
        string GetCitationAmtId(long citationId, long factId, long personId);

        void AddCitationReference(string ftmId, string amtId, long factId, long personId, long citationId, System.DateTime createDate, System.DateTime modifyDate);

        /// <summary>
        /// Both update variants take the same five values and report success as a bool.
        /// </summary>
        bool UpdateCitationReferenceWithBadAmtId(string ftmId, string amtId, long factId, long personId, long citationId);
        bool UpdateCitationReference(string ftmId, string amtId, long factId, long personId, long citationId);
    }
}
