using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Row-indexed view of a record set, with column names as keys. It is disposable, so its owner
    /// disposes it when finished.
    /// </summary>
    public interface IIndexCustomDataProvider : IDisposable
    {
        /// <summary>
        /// Count of records in provided object
        /// </summary>
        long Count { get; }

        /// <summary>
        /// Get all columns data by index.
        /// Columns names of provider object used as keys
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        Dictionary<string, object> GetDataByIndex(long index);

        /// <summary>
        /// Single-column form of GetDataByIndex. columnName uses the same keys as that dictionary.
        /// </summary>
        object GetColumnDataByIndex(long index, string columnName);

        /// <summary>
        /// Check if information about index items was gathered
        /// </summary>
        bool IsDataAvailable { get; }

        /// <summary>
        /// Mark for updating async
        /// </summary>
        Task Update();

        /// <summary>
        /// Get index of first entry, which suits provided condition
        /// </summary>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        long FindFirstIndexByCondition(string whereClause);
        
    }
}
