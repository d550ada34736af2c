using System.Collections.Generic;

using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
  /// <summary>
  /// Stores records of original media files, with each one found by its unique id (Uid).
  /// </summary>
  public interface IMediaFileOriginalProvider : IDataObjectProvider
  {
    /// <summary>
    /// Get ordered list of all media unique IDs from the table.
    /// Sorted by Uid.
    /// </summary>
    IList<string> GetAllUids();

    /// <summary>
    /// Get ordered list of all existing data objects according to their uids.
    /// Sorted by Uid.
    /// </summary>
    IList<IDataObject> GetObjectsByUids(IList<string> uids);

    /// <summary>
    /// mediaPath is the folder that is checked for the media files.
    /// </summary>
    IList<long> GetAllExistingNotEmptyMediaIDs(string mediaPath);
    IList<(long id, bool notEmpty)> GetAllMediaExistanceInfo(string mediaPath);
  }
}
