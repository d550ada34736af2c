using FTM.Data.DF.DataObjectProvider;
using System.Collections.Generic;
using System.Threading;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// CopyChangesFromDBTrackedChanges is scoped to one macro command ID.
    /// </summary>
    public interface ISQLiteChangeCommandProvider
    {
        void CopyChangesFromDBTrackedChanges(long macroCommandId);

        /// <summary>
        /// Removes all deleted objects
        /// </summary>
        /// <param name="limit">limits the number of removals</param>
        /// <param name="ct">cancellation token</param>
        bool RemoveDeleted(int? limit, CancellationToken ct);
    }

    /// <summary>
    /// Minimal save, remove and read operations working on raw dictionaries instead of data
    /// objects.
    /// </summary>
    internal interface ISlimDataObjectProvider
    {
        /// <summary>
        /// Either pass the original and changed values, or pass the object ID and only the changes.
        /// </summary>
        void SaveObject(IDictionary<string, object> originalValues, IDictionary<string, object> changedValues);
        void SaveObject(long id, IDictionary<string, object> changedValues);
        void RemoveObject(long objectID);
        /// <summary>
        /// Removes by content dictionary instead of by ID.
        /// </summary>
        void RemoveObject(IDictionary<string, object> content);
        object ReadValue(long objectID, string columnName);

        /// <summary>
        /// Gets a list of columns defined in the dateobject table model.
        /// Both object ID and parent's ID is included in the list.
        /// </summary>
        IDictionary<string, object> GetColumnsInfo();
    }
}
