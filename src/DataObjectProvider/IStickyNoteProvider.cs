/*
 * Declares the sticky-note provider contract: calls to create, remove or clear its table, plus
 * queries for person IDs, creator emails and the latest creation date per creator.
 */
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Provides access to FTM Sticky Notes.
    /// </summary>
    public interface IStickyNoteProvider : IDataObjectProvider
    {
        void EnsureCreated();
        void RemoveTableIfExists();
        void ClearTableIfExists();
        IList<long> GetStickyNotePersonIDs(bool includeArchived, bool includeUnassigned);
        IList<string> GetAllCreatorEmails();
        DateTime? GetLastSNCreationDate(string creatorEmail);
    }
}
