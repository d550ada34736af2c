/*
 * Declares the top-level dynamic filter service. Filters are created with a name, type, optional
 * colour and frozen flag, can be frozen, unfrozen and refreshed, and yield person ids.
 * Invalidation takes a bitmask of changed tables, and separate calls invalidate all filters or
 * only the non-coloured ones. Per-person colour lookups come in sync and async forms. Content
 * change handlers are registered through explicit methods rather than events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

using FTM.Data.DF.Query.Filters;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.DynamicFilter;

namespace FTM.Data.DF.DataObjectProvider
{
  public interface IDynamicFilterProvider : IDataObjectProvider
  {
    /// <summary>
    /// Exposes the factory that supplies the id provider holding per-group person membership.
    /// </summary>
    IDynamicFilterIdProviderFactory DynamicFilterIdProviderFactory { get; }

    int AddDynamicFilter(string name, DynamicFilterType type, Color? color, bool frozen);
    void Froze(int filterID);
    void Unfroze(int filterID);
    void RefreshFilter(int filterID, bool filterColored);
    IEnumerable<long> GetDynamicFilterPersons(int filterID);
    void RemoveAllFiltersItems(int rootFilterID, bool removeRoot = false);
    List<int> GetPersonsFromFilterData(List<Tuple<string, int>> applyData);
    List<int> GetPersonsFromFilter(int filterID);
    int GetPersonsCountInFilterItemList(int filterItemId);
    List<long> GetPersonsFromFilterItemList(int filterItemId);
    string CreateTempFilterItemListWithIDs(List<int> personIDs);
    int InvalidateFilters(long changedTablesMask, bool invalidateCCs);
    void InvalidateAllFilters();
    void InvalidateNonColoredFilters();
    long? GetInvalidColorFilter();
    List<DynamicFilterPersonColorInfo> GetColorsForPerson(long personID);
    Task<List<DynamicFilterPersonColorInfo>> GetColorsForPersonAsync(long personID, CancellationToken ct = default);
    void RegisterContentWillBeChangedHandler(EventHandler<ContentChangedArgs> handler);
    void UnregisterContentWillBeChangedHandler(EventHandler<ContentChangedArgs> handler);
    void RegisterContentChangedHandler(EventHandler<ContentChangedArgs> handler);
    void UnregisterContentChangedHandler(EventHandler<ContentChangedArgs> handler);
  }
}
