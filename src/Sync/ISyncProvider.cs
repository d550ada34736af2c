/*
 * Base contract for the entity sync providers: converting an item id between FTM and AMT form,
 * listing ids created between two sync versions, and a per-item template flag.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.Sync
{
    public interface ISyncProvider
    {
        string GetItemAmtId(string ftmId);
        string GetItemFtmId(string amtId);
        IEnumerable<long> GetCreatedObjectsIdBetweenSyncVersions(long begin, long end);
        void AddDropTableToJournal();
        void ClearAllIsTeplate();
        bool IsTemplate(string amtId);
        bool SetIsTemplateToNull(string amtId);
    }
}
