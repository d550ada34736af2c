/*
 * Top-level contract for dynamic filters: creating a named, typed, optionally colored filter,
 * freezing and refreshing it, reading its persons, and invalidating filters when data changes.
 * Content-change subscription goes through register and unregister method pairs, not event
 * declarations. Per-group id storage is reached through the exposed factory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data.DF.SQLiteImpl;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IDynamicFilterProvider : IDataObjectProvider
    {
        IDynamicFilterIdProviderFactory DynamicFilterIdProviderFactory { get; }

        /// <summary>
        /// Color is nullable, so a filter can be created without one; frozen sets the starting
        /// state that Froze and Unfroze later change.
        /// </summary>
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
