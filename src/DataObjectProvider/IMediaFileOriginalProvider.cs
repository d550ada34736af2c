/*
 * Provider for original media files: lists UIDs, loads objects by UID, and reports for each media
 * item whether its file exists under a given media path.
 */
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IMediaFileOriginalProvider : IDataObjectProvider
    {
        IList<string> GetAllUids();
        IList<IDataObject> GetObjectsByUids(IList<string> uids);
        IList<long> GetAllExistingNotEmptyMediaIDs(string mediaPath);
        IList<(long mediaID, bool fileExists)> GetAllMediaExistanceInfo(string mediaPath);
    }
}
