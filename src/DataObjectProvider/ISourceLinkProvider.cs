using FTM.Data.DF.DataObjects;
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Provides access to FTM citations.
    /// </summary>
    public interface ISourceLinkProvider: IDataObjectProvider
    {
        /// <summary>
        /// factIDs is a set, so duplicate fact IDs collapse before the lookup against the single
        /// sourceID.
        /// </summary>
        IList<IDataObject> GetLinksForFactsAndSource(ISet<long> factIDs, long sourceID);
        /// <summary>
        /// Process all unique source ids
        /// </summary>
        /// <param name="action">Action to execute, where parameter is uniqueID</param>
        void ProcessUniqueSourceIDs(Action<long> action, string filter, params object[] parameters);
    }
}
