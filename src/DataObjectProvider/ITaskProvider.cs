using FTM.Data.DF.DataObjects;
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Provides access to FTM tasks.
    /// </summary>
    public interface ITaskProvider: IDataObjectProvider
    {
        /// <summary>
        /// Returns a list of Tuples, where each tuple contains TaskId and the task's text for spell checking
        /// </summary>
        IList<Tuple<long, string>> GetTaskInfoForSpellCheck();

        /// <summary>
        /// Gets the IDs of the tasks linked to the Tag with the specific Tag ID
        /// </summary>
        /// <param name="tagId">Tag ID</param>
        /// <returns>List of task IDs</returns>
        IEnumerable<long> GetTaskIdsByTagId(long tagId);
    }
}
