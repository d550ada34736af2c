/*
 * Declares storage for relationship records, found by one person id, by a pair of person ids, or
 * by FTM id, AMT id or either one. Relationships are added as whole Relationship objects but
 * removed by AMT id, row id or person id. A temporary person-id index can also be created and
 * dropped.
 */
using System.Collections.Generic;
using FTM.Data.DF.Sync.DataObjects;

namespace FTM.Data.DF.Sync
{
    public interface ISyncRelationshipProvider : ISyncProvider
    {
        List<Relationship> GetRelationshipsForPersonID(long personID);
        List<Relationship> GetRelationshipsByPersonIdOrOtherId(long personID, long otherID);
        Relationship GetRelationshipForFtmID(string ftmID);
        Relationship GetRelationshipForAmtID(string amtID);
        void AddRelationship(Relationship relationship);
        void DeleteRelationshipByAmtID(string amtID);
        void DeleteRelationshipByID(long id);
        void DeleteRelationshipsByPersonId(long personId);
        bool UpdateRelationshipWithBadAmtId(string amtId, string ftmId);
        Relationship GetRelationshipForAmtIdOrFtmId(string amtID, string ftmID);
        void CreateTemporaryIndexForPersonId();
        void DeleteTemporaryIndexForPersonId();
    }
}
