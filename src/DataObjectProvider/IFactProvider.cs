/*
 * Queries over facts: links to sources, relationships, places and notes, preferred-fact flags,
 * bulk lookups keyed by person or relationship id, regex search and spell-check text. Bulk finders
 * take a longOperation flag that defaults to true. The per-id lookups can narrow by fact type and
 * preferred status.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IFactProvider : IDataObjectProvider
    {
        ICollection<long> GetFactsAssociatedWithSource(long sourceId);
        long? GetAssociatedRelationship(long factId);

        ICollection<long> GetAkaFactIDList();

        bool HasFactsWithPlacesLinkedToObject(long objectId, long objectTableId);

        void ProcessFactDescription(Action<string, int> action, string whereClause, params object[] parameters);
        /// <summary>
        /// Returns a list of fact ids and accepts an optional fact to skip, so the flag can be
        /// cleared on the other facts before SetPreferredFlag is called on the chosen one.
        /// </summary>
        IList<long> ResetPreferredFlag(long linkID, int linkTableID, long factTypeID, long? ignoredFact = null);
        void SetPreferredFlag(long factID);

        IList<Tuple<long, long, long>> FindFactAndCitationsForPeople(IList<long> peopleFilter, bool amongPreferedFactsOnly, bool longOperation = true);
        IList<Tuple<long, long, long>> FindFactAndCitationsForRelationships(IList<long> peopleFilter, bool amongPreferedFactsOnly, bool longOperation = true);
        IDictionary<int, IEnumerable<IDataObject>> GetFactsForPeople(IList<int> peopleIds, IList<int> factTypeIds = null, bool onlyPreferred = false);
        IDictionary<int, IEnumerable<IDataObject>> GetFactsForRelationships(IList<int> relationshipsIds, IList<int> factTypeIds = null, bool onlyPreferred = false);

        Tuple<long, long> FindFactsByRegexp(string regexp, long startSearchingFromRowId);
        IList<Tuple<long, long>> GetPeopleAndFactsForPlace(IEnumerable<long> placeIds);
        long GetFactCountAssociatedWithPersons(IList<long> personList);
        IList<Tuple<long, string>> GetFactInfoForSpellCheck();
        IEnumerable<long> GetFactIdsByPlaceId(long placeId);
        IEnumerable<long> GetFactIdsByNoteId(long noteId);
    }
}
