/*
 * Declares sync storage of tags that link a person to a media item by their string ids. The tag
 * area is given either as a rect string or as nullable x, y, w and h. Tags can be listed, deleted
 * by person, by media or by pair, and updated, with updates returning a bool.
 */
using System.Collections.Generic;

using FTM.Data.DF.Sync.DataObjects;

namespace FTM.Data.DF.Sync
{
  public interface ISyncMediaTagProvider : ISyncProvider
  {
    void AddTag(string amtPersonId, string amtMediaID, string amtRect);

    void AddTag(string amtPersonId, string amtMediaID, long? x, long? y, long? w, long? h);

    List<MediaTag> GetAllMediaTags();

    List<MediaTag> GetMediaTagsByPersonAmtId(string amtPersonId);

    List<MediaTag> GetMediaTagsByMediaAmtId(string amtMediaId);

    void DeleteTagsByPersonAmtId(string amtPersonId);

    void DeleteTagsByMediaAmtId(string amtMediaID);

    void DeleteTag(string amtPersonId, string amtMediaId);

    bool UpdateTag(string amtPersonId, string amtMediaId, string amtRect);

    bool UpdateTag(string amtPersonId, string amtMediaID, long? x, long? y, long? w, long? h);
  }
}
