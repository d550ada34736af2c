using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider.Sorted;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using FTM.Shared.SortedList;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// A sorted view over one table, addressed by position. Positions and object IDs are both long,
    /// so check which one a method expects.
    /// </summary>
    public interface ISortedDataProvider : IDisposable
    {
        IEnumerable<SortDescriptor> SortOptions { get; }

        /// <summary>
        /// Ordered count (it's different from underlying table's count)
        /// </summary>
        long Count { get; }

        /// <summary>
        /// Gets objectId for the index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Object's object id in the index specified.</returns>
        long GetObjectIdByIndex(long index);

        /// <summary>
        /// Gets object's Index by its objectId
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns>Object's index in the IndexedList which stands by Object's objectId.</returns>
        long GetIndexByObjectId(long objectId);

        /// <summary>
        /// Gets the object by underlying index.
        /// </summary>
        /// <param name="index">The index in index (virtual table).</param>
        IDataObject GetObjectByIndex(long index);
        /// <summary>
        /// The index passed to FindNext and FindPrev is a position in this sorted order, not an
        /// object ID.
        /// </summary>
        long FindFirstIndex(string columnName, string predicateString);
        long FindNextIndex(string columnName, string predicateString, long index);
        long FindPrevIndex(string columnName, string predicateString, long index);

        /// <summary>
        /// This is the asynchronous form of the Find methods, and it returns every matching
        /// position rather than one.
        /// </summary>
        Task<List<long>> FindAllIdx(string columnName, string predicateString);

        /// <summary>
        /// Find all indexes by arameters asynchronously.
        /// </summary>
        /// <param name="parameters">ColumnName/predicateString parameteres to the method.</param>
        /// <returns> Awaitable task of the sorted list of indexes this method found.</returns>
        Task<List<long>> FindAllIdx(params (string columnName, string predicateString)[] parameters);

        /// <summary>
        /// These variants match the column against a regular expression instead of a predicate
        /// string.
        /// </summary>
        long FindFirstIndexRegexp(string columnName, string regexp);
        long FindNextIndexRegexp(string columnName, string regexp, long index);
        long FindPrevIndexRegexp(string columnName, string regexp, long index);
        bool HasRowsByRegExp(string columnName, string predicateString);

        /// <summary>
        /// Returns object IDs in the current sort order.
        /// </summary>
        IList<long> GetOrderedIDs();
        /// <summary>
        /// This takes int positions while the rest of the interface uses long, so a range cannot
        /// start beyond int.MaxValue.
        /// </summary>
        IList<IDataObject> FetchRange(int startIndex, int count);
    }

    /// <summary>
    /// Adds an ID filter to the sorted view. FilterMode is read-only and changes only through
    /// SetFilteredIds.
    /// </summary>
    public interface ISortedFilteredDataProvider : ISortedDataProvider, IDisposable
    {
        IList<long> FilteredIds { get; set; }

        FilterMode FilterMode { get; }

        /// <summary>
        /// The defaults are Include mode with emptyIdsListResetsFilter set to true. Pass false
        /// explicitly to keep the other behaviour.
        /// </summary>
        Task SetFilteredIds(IList<long> filteredIds, FilterMode filterMode = FilterMode.Include, bool emptyIdsListResetsFilter = true);
    }

    /// <summary>
    /// Update is asynchronous and can be cancelled. UpdateRecord refreshes a single record
    /// synchronously.
    /// </summary>
    public interface IUpdatableSortedDataProvider : ISortedFilteredDataProvider, ISortedDataProvider, IDisposable
    {
        Task Update(CancellationToken ct = default(CancellationToken));
        void UpdateRecord(long recordID);
    }

    /// <summary>
    /// IsAKARecord takes an int position, whereas other positions here are long.
    /// </summary>
    public interface ISortedPersonDataProvider : IUpdatableSortedDataProvider, ISortedFilteredDataProvider, ISortedDataProvider, IDisposable
    {
        bool IsAKARecord(int index);
        void UpdateAKARecord(long akaRecordID);

        /// <summary>
        /// considerAka defaults to true.
        /// </summary>
        long GetIndexByPersonId(long objectId, bool considerAka = true);
    }
}

namespace FTM.Data.DF.DataObjectProvider.Sorted
{
    /// <summary>
    /// Every property is read-only, so the level changes only through the awaitable
    /// SetFamilyCircleLevel.
    /// </summary>
    public interface IFamilyCircleSortedProvider : ISortedFilteredDataProvider, ISortedDataProvider, IDisposable
    {
        long PersonId { get;  }
        int FamilyCircleLevel { get; }
        int MaxFamilyCircleLevel { get; }

        Task SetFamilyCircleLevel(int level);

        void UpdatePersonInfo(long id, string name, int year);
    }

    public interface ISortedListGetFieldValuesExtension
    {
        /// <summary>
        /// Reads the values of one field as typed lists.
        /// </summary>
        Task<IList<long>> GetLongFieldValuesAsync(string fieldName);
        Task<IList<int>> GetIntFieldValuesAsync(string fieldName);
    }
}
