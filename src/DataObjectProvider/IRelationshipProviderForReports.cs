/*
 * Maps each looked-up person id to the ids of that person's relationships, for reports.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IRelationshipProviderForReports
    {
		IDictionary<int, IEnumerable<int>> GetRelationshipsByPersonID(IList<int> lookupPersonsIDs);
    }
}
