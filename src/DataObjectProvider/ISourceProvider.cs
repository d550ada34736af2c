using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjects;
using MyFamily.Shared;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Provides access to FTM sources.
    /// </summary>
    public interface ISourceProvider : IDataObjectProvider
    {
        /// <summary>
        /// Returns IDs of the sources which have MediaFile
        /// </summary>
        /// <param name="mediaFileID"></param>
        /// <returns>List of masterSources objects IDs which have the same mediaFileID</returns>
        IList<long> GetSourceObjectIDsWhichContainsMedia(long[] masterSourceIDs, long mediaFileID);
        /// <summary>
        /// Returns a lazy IEnumerable, unlike the IList results of the other lookups.
        /// </summary>
        IEnumerable<IDataObject> GetAllSources();
        /// <summary>
        /// The repository ID is an int here, but the count method below returns a long.
        /// </summary>
        IList<IDataObject> GetAssociatedSourcesByRepositoryID(int repositoryID);
        IList<IDataObject> GetUnlinkedSources(SourceListFilterType filterType);
        long GetAssociatedSourcesCountByRepositoryID(int repositoryID);
        /// <summary>
        /// The returned provider is IDisposable, so whoever awaits it must dispose it.
        /// </summary>
        Task< ISortedDataProvider> CreatePreparedSourceTextList(IDictionary<int, string> preparedData);
        /// <summary>
        /// masterSourceId is nullable, and the formatter is passed untyped as object.
        /// </summary>
        long FindCitation(string pid, string comment, string pageNumber, string url, string masterSourceStrRepres, string masterSourcePID, int? masterSourceId, object masterSourceFormatter);
        /// <summary>
        /// Each tuple holds the citation ID followed by four text fields.
        /// </summary>
        IList<Tuple<long, string, string, string, string>> GetCitationInfoForSpellCheck();
        IEnumerable<long> GetCitationIdByWebLinkId(long webLinkId);
        IList<int> GetRelatedSourcesIds(int personId);
    }
}
