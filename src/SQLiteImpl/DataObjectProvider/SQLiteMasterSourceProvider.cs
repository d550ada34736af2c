/*
 * Provides the MasterSource table and its lookups. Before running a query, it commits pending
 * changes in related providers: repository, media link and source. The media query inserts a
 * Source-to-MasterSource join as a derived table into a format string taken from
 * SQLiteMediaFileProvider. The spell-check query reads non-null Comments on the main operation
 * queue.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// MasterSource SQLite Data provider.
    /// </summary>
    internal class SQLiteMasterSourceProvider : SQLiteDataObjectProvider, IMasterSourceProvider
    {
        public SQLiteMasterSourceProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            // This flag is set here because the property below is a getter-only auto-property, and
            // the constructor is the only place it can be assigned.
            IsNeedUpdateLatestLocalChanges = true;
        }

        public override string TableName
        {
            get
            {
                return "MasterSource";
            }
        }

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"Title", ""},
                {"SourceType", 0}
            };
        }

        /// <summary>
        /// Committing constraints for this table commits the repository provider.
        /// </summary>
        protected override void CommitConstraints()
        {
            this.DatabaseManager.RepositoryProvider.Commit();
        }

        protected override bool IsNeedUpdateLatestLocalChanges { get; }

        public IList<long> GetAssociatedSourceObjectIDsWhichContainsMedia(long mediaFileID)
        {
            DatabaseManager.MediaLinkProvider.Commit();
            DatabaseManager.SourceProvider.Commit();

            // This selects only Source rows that belong to a MasterSource and have
            // MediaLinkedCounts above zero.
            string sqlSourceQuery = "SELECT tblSource.* FROM Source tblSource JOIN MasterSource tbl_MasterSource ON tblSource.MasterSourceID = tbl_MasterSource.ID WHERE tblSource.MediaLinkedCounts > 0";
            
            // The shared query is a format string. Its {0} placeholder receives " (subquery) as ",
            // which turns the source selection above into an aliased derived table.
            string getSourceParentsQuery = string.Format(
                SQLiteMediaFileProvider.GetQuery_GetLinkTableObjectIDsWhichContainsMedia(),
                string.Format(" ({0}) as ", sqlSourceQuery));

            // TableIndexes.Source and mediaFileID are passed as query arguments.
            return GetObjectIDsByQuery(getSourceParentsQuery, TableIndexes.Source, mediaFileID);
        }

        public IList<long> GetAllIDs()
        {
            // A null result becomes an empty list, so callers always get a list.
            return GetObjectIDsByQuery(string.Format("SELECT ID FROM {0}", this.TableName)) ?? new List<long>();
        }

        public IList<Tuple<long, string>> GetMasterSourceInfoForSpellCheck()
        {
            IList<Tuple<long, string>> result = new List<Tuple<long, string>>();

            // The result list is created before the lambda runs, so a null connection or an empty
            // table returns an empty list rather than null.
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;

                ISQLiteCommandCacheManager commandCacheManager = this.MainOperationQueue as ISQLiteCommandCacheManager;

                // Pending changes for this table are committed if needed, so the query sees them.
                DoCommitIfRequired(conn, commandCacheManager, 0);
                
                string query = "SELECT ID, Comments FROM " + TableName

                             // skip empty notes
                             + " WHERE Comments is not null";

                using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(query))
                {
                    using (SQLiteDataReader reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (!reader.HasRows)
                            return;

                        while (reader.Read())
                        {
                            result.Add(new Tuple<long, string>(reader.GetInt64(0), reader.GetString(1)));
                        }
                    }
                }
            });
            return result;
        }
    }
}
