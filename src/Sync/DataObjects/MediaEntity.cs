/*
 * Only settable properties, no logic: AMTId, LastAttemptDate, UserDocStoreFileId and FtmMediaId
 * are nullable value types, so a row can leave them null.
 */
using System;
using FTM.Services;

namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Media: one media file to upload or download.
    /// </summary>
    public class MediaEntity
    {
        public long Id { get; set; }
        public string Path { get; set; }
        public MediaStatus Status { get; set; }
        public int Attempts { get; set; }
        public Guid? AMTId { get; set; }
        public DateTime? LastAttemptDate { get; set; }
        public string DownloadUrl { get; set; }
        public Guid? UserDocStoreFileId { get; set; }
        public long? FtmMediaId { get; set; }
        public Endpoint Endpoint { get; set; }
    }
}
