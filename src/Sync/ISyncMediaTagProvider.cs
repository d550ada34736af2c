/*
 * Declares storage for tags that link a person to a media item, keyed by the AMT ids of both.
 * Adding and updating each come in two overloads: one takes the tag rectangle as a single string,
 * the other as four nullable coordinates (x, y, w, h).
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
