/*
 * Declares the media operations of a sync provider, on top of the id lookups inherited from
 * ISyncProvider. It offers queries that pick MediaEntity rows to retry, finalize or report as
 * errors, counters of downloading and uploading items, and single, bulk and per-id inserts,
 * updates and removals. Inserts take a MediaStatus plus optional AMT and FTM ids, the same fields
 * carried by LiteDownloadEntity and LiteUploadEntity.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Services;
using FTM.Shared;

namespace FTM.Data.DF.Sync
{
    public interface ISyncMediaProvider : ISyncProvider
    {
        IList<MediaEntity> GetMediaItemsToRetry(bool checkOnlyUpload = false);
        IList<MediaEntity> GetMediaItemsToFinalize();
        List<MediaEntity> GetMediaItemsWithErrors();
        /// <summary>
        /// Overload of the list form above: it takes one media id and returns a single MediaEntity
        /// instead of a list.
        /// </summary>
        MediaEntity GetMediaItemsToRetry(long mediaId);
        MediaEntity GetMediaById(long Id);
        MediaEntity GetMediaByFtmId(long Id);
        long CountMediaItemsInProcess();
        List<MediaEntity> GetMediaItemsThatAreUploaded();
        void RemoveMediaItem(MediaEntity mediaItem);
        void RemoveMediaItem(int mediaItemFtmId);
        void ClearMediaStates();
        long CountDownloadingMedia();
        long CountUploadingMedia();
        long CountUploadingMediaWithoutAMTId();
        void UpdateMedia(MediaEntity mediaEntity);
        MediaEntity InsertMedia(string path, MediaStatus state, string downloadUrl, Guid? amtId, long? ftmMediaId, Guid? userDocStoreFileId, Endpoint endpoint);
        List<MediaEntity> BulkInsertMediaToDownload(IList<LiteDownloadEntity> liteDownloadEntities);
        List<MediaEntity> BulkInsertMediaToUpload(IList<LiteUploadEntity> liteUploadEntities, bool isIncrementalSync);
        void BulkRemoveMedia(IList<MediaEntity> toRemove, FtmSyncProject ftmProject);
        void UpdateArtifact(long? ftmID, Guid? amtID);
    }
}
