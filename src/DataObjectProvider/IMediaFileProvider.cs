/*
 * Media file provider that also implements IMediaServiceProvider. Most methods return a Task of
 * IUpdatableSortedDataProvider built from sort descriptors, usually an optional MediaFileFilter,
 * and an optional FolderSettings. Each of these narrows the set in its own way: by link, tag,
 * category, master source or lack of links to persons. The rest are synchronous id and UID
 * lookups, counts, file and thumbnail existence checks against a media path, and spell-check text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils.Media;
using FTM.Shared;
using TaldaTor.Shared;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Combines data-object access with IMediaServiceProvider, so one instance serves both roles.
    /// </summary>
    public interface IMediaFileProvider : IDataObjectProvider, IMediaServiceProvider
    {
        bool HasImages();

        IList<IDataObject> GetMediaFilesLinkedToObject(long objectID, int linkTableID);

        IList<long> GetMediaFilesIdsLinkedToObject(long objectID, int linkTableID, bool includePrivate);

        /// <summary>
        /// The one synchronous member here that accepts a CancellationToken; the asynchronous
        /// GetSorted methods take none.
        /// </summary>
        long GetCountOfAllMediaLinkedToObject(long objectID, long objectTableID, CancellationToken token);

        IList<long> GetLinkTableObjectIDsWhichContainsMedia(long mediaFileID, int linkTableID);

        /// <summary>
        /// filter has no default in this overload, while the overload keyed by media file id and
        /// link table id defaults it to MediaFileFilter.None.
        /// </summary>
        Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<SortDescriptor> sortDescriptions, MediaFileFilter filter, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<SortDescriptor> sortDescriptions, long mediaFileID, int linkTableID, MediaFileFilter filter = MediaFileFilter.None, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSortedPhotosMedia(IEnumerable<SortDescriptor> sortDescriptions, MediaFileFilter filter = MediaFileFilter.None, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSortedStoriesMedia(IEnumerable<SortDescriptor> sortDescriptions, MediaFileFilter filter = MediaFileFilter.None, FolderSettings? folderSettings = null);
        /// <summary>
        /// Object id and table id are int here, while GetSortedAllMediaIDsLinkedToObject takes them
        /// as long.
        /// </summary>
        Task<IUpdatableSortedDataProvider> GetSortedPhotosMediaLinkedToObject(IEnumerable<SortDescriptor> sortDescriptions, int objectID, int objectTableID, MediaFileFilter filter = MediaFileFilter.None, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSortedStoriesMediaLinkedToObject(IEnumerable<SortDescriptor> sortDescriptions, int objectID, int objectTableID, MediaFileFilter filter = MediaFileFilter.None, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSortedMediaLinkedToTag(IEnumerable<SortDescriptor> sortDescriptions, long tagID, MediaFileFilter filter, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSortedMediaWithTagAndLinkedToObject(IEnumerable<SortDescriptor> sortDescriptions, long tagID, int objectID, int objectTableID, MediaFileFilter filter, FolderSettings? folderSettings = null);

        Task<IUpdatableSortedDataProvider> GetSortedUncategorizedMedia(IEnumerable<SortDescriptor> sortDescriptions, MediaFileFilter filter = MediaFileFilter.None, FolderSettings? folderSettings = null);
        /// <summary>
        /// Takes a link table id in place of a MediaFileFilter; it is one of three sorted queries
        /// here with no filter argument.
        /// </summary>
        Task<IUpdatableSortedDataProvider> GetSortedUnlinkedMedia(IEnumerable<SortDescriptor> sortDescriptions, int linkTableId, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSortedMediaIDsLinkedToMasterSource(IEnumerable<SortDescriptor> sortDescriptions, long masterSourceID, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSortedMediaIDsNotLinkedToMasterSources(IEnumerable<SortDescriptor> sortDescriptions, MediaFileFilter filter = MediaFileFilter.None, FolderSettings? folderSettings = null);
        Task<IUpdatableSortedDataProvider> GetSortedMediaIDsNotLinkedToPersons(IEnumerable<SortDescriptor> sortDescriptions, MediaFileFilter filter = MediaFileFilter.None, FolderSettings? folderSettings = null);

        Task<IUpdatableSortedDataProvider> GetSortedAllMediaIDsLinkedToObject(IEnumerable<SortDescriptor> sortDescriptions, long objectID, long objectTableID, FolderSettings? folderSettings = null);
        IList<long> GetAllIDs();

        IList<Tuple<long, string, string>> GetMediaInfoForSpellCheck();

        IEnumerable<long> GetMediaIdsByNoteId(long noteId);

        IEnumerable<long> GetMediaIdsByTagId(long tagId, long limit);

        IEnumerable<long> GetMediaByFileName(string fileName);

        /// <summary>
        /// includeFolders defaults to false.
        /// </summary>
        IList<string> GetAllMediaUIDs(bool includeFolders = false);

        IList<string> GetAllExistedMediaUIDs(string mediaPath);

        /// <summary>
        /// Mirrors the path-based existence queries of IMediaFileOriginalProvider, declared again
        /// for this provider.
        /// </summary>
        IList<long> GetAllExistedNotEmptyMediaIDs(string mediaPath);

        IList<(long mediaID, bool fileExists)> GetAllMediaExistanceInfo(string mediaPath);

        IEnumerable<long> GetMediaIdsByWatermarkID(long wmID);

        /// <summary>
        /// Same signature as IMediaFileOriginalProvider.GetObjectsByUids.
        /// </summary>
        IList<IDataObject> GetObjectsByUids(IList<string> uids);

        IList<long> GetZeroLengthMediaFileIds();

        /// <summary>
        /// Paired with the ExceptPictureProfile variant: both take the profile image path, and this
        /// one selects media as picture profile while the other excludes it.
        /// </summary>
        IList<long> GetMediaFileWithThumbnailIdsAsPictureProfile(string profileImagePath);

        IList<long> GetMediaFileWithThumbnailIdsExceptPictureProfile(string profileImagePath);

        /// <summary>
        /// Each tuple reports for one media id whether its thumbnail exists. It is split the same
        /// way as the id lists into picture-profile and non-profile variants.
        /// </summary>
        IList<(long mediaID, bool thumbnailExists)> GetAllThumbnailExistanceInfoAsPictureProfile(string mediaPath);

        IList<(long mediaID, bool thumbnailExists)> GetAllThumbnailExistanceInfoExceptPictureProfile(string mediaPath);

        long GetImagesCount();

        long GetFoldersCount();

        /// <summary>
        /// For some legacy data migration, hash generation is required for sure
        /// </summary>
        bool IsFileHashRequired(long mediaFileId);

        /// <summary>
        /// Returns a HashSet, so the folder ids come back without duplicates.
        /// </summary>
        HashSet<int> GetDefaultFoldersIdsFromDefaultName(string defaultName);

        /// <summary>
        /// Get the ids of media files that are related to a specific person id.
        /// </summary>
        /// <param name="personId"></param>
        /// <returns></returns>
        IList<int> GetRelatedMediaFilesIds(int personId);
    }
}
