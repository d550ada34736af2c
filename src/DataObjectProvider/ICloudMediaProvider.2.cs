/*
 * Declares the storage contract for cloud media records. Each record is identified by an id
 * together with a CloudMediaType and carries a CloudMediaState. Callers can insert, delete,
 * enumerate and bulk replace records, and change states one at a time or for every record. They
 * can also ask which media under a path exist and are not empty, passing a nullable state.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Query;
using FTM.Data.DF.Query.Filters;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.Utils.SQLiteCachedEnumerator;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CloudMediaProviderConst;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.Sync.DataObjectProvider;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface ICloudMediaProvider
    {
        void InsertUpdateObject(CloudMedia cMedia);
        void DeleteObject(CloudMedia cMedia);
        void DeleteObject(long id, CloudMediaType type);
        IEnumerable<CloudMedia> EnumerateAllObjects(bool useLongOperationQueue = false);
        IList<(long id, bool notEmpty, CloudMediaState state)> GetAllMediaExistanceInfo(string mediaPath, CloudMediaType mediaType, CloudMediaState? mediaState);
        IList<long> GetAllExistedNotEmptyMediaIDs(string mediaPath, CloudMediaType mediaType, CloudMediaState? mediaState);
        void DeleteAll(CloudMediaState? mediaState = null);
        /// <summary>
        /// Each tuple carries the id, type and state to write, so a whole batch is stored in one
        /// call.
        /// </summary>
        void InsertOrReplace(IEnumerable<(long Id, CloudMediaType MediaType, CloudMediaState MediaState)> items);
        void SetStateForAllMedia(CloudMediaState mediaState);
        void SetStateForMedia(long Id, CloudMediaType MediaType, CloudMediaState mediaState);
    }
}
