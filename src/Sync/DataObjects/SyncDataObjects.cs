using System;
using FTM.Services;

namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// A download entity in its simplest form to be used as data transfer object/model.
    /// </summary>
    public struct LiteDownloadEntity
    {
        /// <summary>
        /// Being a struct, assigning or passing it copies every field; the nullable ids stay null
        /// when not set.
        /// </summary>
        public string DownloadUrl; //To be use to download archive file
        public string Path; //Destination/download file path
        public Guid? AmtId; //Optional, if not provided UniqueId will be generated based the path
        public long? FtmMediaId; //Optional, if not provided it won't update the Media.Id in FTM
        public Endpoint Endpoint; //It indicates which Source/Destination is using and to which endpoint this will be uploaded or downloaded
    }

    /// <summary>
    /// An upload entity in its simplest form to be used as data transfer object/model
    /// </summary>
    public struct LiteUploadEntity
    {
        public string Path; //Destination/download file path
        public Guid? AmtId; //Optional, if not provided UniqueId will be generated based the path
        public long? FtmMediaId; //Optional, if not provided it won't update the Media.Id in FTM
    }
    /// <summary>
    /// Enumerates the possible states a media item can have in our database
    /// </summary>
    public enum MediaStatus
    {
        /// <summary>
        /// Members have no explicit values, so they are numbered from zero in declaration order
        /// (NeedsUpload = 0, Undefined = 9); inserting or reordering members changes the number
        /// each name maps to.
        /// </summary>
        NeedsUpload,
        Uploading,
        NeedsDownload,
        Downloading,
        Done,
        DownloadError,
        UploadError,
        Ignore,
        LocalMediaMissing,
        Undefined
    }
}
