/*
 * Relationship provider for person lookups, preferred and per-person relationship maps keyed by
 * int person id, note links, and relationship repair.
 */
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IRelationshipProvider : IDataObjectProvider
	{
		IList<long> GetPersonForRelationship(long relationshipId);
		/// <summary>
		/// The callback receives three long values per relationship, and runs on the main operation
		/// queue only when requested.
		/// </summary>
		void IterateRelationship(System.Action<long, long, long> callback, bool useMainOperationQueue = false);

		IEnumerable<IDataObject> GetReleatedRelationships(IList<int> lookupPersonsIDs, bool isSortedByWife = false);

		IDictionary<int, IDataObject> GetPreferredRelationships(IList<int> lookupPersonsIDs);
		IDictionary<int, IEnumerable<IDataObject>> GetPeopleRelationships(IList<int> lookupPersonsIDs);

        void FixRelationShips();

        IEnumerable<long> GetRelationshipIdsByNoteId(long noteId);
	}
}
