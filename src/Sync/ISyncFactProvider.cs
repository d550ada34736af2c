/*
 * Stores fact rows linking an ftmId and amtId to an owner, with timestamps and a nullable
 * isTemplate flag that defaults to 1. Lookups run in either direction, some with async forms.
 * Deletes work by amtId with owner, by ftmId, by fact id or by owner.
 */
#region

using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync.DataObjects;
using System.Collections.Generic;

#endregion

namespace FTM.Data.DF.Sync
{
    public interface ISyncFactProvider : ISyncProvider
    {
        string GetFactAmtId(string ftmId);
        Task<string> GetFactAmtIdAsync(string ftmId);
        /// <summary>
        /// One amtId can match several facts, as GetFactFtmIds returns a list, so the single-result
        /// lookup also needs ownerId.
        /// </summary>
        string GetFactFtmId(string amtId, long ownerId);
        List<string> GetFactFtmIds(string amtId);
        List<Fact> GetFactsForOwner(long ownerId);
        Task<List<Fact>> GetFactsForOwnerAsync(long ownerId);
        void DeleteFactByAmtID(string amtID, long ownerId);
        void DeleteFactByFtmID(string ftmID);
        void DeleteFactByFactID(long factId);
        void DeleteFactsForPerson(long ownerId);
        List<string> GetFactAmtIdByFtmFactId(int ftmFactId);
        Fact GetFactForAmtId(string amtId, long ownerId);

        bool UpdateFactWithBadFtmId(string ftmId, string amtId, long ownerId, System.DateTime newCreateDate, System.DateTime newModifyDate);
        void AddFact(string ftmId, string amtId, long ownerId, System.DateTime createDate, System.DateTime modifyDate, int? isTemplate = 1);
        /// <summary>
        /// Paired create and delete calls for a temporary owner-id index.
        /// </summary>
        void CreateTemporaryIndexForOwnerId();
        void DeleteTemporaryIndexForOwnerId();
        bool SetFactIsTemplateToNullByOwner(long personFtmId);
        bool IsTemplate(string amtId, long ownerId);
    }
}
