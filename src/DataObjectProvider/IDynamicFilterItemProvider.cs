/*
 * Manages the items of a dynamic filter: adding an item with its JSON and SQL under a parent,
 * ordering, resolving persons, and per-item list tables. Tag list tables have two keyed forms, by
 * filter item id or by a Guid for temporary ones, each with create, drop and read calls.
 */
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IDynamicFilterItemProvider : IDataObjectProvider
    {
        int AddDynamicFilterItem(int filterID, string json, string sql, int operationID, int includeID, int includeFilter, int parent);
        int NextOrderNum(int filterID, int parentID);
        IEnumerable<long> GetDynamicFilterPersons(int filterID);
        object GetFilterItemJSON(int filterID);
        List<Tuple<int, string>> GetDynamicFilterItems();
        void RemoveAllFiltersItems(int rootFilterID, bool removeRoot = false);
        void CreateAndCopyFilterItemList(int fromFilterItemID, int toFilterItemID);
        void RemoveFilterListIfExists(int filterItemID);
        List<(string tableName, long keyRecord)> GenerateListOfFilterItemsSetTable();
        void CreateFilterItemList(int filterItemID);
        List<Tuple<string, int, long>> GetApplyFilterData(int filterID);
        /// <summary>
        /// Returns the created table's name; DropTagListTable takes the same filter item id to
        /// remove it.
        /// </summary>
        string CreateTagListTable(int filterItemId, int[] tagIds);
        void DropTagListTable(int filterItemId);
        string CreateTemporaryTagListTable(Guid tempKey, int[] tagIds);
        void DropTemporaryTagListTable(Guid tempKey);
        int[] GetTagList(int filterItemId);
        int[] GetTagList(Guid tempKey);
    }
}
