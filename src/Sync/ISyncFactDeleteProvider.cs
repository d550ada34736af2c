/*
 * Records fact ftmId/amtId pairs per owner, reads an owner's amtIds synchronously or
 * asynchronously, and clears either all rows or one owner's rows.
 */
#region

using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync.DataObjects;
using System.Collections.Generic;

#endregion

namespace FTM.Data.DF.Sync
{
    public interface ISyncFactDeleteProvider : ISyncProvider
    {
        void AddFact(string ftmId, string amtId, long ownerId);
        List<string> GetAmtIdByOwner(long ownerId);
        Task<List<string>> GetAmtIdByOwnerAsync(long ownerId);
        void DeleteAll();
        void DeleteItemsByOwner(long ownerId);
    }
}
