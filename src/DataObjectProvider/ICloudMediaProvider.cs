/*
 * Stores cloud media records identified by a media ID and a CloudMediaType, each carrying a
 * CloudMediaState. Callers insert, replace, delete and enumerate records, change states one at a
 * time or all at once, and query which media under a path exist.
 */
using System.Collections.Generic;
using FTM.Data.DF.SQLiteImpl.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface ICloudMediaProvider
	{
		void InsertUpdateObject(CloudMedia cMedia);

		void DeleteObject(CloudMedia cMedia);

		void DeleteObject(long id, CloudMediaType type);

		IEnumerable<CloudMedia> EnumerateAllObjects(bool useLongOperationQueue = false);

		IList<(long id, bool exists, CloudMediaState state)> GetAllMediaExistanceInfo(string mediaPath, CloudMediaType mediaType, CloudMediaState? mediaState);

		IList<long> GetAllExistedNotEmptyMediaIDs(string mediaPath, CloudMediaType mediaType, CloudMediaState? mediaState);

		void DeleteAll(CloudMediaState? mediaState = null);
		/// <summary>
		/// Takes a batch of (ID, type, state) tuples instead of CloudMedia objects.
		/// </summary>
		void InsertOrReplace(IEnumerable<(long mediaFileId, CloudMediaType typeId, CloudMediaState state)> items);
		void SetStateForAllMedia(CloudMediaState mediaState);
		void SetStateForMedia(long Id, CloudMediaType MediaType, CloudMediaState mediaState);
	}

}
