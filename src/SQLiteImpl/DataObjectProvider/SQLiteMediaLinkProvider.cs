/*
 * Reads media links, which are MediaLink rows joined to their MediaFile for FileName and
 * FileCaption, for an owner object, a person or a master source. It returns them as sorted
 * providers, counts, existence checks or per-row callbacks. The static helpers build the SQL text:
 * a base query or union of link paths, optionally wrapped in a file-extension filter and in a
 * GROUP BY MediaFileID that keeps one row per file. That text then either goes to the private
 * GetSorted, which swaps FileCaption and FileName sort columns for base-name expressions, or is
 * wrapped in SELECT count(). Several readers first call Commit or DoCommitIfRequired, and the
 * longer counts run on the long operation queue.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.Indexed;
using FTM.Data.DF.Utils;
using FTM.Shared;

#endregion

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
   /// <summary>
   ///    Provides access to the MediaLink data table
   /// </summary>
   internal class SQLiteMediaLinkProvider : SQLiteDataObjectProvider, IMediaLinkProvider
   {
      /// <summary>
      /// Appended to the MediaFile join in the link queries below, so media files whose Type is 1
      /// are left out of those results.
      /// </summary>
      private static readonly string _excludeAlbumsCondition = "m.Type <> 1";

      /// <summary>
      /// Builds a UNION of link paths to one object: media linked to the object itself, to Fact
      /// rows owned by it, to sources cited by its SourceLink rows, and to sources cited on its
      /// facts. For link table 2, MediaLink.LinkID joins Fact.ID; for link table 16, it joins
      /// SourceLink.SourceID.
      /// </summary>
      internal static string GetQueryAllMediaLinksLinkedToObject(long linkObjectID, long linkObjectTableID)
      {
         // Interpolations such as {2} and {16} write those constant numbers into the text. Both ID
         // arguments are longs and are written directly into the SQL rather than bound, so the
         // result needs no parameters. UNION also drops rows that are identical across branches,
         // so a link reached by two paths appears once.
         string query = @"SELECT * FROM (" +
            @"SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption " +
            $@"FROM Fact f JOIN MediaLink ml ON ml.LinkTableID = {2} AND ml.LinkID = f.ID " +
            @"JOIN MediaFile m ON m.ID = ml.MediaFileID AND " + _excludeAlbumsCondition + " " +
            $@"WHERE f.LinkTableID = {linkObjectTableID} AND f.LinkID = {linkObjectID}) " +
            @"UNION " +
            @"SELECT * FROM (" +
            @"SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption " +
            $@"FROM MediaLink ml JOIN MediaFile m ON ml.MediaFileID = m.ID AND " + _excludeAlbumsCondition +
            $@" WHERE ml.LinkTableID = {linkObjectTableID} AND ml.LinkID = {linkObjectID}) " +
            @"UNION " +
            @"SELECT * FROM (" +
            @"SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption " +
            $@"FROM SourceLink sl JOIN MediaLink ml ON ml.LinkTableID = {16} " +
            @"AND ml.LinkID = sl.SourceID " +
            @"JOIN MediaFile m ON m.ID = ml.MediaFileID AND " + _excludeAlbumsCondition +
            $@" WHERE sl.LinkTableID = {linkObjectTableID} AND sl.LinkID = {linkObjectID}) " +
            @"UNION " +
            @"SELECT * FROM (" +
            @"SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption " +
            $@"FROM Fact f JOIN SourceLink sl ON sl.LinkTableID = {2} " +
            $@"AND sl.LinkID = f.ID JOIN MediaLink ml ON ml.LinkTableID = {16} " +
            @"AND ml.LinkID = sl.SourceID " +
            @"JOIN MediaFile m ON m.ID = ml.MediaFileID AND " + _excludeAlbumsCondition +
            $@" WHERE f.LinkTableID = {linkObjectTableID} AND f.LinkID = {linkObjectID}) ";

         // For table ID 5 the object ID is matched against Relationship.Person1ID and Person2ID.
         // Three more branches then add media linked to those relationships (link table 7), to
         // facts of those relationships, and to sources cited on those facts.
         if (linkObjectTableID == 5)
         {
            query += @"UNION " +
            @"SELECT * FROM (" +
            @"SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption " +
            $@"FROM MediaFile m JOIN MediaLink ml " +
            $@"ON ml.MediaFileID = m.ID AND ml.LinkTableID = {7} AND " + _excludeAlbumsCondition +
            $@" JOIN Relationship r ON r.ID = ml.LinkID " +
            $@"WHERE r.Person1ID = {linkObjectID} OR r.Person2ID = {linkObjectID}) " +
            @"UNION " +
            @"SELECT * FROM (" +
            @"SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption " +
            $@"FROM MediaFile m JOIN MediaLink ml " +
            $@"ON ml.LinkTableID = {2} AND ml.MediaFileID = m.ID AND " + _excludeAlbumsCondition +
            $@" JOIN Fact f ON  f.LinkTableID = {7} AND f.ID = ml.LinkID " +
            $@"JOIN Relationship r ON r.ID = f.LinkID " +
            $@"WHERE r.Person1ID = {linkObjectID} OR r.Person2ID = {linkObjectID}) " +
            @"UNION " +
            @"SELECT * FROM (" +
            @"SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption " +
            $@"FROM MediaFile m JOIN MediaLink ml " +
            $@"ON ml.LinkTableID = {16} AND ml.MediaFileID = m.ID AND " + _excludeAlbumsCondition +
            $@" JOIN SourceLink sl ON sl.LinkTableID = {2} AND sl.SourceID = ml.LinkID " +
            $@"JOIN Fact f ON  f.LinkTableID = {7} AND f.ID = sl.LinkID " +
            $@"JOIN Relationship r ON r.ID = f.LinkID " +
            $"WHERE r.Person1ID = {linkObjectID} OR r.Person2ID = {linkObjectID}) ";
         }

         return query;
      }

      /// <summary>
      /// Wraps the base union in optional filtering and grouping. The filter is applied first, so
      /// grouping picks one row per file among rows that have already passed the extension test.
      /// </summary>
      private static string GetQueryAllMediaLinksLinkedToObject(long linkObjectID, long linkObjectTableID,
         MediaFileFilter filter = MediaFileFilter.All, bool distinct = false)
      {
         string query = GetQueryAllMediaLinksLinkedToObject(linkObjectID, linkObjectTableID);

         if (filter != MediaFileFilter.All)
         {
            IEnumerable<string> extensions = SQLiteMediaFileProvider.GetImageFileExtensions(filter);
            // For extensions ".jpg" and ".png" this appends "WHERE FileName LIKE '%.jpg' \nOR
            // FileName LIKE '%.png' \n". The outer query reads the FileName alias that each branch
            // defines.
            query = @"SELECT * FROM ( " + query + " ) WHERE " +
               string.Join("OR ",
                  extensions.Select(ext =>
                     @"FileName LIKE '%" + ext + "' \n"));
         }

         if (distinct)
         {
            // SQLite allows bare columns with GROUP BY, so each MediaFileID yields one row whose
            // other columns come from one of its link rows.
            return @"SELECT * FROM ( " + query + " ) GROUP BY MediaFileID";
         }

         return query;
      }

      /// <summary>
      /// The two ? placeholders are ml.LinkId first and ml.LinkTableId second. The positional
      /// binding in GetCount and the text substitution in the private GetSorted both rely on that
      /// order.
      /// </summary>
      private static string QueryMediaLinksLinkedToObject => @"SELECT DISTINCT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption FROM MediaLink ml JOIN MediaFile m ON ml.MediaFileId = m.ID WHERE ml.LinkId = ? AND ml.LinkTableId = ? AND " + _excludeAlbumsCondition + " ";

      private static string GetImageMediaLinksLinkedToObjectQuery(MediaFileFilter filter)
      {
         IEnumerable<string> extensions = SQLiteMediaFileProvider.GetImageFileExtensions(filter);
         // Same shape and placeholder order as QueryMediaLinksLinkedToObject, except that the Type
         // condition is replaced by a parenthesised OR of FileName LIKE tests for the filter's
         // extensions.
         return @"SELECT DISTINCT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption FROM MediaLink ml JOIN MediaFile m ON ml.MediaFileId = m.ID WHERE ml.LinkId = ? AND ml.LinkTableId = ? AND (" +
                  string.Join("OR ",
                     extensions.Select(ext =>
                        @"m.FileName LIKE '%" + ext + "' \n")) +
                  ") ";
      }

      /// <summary>
      /// Doubled braces survive interpolation as {0}, {1} and {2}, which callers then fill with
      /// string.Format. {0} is the master source ID, {2} is the link table matched against Source
      /// rows having that MasterSourceID, and {1} is the link table for media linked straight to
      /// the master source.
      /// </summary>
      private static string QueryMediaLinksLinkedToMasterSource => $@"SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption FROM Source src JOIN MediaLink ml ON ml.LinkID = src.ID AND ml.LinkTableID = {{2}} AND src.MasterSourceID = {{0}} JOIN MediaFile m on ml.MediaFileID = m.ID AND " + _excludeAlbumsCondition + $@" UNION SELECT * FROM (SELECT ml.*, m.FileName AS FileName, m.FileCaption AS FileCaption FROM MediaLink ml JOIN MediaFile m ON ml.MediaFileID = m.ID AND " + _excludeAlbumsCondition + $@" WHERE ml.LinkID = {{0}} AND ml.LinkTableID = {{1}} )";

      /// <summary>
      /// Wraps an already formatted master-source query and keeps only rows whose FileName ends in
      /// one of the filter's extensions.
      /// </summary>
      private static string CoverImageOnlyQueryMediaLinksLinkedToMasterSource(string query, MediaFileFilter filter)
      {
         IEnumerable<string> extensions = SQLiteMediaFileProvider.GetImageFileExtensions(filter);
         return @"SELECT * FROM (" + query + ") WHERE (" +
                  string.Join("OR ",
                     extensions.Select(ext =>
                        @"FileName LIKE '%" + ext + "' \n")) +
                  ") ";
      }

      public SQLiteMediaLinkProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
      {
         // IsNeedUpdateLatestLocalChanges is get-only, so this assignment fixes it to true for the
         // provider's lifetime.
         IsNeedUpdateLatestLocalChanges = true;
      }

      /// <summary>
      ///    The name of the Table that contains the information provided by this DatabaseProvider
      /// </summary>
      public override string TableName => "MediaLink";

      /// <summary>
      ///    Commits the referenced MediaFiles before committing new/modified MediaLinks
      /// </summary>
      protected override void CommitConstraints()
      {
         DatabaseManager.MediaFileProvider.Commit();
      }

      /// <summary>
      ///    Provides the default values for new entries into the table
      /// </summary>
      /// <returns></returns>
      protected override IDictionary<string, object> DefaultValues()
      {
         return new Dictionary<string, object> { { "LinkID", 0 }, { "LinkTableID", 0 }, { "MediaFileID", 0 }, { "Private", 0 }, { "FileOrder", 0 } };
      }

      /// <summary>
      /// Backing value set once in the constructor; there is no setter.
      /// </summary>
      protected override bool IsNeedUpdateLatestLocalChanges { get; }

      /// <summary>
      /// Counts MediaLink rows with the given LinkTableID whose LinkID is a Source row carrying the
      /// given MasterSourceID. It returns 0 when no connection is supplied or no row is read.
      /// </summary>
      public long GetNumberOfMediaIndirectlyLinkedToMasterSource(long masterSourceId, long sourceLinkTableID)
      {
         long numberOfMediaIndirectlyLinked = 0;

         ExecuteCommandSync(conn =>
         {
            if (conn == null)
            {
               return;
            }

            // Runs before the count so that link changes still held by this provider are applied
            // first.
            DoCommitIfRequired(conn);
            const string sql = @"SELECT Count(*) FROM Source s JOIN MediaLink ml ON ml.LinkID = s.ID AND ml.LinkTableID = ? WHERE MasterSourceID = ?";

            using (ICacheSlot<SQLiteCommand> command = GetSQLiteCommand(sql))
            {
               // Parameters are positional: the link table value must be added before the master
               // source ID to match the order of the ? marks.
               SQLiteParameter parameterLinkTable = new SQLiteParameter { Value = sourceLinkTableID };
               command.Object.Parameters.Add(parameterLinkTable);
               parameterLinkTable = new SQLiteParameter { Value = masterSourceId };
               command.Object.Parameters.Add(parameterLinkTable);

               using (SQLiteDataReader sqReader = command.Object.ExecuteReader())
               {
                  if (sqReader.Read())
                  {
                     numberOfMediaIndirectlyLinked = sqReader.GetInt64(0);
                  }
               }
            }
         });

         return numberOfMediaIndirectlyLinked;
      }

      /// <summary>
      /// Same join as the count above, but LIMIT 1 stops at the first match. It returns true only
      /// when a row is read, and false when there is no connection.
      /// </summary>
      public bool HasMediaIndirectlyLinkedToMasterSource(long masterSourceId, long sourceLinkTableID)
      {
         bool hasMediaIndirectlyLinked = false;

         ExecuteCommandSync(conn =>
         {
            if (conn == null)
            {
               return;
            }

            DoCommitIfRequired(conn);
            // The query filters on Source.MasterSourceID, so pending Source changes are committed
            // as well as MediaLink ones.
            DatabaseManager.SourceProvider.Commit();
            const string sql = @"SELECT ml.ID FROM MediaLink ml JOIN Source s ON ml.LinkID = s.ID AND ml.LinkTableID = ? WHERE s.MasterSourceID = ? LIMIT 1";

            using (ICacheSlot<SQLiteCommand> command = GetSQLiteCommand(sql))
            {
               SQLiteParameter parameterLinkTable = new SQLiteParameter { Value = sourceLinkTableID };
               command.Object.Parameters.Add(parameterLinkTable);
               parameterLinkTable = new SQLiteParameter { Value = masterSourceId };
               command.Object.Parameters.Add(parameterLinkTable);

               using (SQLiteDataReader sqReader = command.Object.ExecuteReader())
               {
                  if (sqReader.Read())
                  {
                     hasMediaIndirectlyLinked = true;
                  }
               }
            }
         });

         return hasMediaIndirectlyLinked;
      }

      /// <summary>
      /// Streams MediaFileID, LinkID and LinkTableID of every matching row to the callback. A
      /// non-empty filter is raw SQL placed after WHERE, and any ? marks in it take their values
      /// from parameters. Commit runs first so the scan reflects this provider's pending rows.
      /// </summary>
      public void ProcessMediaLinks(Action<long, long, int> action, string filter, params object[] parameters)
      {
         Commit();
         string query = null;

         if (string.IsNullOrEmpty(filter))
         {
            query = string.Format("SELECT MediaFileID, LinkID, LinkTableID FROM {0}", TableName);
         }
         else
         {
            query = string.Format("SELECT MediaFileID, LinkID, LinkTableID FROM {0} WHERE {1}", TableName, filter);
         }

         Action<SQLiteDataReader> linkAction = delegate (SQLiteDataReader sqReader)
         {
            long mediaFileID = sqReader.GetInt64(0);
            long linkID = sqReader.GetInt64(1);
            // LinkTableID is read as a 32-bit value to match the callback's int parameter.
            int linkTableID = sqReader.GetInt32(2);

            action(mediaFileID, linkID, linkTableID);
         };

         RunQueryWithAction(linkAction, query, CancellationToken.None, parameters);
      }

      /// <summary>
      /// Like ProcessMediaLinks, but DISTINCT passes each MediaFileID to the callback once,
      /// whatever the number of links it has.
      /// </summary>
      public void ProcessUniqueMediaFileIDs(Action<long> action, string filter, params object[] parameters)
      {
         Commit();
         string query = null;

         if (string.IsNullOrEmpty(filter))
         {
            query = string.Format("SELECT DISTINCT MediaFileID FROM {0}", TableName);
         }
         else
         {
            query = string.Format("SELECT DISTINCT MediaFileID FROM {0} WHERE {1}", TableName, filter);
         }

         Action<SQLiteDataReader> linkAction = delegate (SQLiteDataReader sqReader)
         {
            long mediaFileID = sqReader.GetInt64(0);

            action(mediaFileID);
         };

         RunQueryWithAction(linkAction, query, CancellationToken.None, parameters);
      }

      /// <summary>
      /// Shared sorting path. The caller's sort list is copied before entries are replaced, so the
      /// caller's sequence is left untouched.
      /// </summary>
      private Task<IUpdatableSortedDataProvider> GetSorted(string selectIDsClause,
         IEnumerable<SortDescriptor> sortDescriptions, CancellationToken ct)
      {
         List <SortDescriptor> sortDescriptionsModified = new List<SortDescriptor>(sortDescriptions);

         // Sorts by caption, and falls back to the file's base name when the caption is empty or
         // null, ignoring case. For FileName C:\a\b.jpg, removing backslashes gives C:ab.jpg;
         // rtrim by those characters strips b.jpg to leave C:\a\; replacing that prefix with ''
         // yields b.jpg.
         string sortingFileCaption =
            "CASE WHEN FileCaption = '' OR FileCaption IS NULL THEN replace(FileName, " +
            "rtrim(FileName, replace(FileName, '\\', '' ) ), '') ELSE FileCaption END COLLATE NOCASE";
         // Same base-name extraction without a caption fallback or NOCASE, so null names stay null
         // and ordering is case-sensitive.
         string sortingFileName = "CASE WHEN FileName IS NOT NULL THEN " +
                                  "replace(FileName, rtrim(FileName, replace(FileName, '\\', '' ) ), '') END";

         // Only FileCaption and FileName entries are rewritten. The other columns, their direction
         // and their SortOrder pass through unchanged.
         for (int i = 0; i < sortDescriptionsModified.Count; i++)
         {
            SortDescriptor sortDescription = sortDescriptionsModified[i];

            if (sortDescription.ColumnName == "FileCaption")
            {
               sortDescriptionsModified[i] = new SortDescriptor(sortDescription.Ascending, sortingFileCaption, sortDescription.SortOrder);
            }

            if (sortDescription.ColumnName == "FileName")
            {
               sortDescriptionsModified[i] = new SortDescriptor(sortDescription.Ascending, sortingFileName, sortDescription.SortOrder);
            }
         }

         // Building and sorting run on a new task, and the listed providers are handed to the
         // sorted provider together with the selection clause.
         return Task<IUpdatableSortedDataProvider>.Factory.StartNew(
            () =>
            {
               SQLiteSortedWithSelectionDataProvider sdp =
                  new SQLiteSortedWithSelectionDataProvider(selectIDsClause, this, sortDescriptionsModified,
                     AsyncOperationQueue,
                     new IDataObjectProvider[]
                     {
                        DatabaseManager.MediaLinkProvider, DatabaseManager.PersonProvider, DatabaseManager.FactProvider, DatabaseManager.SourceProvider,
                        DatabaseManager.SourceLinkProvider, DatabaseManager.MasterSourceProvider, DatabaseManager.RelationshipProvider
                     });
               // Blocking here means the returned task completes only once the first sort has
               // finished. A cancelled token makes Wait throw, which cancels or faults the task.
               sdp.Sort(ct).Wait(ct);
               return sdp;
            }, ct);
      }

      /// <summary>
      /// Picks the plain or extension-filtered single-object query; both have ml.LinkId and
      /// ml.LinkTableId placeholders, which are filled with objectID and linkTableID.
      /// </summary>
      public Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<SortDescriptor> sortDescriptions, long objectID, int linkTableID,
         MediaFileFilter filter = MediaFileFilter.All, CancellationToken ct = default)
      {
         string query;

         if (filter == MediaFileFilter.All)
         {
            query = QueryMediaLinksLinkedToObject;
         }
         else
         {
            query = GetImageMediaLinksLinkedToObjectQuery(filter);
         }

         return GetSorted(query, sortDescriptions, objectID, linkTableID, ct);
      }

      private Task<IUpdatableSortedDataProvider> GetSorted(string selectIDsClause, IEnumerable<SortDescriptor> sortDescriptions, long objectID, int linkTableID, CancellationToken ct = default)
      {
         if (sortDescriptions == null)
         {
            throw new ArgumentNullException(nameof(sortDescriptions));
         }

         // Replaces the first ? with objectID and then the next ? with linkTableID as plain text.
         // With objectID 42 and linkTableID 5, "ml.LinkId = ? AND ml.LinkTableId = ?" becomes
         // "ml.LinkId = 42 AND ml.LinkTableId = 5". If a ? is missing, IndexOf returns -1 and
         // Remove throws.
         int indexOfQuestionMark = selectIDsClause.IndexOf('?');
         selectIDsClause = selectIDsClause.Remove(indexOfQuestionMark, 1).Insert(indexOfQuestionMark, objectID.ToString());
         indexOfQuestionMark = selectIDsClause.IndexOf('?');
         selectIDsClause = selectIDsClause.Remove(indexOfQuestionMark, 1).Insert(indexOfQuestionMark, linkTableID.ToString());

         return GetSorted(selectIDsClause, sortDescriptions, ct);
      }

      /// <summary>
      /// Counts rows of the single-object query on the long operation queue; the count stays 0 if
      /// no connection is supplied.
      /// </summary>
      public Task<long> GetCount(long mediaFileID, int linkTableID, MediaFileFilter filter = MediaFileFilter.All,
         CancellationToken ct = default)
      {
         string selectClause;

         if (filter == MediaFileFilter.All)
         {
            selectClause = QueryMediaLinksLinkedToObject;
         }
         else
         {
            selectClause = GetImageMediaLinksLinkedToObjectQuery(filter);
         }

         // Wrapping the query in a subquery counts its rows after DISTINCT or the extension filter
         // has been applied.
         selectClause = $@"SELECT count() FROM ( " + selectClause + " ) ";

         return Task.Run(() =>
         {
            long count = 0;
            ExecuteCommandByLongQueueSync(conn =>
            {
               if (conn == null)
               {
                  return;
               }

               using (ICacheSlot<SQLiteCommand> command = GetSQLiteCommand(LongOperationQueue, selectClause))
               {
                  // Bound positionally: the mediaFileID argument fills ml.LinkId, the first ?, and
                  // linkTableID fills ml.LinkTableId.
                  command.Object.Parameters.Add(new SQLiteParameter { Value = mediaFileID });
                  command.Object.Parameters.Add(new SQLiteParameter { Value = linkTableID });
                  count = command.Object.ExecuteScalar().ToInt64();
               }

            });
            return count;
         });
      }

      public Task<IUpdatableSortedDataProvider> GetSortedAllMediaLinksLinkedToObject(IEnumerable<SortDescriptor> sortDescriptions, long objectID,
         long objectTableID, bool distinct = false, MediaFileFilter filter = MediaFileFilter.All,
         CancellationToken ct = default)
      {
         // Uses the same clause as GetCountOfAllMediaLinksLinkedToObject, so a list and its count
         // agree for the same arguments.
         string selectClause = GetQueryAllMediaLinksLinkedToObject(objectID, objectTableID, filter, distinct);

         return GetSorted(selectClause, sortDescriptions, ct);
      }

      public Task<long> GetCountOfAllMediaLinksLinkedToObject(long objectID, long objectTableID, bool distinct = false,
         MediaFileFilter filter = MediaFileFilter.All, CancellationToken ct = default)
      {
         // The union has its IDs written into the text, so the count command needs no parameters.
         string selectClause = GetQueryAllMediaLinksLinkedToObject(objectID, objectTableID, filter, distinct);

         selectClause = @"SELECT count() FROM ( " + selectClause + " )";

         return Task.Run(() =>
         {
            // Need to commit to clear cache data if any during the editing of Citation when the following 
            // query is executed

            ExecuteCommandSync(conn =>
            {
               if (conn == null)
               {
                  return;
               }

               // This commit runs on the ordinary queue and finishes before the count is queued on
               // the long operation queue.
               DoCommitIfRequired(conn);
            });

            long count = 0;
            ExecuteCommandByLongQueueSync(conn =>
            {
               if (conn == null)
               {
                  return;
               }
               using (ICacheSlot<SQLiteCommand> command = GetSQLiteCommand(LongOperationQueue, selectClause))
               {
                  count = command.Object.ExecuteScalar().ToInt64();
               }

            });
            return count;
         });
      }

      public Task<IUpdatableSortedDataProvider> GetSortedMediaLinksLinkedToMasterSource(IEnumerable<SortDescriptor> sortDescriptions,
         long masterSourceID, bool distinct = false, MediaFileFilter filter = MediaFileFilter.All, CancellationToken ct = default)
      {
         // Fills {0} with the master source ID, {1} with link table 10 and {2} with 16. The result
         // combines media on sources of that master source with media linked to the master source
         // row itself.
         string selectClause = string.Format(QueryMediaLinksLinkedToMasterSource, masterSourceID, 10, 16);

         if (filter != MediaFileFilter.All)
         {
            selectClause = CoverImageOnlyQueryMediaLinksLinkedToMasterSource(selectClause, filter);
         }

         if (distinct)
         {
            selectClause = "SELECT * FROM (" + selectClause + ") GROUP BY MediaFileID";
         }

         return GetSorted(selectClause, sortDescriptions, ct);
      }

      public Task<long> GetCountOfMediaLinksLinkedToMasterSource(long masterSourceID, bool distinct = false,
         MediaFileFilter filter = MediaFileFilter.All, CancellationToken ct = default)
      {
         // Fills the placeholders with parameter names instead of values, so this count is built
         // from the same SQL shape as GetSortedMediaLinksLinkedToMasterSource but binds the values
         // below.
         string selectClause = string.Format(QueryMediaLinksLinkedToMasterSource, "@linkID", "@linkTableID", "@linkTableID2");

         if (filter != MediaFileFilter.All)
         {
            selectClause = CoverImageOnlyQueryMediaLinksLinkedToMasterSource(selectClause, filter);
         }

         if (distinct)
         {
            selectClause = "SELECT * FROM (" + selectClause + ") GROUP BY MediaFileID";
         }

         selectClause = "SELECT count() FROM (" + selectClause + ")";

         return Task.Run(() =>
         {
            // Need to commit to clear cache data if any during the editing of Citation when the following 
            // query is executed
            ExecuteCommandSync(conn =>
            {
               if (conn == null)
               {
                  return;
               }

               DoCommitIfRequired(conn);
            });

            long count = 0;
            ExecuteCommandByLongQueueSync(conn =>
            {
               if (conn == null)
               {
                  return;
               }
               using (ICacheSlot<SQLiteCommand> command = GetSQLiteCommand(LongOperationQueue, selectClause))
               {
                  // Named parameters are bound by name, and @linkTableID2 takes 16, the link table
                  // matched against Source rows.
                  command.Object.Parameters.Add(new SQLiteParameter("@linkID", masterSourceID));
                  command.Object.Parameters.Add(new SQLiteParameter("@linkTableID", 10));
                  command.Object.Parameters.Add(new SQLiteParameter("@linkTableID2", 16));
                  count = command.Object.ExecuteScalar().ToInt64();
               }

            });
            return count;
         });
      }

      /// <summary>
      /// Loads the owners of one media file's links through a query stored in resources, formatting
      /// each owner with caller-supplied formatters. Each formatter, together with its column list,
      /// is registered with the shared CustomFunctionParameterProvider under a fresh GUID for the
      /// duration of the update.
      /// </summary>
      public Task<IIndexCustomDataProvider> GetSortedByOwnerStringRepresentation(long mediaFileID, MyFamily.Shared.PersonFormatInfo personFormatInfo,
         string personNameFormat, MyFamily.Shared.FormatInfo masterSourceFormatter, MyFamily.Shared.FormatInfo relationshipFormatter,
         MyFamily.Shared.FormatInfo sourceFormatter, bool useAsyncOperationQueue = true, CancellationToken ct = default)
      {
         // The resource text holds {0} to {3} placeholders, which are replaced below by the
         // person, master source, relationship and source formatter GUIDs, in that order.
         string query = FTM.Data.DF.Properties.Resources.MediaLinksSortedByOwnerList;

         Tuple<MyFamily.Shared.PersonFormatInfo, string> personParams = new Tuple<MyFamily.Shared.PersonFormatInfo, string>(personFormatInfo, personNameFormat);
         List<string> listOfTables1 = new List<string> { "ID", "GivenName", "FamilyName", "NameSuffix", "FullName", "FullNameReversed" };
         Guid personFormatterFuncGuid = Guid.NewGuid();
         // Each parameter pairs a formatter with the column names listed just before it; a new
         // GUID per call keeps concurrent calls from sharing registrations.
         CustomFunctionParameterProvider.Instance.AddParameter(personFormatterFuncGuid, new FormattingFunctionParameter(listOfTables1, personParams));

         List<string> listOfTables2 = new List<string> { "ID", "Title", "SourceType", "TemplateData", "Author", "PublisherLocation", "PublisherName", "PublishDate", "RepositoryID" };
         Guid masterSourceFormatterFuncGuid = Guid.NewGuid();
         CustomFunctionParameterProvider.Instance.AddParameter(masterSourceFormatterFuncGuid, new FormattingFunctionParameter(listOfTables2, masterSourceFormatter));

         List<string> listOfTables3 = new List<string> { "ID", "Person1FormattedString", "Person2FormattedString" };
         Guid relationshipFormatterFuncGuid = Guid.NewGuid();
         CustomFunctionParameterProvider.Instance.AddParameter(relationshipFormatterFuncGuid, new FormattingFunctionParameter(listOfTables3, relationshipFormatter));

         List<string> listOfTables4 = new List<string> { "ID", "Footnote", "IncludeComment", "Abbreviated", "Comment", "PageNumber", "TemplateId" };
         Guid sourceFormatterFuncGuid = Guid.NewGuid();
         CustomFunctionParameterProvider.Instance.AddParameter(sourceFormatterFuncGuid, new FormattingFunctionParameter(listOfTables4, sourceFormatter));

         query = string.Format(query, personFormatterFuncGuid.ToString(), masterSourceFormatterFuncGuid.ToString(),
            relationshipFormatterFuncGuid.ToString(), sourceFormatterFuncGuid.ToString());

         List<IDataObjectProvider> providers = new List<IDataObjectProvider>
         {
            this
         };

         providers.Add(DatabaseManager.PersonProvider);
         providers.Add(DatabaseManager.RelationshipProvider);
         providers.Add(DatabaseManager.SourceProvider);
         providers.Add(DatabaseManager.MasterSourceProvider);
         providers.Add(DatabaseManager.FactProvider);
         providers.Add(DatabaseManager.WebLinkProvider);
         providers.Add(DatabaseManager.MediaFileProvider);

         Dictionary<string, object> parameters = new Dictionary<string, object>();
         parameters["@MediaFileID"] = mediaFileID;

         // useAsyncOperationQueue selects AsyncOperationQueue or MainOperationQueue. @MediaFileID
         // is bound by name for the resource query.
         SQLiteIndexCustomDataProvider cdp = new SQLiteIndexCustomDataProvider(useAsyncOperationQueue ? AsyncOperationQueue : MainOperationQueue, query, parameters, providers);

         // Once Update completes, the continuation removes all four registrations and then returns
         // the provider; the GUIDs are not reused after this point.
         Task<IIndexCustomDataProvider> customTask =
            cdp.Update().ContinueWith(t =>
            {
               CustomFunctionParameterProvider.Instance.RemoveParameter(personFormatterFuncGuid);
               CustomFunctionParameterProvider.Instance.RemoveParameter(masterSourceFormatterFuncGuid);
               CustomFunctionParameterProvider.Instance.RemoveParameter(relationshipFormatterFuncGuid);
               CustomFunctionParameterProvider.Instance.RemoveParameter(sourceFormatterFuncGuid);

               // A faulted update rethrows its first inner exception, which faults the returned
               // task. A cancelled update still returns the provider.
               if (t.Status == TaskStatus.Faulted)
               {
                  throw t.Exception.InnerException;
               }
               return (IIndexCustomDataProvider)cdp;
            }, ct);

         return customTask;
      }
   }
}
