using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Provider for the SourceLink table: a citation (SourceID) linked to an object by LinkID within
    /// the table given by LinkTableID.
    /// </summary>
    internal class SQLiteSourceLinkProvider : SQLiteDataObjectProvider, ISourceLinkProvider
    {
        public SQLiteSourceLinkProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            IsNeedUpdateLatestLocalChanges = true;
        }

        public override string TableName => "SourceLink";

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"LinkID", 0},
                {"LinkTableID", 0}
            };
        }

        protected override bool IsNeedUpdateLatestLocalChanges { get; }

        /// <summary>
        /// Pending citations are committed ahead of the links that reference them.
        /// </summary>
        protected override void CommitConstraints()
        {
            DatabaseManager.SourceProvider.Commit();
        }

        /// <summary>
        /// Links of the citation to any of the given facts.
        /// </summary>
        public IList<IDataObject> GetLinksForFactsAndSource(ISet<long> factIDs, long sourceID)
        {
            var placeholders = string.Join(",", factIDs.Select(_ => "?"));
            var parameters = new List<object> { (int)TableIndexes.Fact, sourceID };
            parameters.AddRange(factIDs.Cast<object>());
            return GetObjectsByFilter($"LinkTableID = ? AND SourceID = ? AND LinkID IN ({placeholders})", parameters.ToArray());
        }

        /// <summary>
        /// Calls action once for each distinct SourceID of the links matching filter (all when empty).
        /// </summary>
        public void ProcessUniqueSourceIDs(Action<long> action, string filter, params object[] parameters)
        {
            Commit();
            var query = $"SELECT DISTINCT SourceID FROM {TableName} WHERE SourceID IS NOT NULL" + (string.IsNullOrEmpty(filter) ? "" : $" AND ({filter})");
            RunQueryWithAction(reader => action(reader.GetInt64(0)), query, CancellationToken.None, parameters);
        }
    }
}
