/*
 * Person provider covering id lookups by linked fact, note, web link, tag or media, tree walks
 * from a root person, living-status subsets, sorted date-year lists and duplicate finding. Year
 * lists accept an optional id filter and an aka flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjects;
using FTM.Shared;
using TaldaTor.Shared;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IPersonProvider : IDataObjectProvider
    {
        long GetFirstPerson(params long[] ignorePersons);

        ICollection<long> GetPeopleAssociatedWithSource(long sourceId);

        IList<long> GetAllIDs();

        void ProcessPersonFamilyName(Action<string> action, string whereClause, params object[] parameters);

        IDictionary<string, int> GetPersonFamilyNameUsage();

        /// <summary>
        /// Takes people in the order to save and an Action of int that receives progress.
        /// </summary>
        void SaveSortedPeople(IEnumerable<long> people, Action<int> progress);
        List<int> GetAllSortedBirthDateYears(bool ascending = true, bool addAka = false, IList<long> idFilter = null);
        List<int> GetAllSortedDeathDateYears(bool ascending = true, bool addAka = false, IList<long> idFilter = null);
        List<int> GetAllSortedMarriageDateYears(bool ascending = true, bool addAka = false, IList<long> idFilter = null);

        Task<ISortedPersonDataProvider> GetSortedPeopleWithAKAEntities(IEnumerable<SortDescriptor> sortDescriptions);

        /// <summary>
        /// Candidate pairs are passed to completion as two long ids, and completion returns a bool.
        /// An optional file database name and password can be supplied.
        /// </summary>
        Task QuickFindDuplicates(QuickSearchParameters options, Func<long, long, bool> completion, string fileDatabasename = null, string fileDatabasenamePassword = null);

        List<long> GetAllDescendants(long parentId);

        IEnumerable<long> GetPersonIdsByFactId(long factId);

        IEnumerable<long> GetPersonIdsByNoteId(long noteId);

        IEnumerable<long> GetPersonIdsByWebLinkId(long webLinkId);

        IEnumerable<long> GetPersonIdsByTagId(long tagId);

        IEnumerable<long> GetPersonIdsWithCroppedProfileImages();

        IEnumerable<long> GetPersonIdsWithProfileImages();

        IEnumerable<long> GetPersonIdsByPreferedMediaID(long mediaId);
        IEnumerable<long> GetAncestorsByRootPersonId(long rootPersonId);
        IEnumerable<long> GetDescendantsByRootPersonId(long rootPersonId);
        IEnumerable<long> GetAncestorsDescendantsByRootPersonId(long rootPersonId);

        /// <summary>
        /// Besides the root id it takes five flags: two about father lines, and three about
        /// including the root, the parent and descendants.
        /// </summary>
        IEnumerable<long> GetFourColorAncestorsByRootPersonId(long rootPersonId, bool parentFather, bool grandParentFather,
            bool includeRoot, bool includeParent, bool includeDescendants);

        IEnumerable<long> GetPersonIdsWithCroppedProfiles();

        IEnumerable<long> GetIsLivingPersonIds();

        IEnumerable<long> GetIsLivingAdultOrHasEmailPersonIds();

        IEnumerable<long> GetIsLivingAdultPersonIds();

        /// <summary>
        /// Returns two id sets at once, the same two groups that
        /// GetIsLivingAdultOrHasEmailPersonIds and GetIsLivingPersonIds return separately.
        /// </summary>
        Tuple<IEnumerable<long>, IEnumerable<long>> GetIsLivingAdultOrHasEmailAndIsLivingPersonIds();

        /// <summary>
        /// Keys are person ids, each mapped to a list of email strings; an optional predicate can
        /// judge each string.
        /// </summary>
        IDictionary<long, IList<string>> GetPersonsEmailFacts(Predicate<string> isEmailValid = null);

        (long FactCount, long NameCount, long NoteCount) GetOrphanedReferencesData(
            IEnumerable<long> personsIds);
        IDictionary<Guid, long> GetPersonIdsByGuids(params Guid[] personGuidList);
        bool ListContainsGuidsWhichAreNotInPersonGUIDs(IList<Guid> personGuidList);
    }
}
