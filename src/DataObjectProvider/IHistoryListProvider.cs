/*
 * History list provider whose one extra call removes the top item.
 */
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IHistoryListProvider : IDataObjectProvider
    {
        bool RemoveTopHistoryItem();
    }
}
