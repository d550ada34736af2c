using System;
using System.Collections.Generic;
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Provider for the Task table (research tasks, linked to an object by LinkID/LinkTableID).
    /// </summary>
    internal class SQLiteTaskProvider : SQLiteDataObjectProvider, ITaskProvider
    {
        public SQLiteTaskProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
        }

        public override string TableName => "Task";

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"LinkID", 0},
                {"LinkTableID", 0},
                {"Category", ""},
                {"TaskPriority", 0},
                {"Complete", 0},
                {"SystemTask", 0}
            };
        }

        /// <summary>
        /// (ID, TaskText) of every task that has text.
        /// </summary>
        public IList<Tuple<long, string>> GetTaskInfoForSpellCheck()
        {
            Commit();
            return ProcessQuery(r => Tuple.Create(r.GetInt64(0), r.GetString(1)), $"SELECT ID, TaskText FROM {TableName} WHERE TaskText IS NOT NULL");
        }

        /// <summary>
        /// Tasks linked to the tag through TagLink rows of the Task table.
        /// </summary>
        public IEnumerable<long> GetTaskIdsByTagId(long tagId)
        {
            Commit();
            DatabaseManager.CategoryLinkProvider.Commit();
            return GetObjectIDsByQuery($"SELECT tl.LinkID FROM TagLink tl JOIN {TableName} t ON t.ID = tl.LinkID WHERE tl.TagID = ? AND tl.LinkTableID = ?", tagId, (int)TableIndexes.Task);
        }
    }
}
