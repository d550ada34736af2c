/*
 * Declares storage for the items of dynamic filters. Each item is added with its JSON and SQL
 * text, operation, include settings and parent, and is ordered within its parent through
 * NextOrderNum. Item lists can be created, copied, removed and enumerated. Tag id lists are kept
 * either per filter item or per temporary Guid key, each with create, read and drop calls.
 */
using System.Collections.Generic;

using FTM.Data.DF.Query.Filters;

namespace FTM.Data.DF.DataObjectProvider
{
  public interface IDynamicFilterItemProvider : IDataObjectProvider
  {
    int AddDynamicFilterItem(int filterID, string json, string sql, int operationID, int includeID, int includeFilter, int parent);

    int NextOrderNum(int filterID, int parentID);

    IEnumerable<long> GetDynamicFilterPersons(int filterID);

    object GetFilterItemJSON(int filterID);

    List<System.Tuple<int, string>> GetDynamicFilterItems();

    void RemoveAllFiltersItems(int rootFilterID, bool removeRoot = false);

    void CreateAndCopyFilterItemList(int fromFilterItemID, int toFilterItemID);
    void RemoveFilterListIfExists(int filterItemID);
    List<(string tableName, long mask)> GenerateListOfFilterItemsSetTable();
    void CreateFilterItemList(int filterItemID);
    List<System.Tuple<string, int, long>> GetApplyFilterData(int filterID);
    string CreateTagListTable(int filterItemId, int[] tagIds);
    void DropTagListTable(int filterItemId);
    string CreateTemporaryTagListTable(System.Guid tempKey, int[] tagIds);
    void DropTemporaryTagListTable(System.Guid tempKey);
    int[] GetTagList(int filterItemId);
    int[] GetTagList(System.Guid tempKey);
  }
}
