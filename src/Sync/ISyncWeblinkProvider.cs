/*
 * Extends ISyncProvider with one operation: deleting items by owner id.
 */
namespace FTM.Data.DF.Sync
{
    public interface ISyncWeblinkProvider : ISyncProvider
    {
        void DeleteItemsByOwner(long ownerId);
    }
}
