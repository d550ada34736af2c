/*
 * Media link provider whose queries mostly come in pairs: a Task of a sorted, updatable provider
 * and a Task of the matching count. Both share the same key, distinct flag, MediaFileFilter and
 * CancellationToken. Callback methods walk filtered links or unique media file ids, and one query
 * sorts owners by their formatted string form.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjects;
using FTM.Shared;
using TaldaTor.Shared;
using MyFamily.Shared;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IMediaLinkProvider : IDataObjectProvider
    {
        long GetNumberOfMediaIndirectlyLinkedToMasterSource(long masterSourceId, long sourceLinkTableID);

        bool HasMediaIndirectlyLinkedToMasterSource(long masterSourceId, long sourceLinkTableID);

        /// <summary>
        /// The filter string goes with the params arguments, and the callback receives two longs
        /// and an int for each link.
        /// </summary>
        void ProcessMediaLinks(Action<long, long, int> action, string filter, params object[] parameters);

        void ProcessUniqueMediaFileIDs(Action<long> action, string filter, params object[] parameters);

        Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<SortDescriptor> sortDescriptions, long mediaFileID, int linkTableID,
           MediaFileFilter filter = MediaFileFilter.None, CancellationToken ct = default);
        Task<long> GetCount(long mediaFileID, int linkTableID, MediaFileFilter filter = MediaFileFilter.None, CancellationToken ct = default);

        Task<IUpdatableSortedDataProvider> GetSortedAllMediaLinksLinkedToObject(IEnumerable<SortDescriptor> sortDescriptions, long objectID, long objectTableID, bool distinct = false,
            MediaFileFilter filter = MediaFileFilter.None, CancellationToken ct = default);
        Task<long> GetCountOfAllMediaLinksLinkedToObject(long objectID, long objectTableID, bool distinct = false, MediaFileFilter filter = MediaFileFilter.None, CancellationToken ct = default);

        Task<IUpdatableSortedDataProvider> GetSortedMediaLinksLinkedToMasterSource(IEnumerable<SortDescriptor> sortDescriptions, long masterSourceID, bool distinct = false,
            MediaFileFilter filter = MediaFileFilter.None, CancellationToken ct = default);
        Task<long> GetCountOfMediaLinksLinkedToMasterSource(long masterSourceID, bool distinct = false, MediaFileFilter filter = MediaFileFilter.None, CancellationToken ct = default);

        /// <summary>
        /// Takes separate formatters for persons, master sources, relationships and sources, so
        /// owners of each kind can be rendered as text for sorting. It uses the async operation
        /// queue unless told otherwise.
        /// </summary>
        Task<IIndexCustomDataProvider> GetSortedByOwnerStringRepresentation(long mediaFileID, PersonFormatInfo personFormatInfo, string personNameFormat,
            FormatInfo masterSourceFormatter, FormatInfo relationshipFormatter, FormatInfo sourceFormatter,
            bool useAsyncOperationQueue = true, CancellationToken ct = default);
    }
}
