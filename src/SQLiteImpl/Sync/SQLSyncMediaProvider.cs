/*
 * Stores and queries media sync records in a SQLite table, one row per media file with its
 * transfer state, attempt count, remote ids and download URL. Most public operations run their
 * database work inside a lambda passed to ExecuteCommandSync. That lambda returns early when the
 * connection is null, so callers get an empty list, null or zero. Most reads first check that the
 * table exists, then map rows into MediaEntity through ParseResults, which relies on a fixed
 * column order and rewrites path and URL values on the way out. Writes add a matching entry to the
 * journal through AddOperationToJournal whenever IsJournalAllowed is true, so the journal sees the
 * same values written to the table. States are stored as MediaStatus name text, and every filter
 * compares against those names.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Services;
using FTM.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
namespace FTM.Data.DF.SQLiteImpl.Sync
{
    /// <summary>
    /// Implements ISyncMediaProvider over the Sync_Media table on top of SQLSyncProvider, using
    /// ExecuteCommandSync, GetSQLiteCommand, EnumerateIdsByQuery, DeleteItemByValue and the journal
    /// helpers for all database access.
    /// </summary>
    internal class SQLSyncMediaProvider : SQLSyncProvider, ISyncMediaProvider
    {
        /// <summary>
        /// Passes both dependencies to the base and keeps no state of its own, so each call reads
        /// the database afresh.
        /// </summary>
        public SQLSyncMediaProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
            : base(dbQueue, journalProvider)
        { }

        public override string TableName
        {
            // Every statement built in this class and the table-existence check use this name, so
            // changing it retargets all of them at once.
            get { return "Sync_Media"; }
        }

        #region Stats
        /// <summary>
        /// Returns rows still worth another attempt, meaning any state other than Done, Ignore or
        /// Undefined. With checkOnlyUpload true it also drops NeedsDownload, Downloading and
        /// DownloadError, which leaves upload-side and other states. The result is an empty list,
        /// not null, when the table is missing or no connection is available.
        /// </summary>
        public IList<MediaEntity> GetMediaItemsToRetry(bool checkOnlyUpload = false)
        {
            List<MediaEntity> mediaToRetry = new List<MediaEntity>();

            // Checking for the table before querying means a database without it yields an empty
            // list instead of an SQL error.
            if (SyncMediaTableExists())
            {
                ExecuteCommandSync(conn =>
                {
                    // A null connection leaves nothing to query, so the lambda exits and the empty
                    // list created above is returned.
                    if (conn == null)
                    {
                        return;
                    }

                    string cmd;
                    // Both filters compare against enum names as literal text, so renaming a
                    // MediaStatus member changes which rows match without any compile error.
                    if (checkOnlyUpload)
                        cmd = "SELECT * FROM " + TableName + " WHERE State <> 'Done' AND State <> 'Ignore' AND State <> 'Undefined' AND State <> 'NeedsDownload' AND State <> 'Downloading' AND State <> 'DownloadError';";
                    else
                        cmd = "SELECT * FROM " + TableName + " WHERE State <> 'Done' AND State <> 'Ignore' AND State <> 'Undefined';";

                    using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                    using (SQLiteDataReader reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            mediaToRetry = ParseResults(reader);
                        }
                    }
                });
            }

            return mediaToRetry;
        }

        /// <summary>
        /// Returns every row whose State is Done, or an empty list when the table or connection is
        /// missing.
        /// </summary>
        public IList<MediaEntity> GetMediaItemsToFinalize()
        {
            List<MediaEntity> mediaItemsToFinalize = new List<MediaEntity>();
            if (!SyncMediaTableExists())
            {
                return mediaItemsToFinalize;
            }

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand("SELECT * FROM " + TableName + " WHERE State = 'Done';"))
                using (SQLiteDataReader reader = cacheSlot.Object.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        mediaItemsToFinalize = ParseResults(reader);
                    }
                }
            });

            return mediaItemsToFinalize;
        }

        /// <summary>
        /// Looks up a single row by primary key and returns it whatever its state; null when no row
        /// matches, the table is missing or there is no connection.
        /// </summary>
        public MediaEntity GetMediaItemsToRetry(long mediaId)
        {
            List<MediaEntity> mediaToRetry = new List<MediaEntity>();

            if (SyncMediaTableExists())
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    string cmd = "SELECT * FROM " + TableName + " WHERE ID = ?;";

                    using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                    {
                        // The unnamed parameter binds by position to the single ? marker.
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter() { Value = mediaId });
                        using (SQLiteDataReader reader = cacheSlot.Object.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                mediaToRetry = ParseResults(reader);
                            }
                        }
                    }
                });
            }

            // Only the first parsed row is returned, and any further rows are dropped.
            return (mediaToRetry.Count > 0) ? mediaToRetry[0] : null;
        }

        public List<MediaEntity> GetMediaItemsWithErrors()
        {
            List<MediaEntity> mediaWithError = new List<MediaEntity>();

            if (SyncMediaTableExists())
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    string cmd = "SELECT * FROM " + TableName + " WHERE State = @uploadError OR State = @downloadError OR State = @fileNotFoundError;";

                    using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                    {
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter("@uploadError", MediaStatus.UploadError.ToString()));
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter("@downloadError", MediaStatus.DownloadError.ToString()));
                        cacheSlot.Object.Parameters.Add(new SQLiteParameter("@fileNotFoundError", MediaStatus.LocalMediaMissing.ToString()));
                        using (SQLiteDataReader reader = cacheSlot.Object.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                mediaWithError = ParseResults(reader);
                            }
                        }
                    }
                });
            }

            return mediaWithError;
        }

        /// <summary>
        /// Lookup by Id through the shared single-row helper; null when absent.
        /// </summary>
        public MediaEntity GetMediaById(long Id) => GetMediaBySQLRequest("SELECT * FROM " + TableName + " WHERE Id = ?;", new object[] { Id });

        /// <summary>
        /// Lookup by FtmMediaId; if several rows share that value, only the first row SQLite
        /// returns comes back.
        /// </summary>
        public MediaEntity GetMediaByFtmId(long ftmID) => GetMediaBySQLRequest("SELECT * FROM " + TableName + " WHERE FtmMediaId = ?;", new object[] { ftmID });

        /// <summary>
        /// Runs a single-row query with positional parameters and returns the first row, or null.
        /// Each element of parameters becomes an unnamed SQLiteParameter, bound to the ? markers in
        /// order.
        /// </summary>
        private MediaEntity GetMediaBySQLRequest(string query, IEnumerable<object> parameters = null)
        {
            MediaEntity result = null;

            if (SyncMediaTableExists())
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(query))
                    {
                        cacheSlot.Object.CommandText = query;
                        if (parameters != null)
                        {
                            // For example, new object[] { 42L } binds 42 to the query's one ?
                            // marker.
                            cacheSlot.Object.Parameters.AddRange(parameters.Select(x => new SQLiteParameter() { Value = x }).ToArray());
                        }

                        using (var reader = cacheSlot.Object.ExecuteReader())
                        {
                            var readerList = ParseResults(reader);
                            if (readerList.Count > 0)
                            {
                                result = readerList[0];
                            }
                        }
                        // Clears the bound parameters before the slot is disposed, so the command
                        // object it holds carries none afterwards.
                        cacheSlot.Object.Parameters.Clear();
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Counts rows still in flight, meaning any state other than Done, UploadError,
        /// DownloadError, Ignore, Undefined or LocalMediaMissing.
        /// </summary>
        public long CountMediaItemsInProcess()
        {
            long count = 0;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                string cmd = "SELECT COUNT(Id) FROM " + TableName + " WHERE (State <> 'Done' AND State <> 'UploadError' AND State <> 'DownloadError' AND State <> 'Ignore' AND State <> 'Undefined' AND State <> 'LocalMediaMissing');";

                using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                {
                    // The COUNT result comes back boxed and is unboxed to long; count stays 0 when
                    // there is no connection.
                    count = (long)cacheSlot.Object.ExecuteScalar();
                }
            });

            return count;
        }

        /// <summary>
        /// Counts rows in either download state, Downloading or NeedsDownload.
        /// </summary>
        public long CountDownloadingMedia()
        {
            long count = 0;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                string cmd = "SELECT COUNT(Id) FROM " + TableName + " WHERE State = 'Downloading' OR State = 'NeedsDownload';";

                using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                {
                    count = (long)cacheSlot.Object.ExecuteScalar();
                }
            });

            return count;
        }

        /// <summary>
        /// Counts rows in either upload state, Uploading or NeedsUpload.
        /// </summary>
        public long CountUploadingMedia()
        {
            long count = 0;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                string cmd = "SELECT COUNT(Id) FROM " + TableName + " WHERE State = 'Uploading' OR State = 'NeedsUpload';";

                using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                {
                    count = (long)cacheSlot.Object.ExecuteScalar();
                }
            });

            return count;
        }

        /// <summary>
        /// Counts upload-state rows whose AmtID, rendered by SQLite's HEX, equals the fixed
        /// 32-character literal. GetMediaItemsThatAreUploaded selects the same states with the
        /// opposite comparison.
        /// </summary>
        public long CountUploadingMediaWithoutAMTId()
        {
            long count = 0;

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                string cmd = "SELECT COUNT(Id) FROM " + TableName + " WHERE (State = 'Uploading' OR State = 'NeedsUpload') AND HEX(AmtID) = '00000000000000000000000000000000';;";

                using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                {
                    count = (long)cacheSlot.Object.ExecuteScalar();
                }
            });

            return count;
        }

        /// <summary>
        /// Returns upload-state rows whose HEX(AmtID) differs from the literal used in
        /// CountUploadingMediaWithoutAMTId. Here the table check runs inside the lambda, after the
        /// connection test.
        /// </summary>
        public List<MediaEntity> GetMediaItemsThatAreUploaded()
        {
            List<MediaEntity> results = new List<MediaEntity>();

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                if (SyncMediaTableExists())
                {
                    string cmd = "SELECT * FROM " + TableName + " WHERE (State = 'Uploading' OR State = 'NeedsUpload') AND HEX(AmtID) <> '00000000000000000000000000000000';";

                    using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                    using (SQLiteDataReader reader = cacheSlot.Object.ExecuteReader())
                    {
                        // There is no HasRows guard here because ParseResults returns an empty
                        // list for an empty reader.
                        results = ParseResults(reader);
                    }
                }
            });

            return results;
        }

        /// <summary>
        /// Deletes through DeleteItemByValue, passing a statement template with a {0} slot and one
        /// ? bound from mediaItem.Id. mediaItem must not be null, because its Id is read inside the
        /// lambda.
        /// </summary>
        public void RemoveMediaItem(MediaEntity mediaItem)
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                if (SyncMediaTableExists())
                {
                    DeleteItemByValue(mediaItem.Id, "DELETE FROM {0} WHERE Id = ?");
                }
            });
        }

        /// <summary>
        /// Same delete as the overload above, but keyed by FtmMediaId instead of Id.
        /// </summary>
        public void RemoveMediaItem(int mediaItemFtmId)
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                if (SyncMediaTableExists())
                {
                    DeleteItemByValue(mediaItemFtmId, "DELETE FROM {0} WHERE FtmMediaId = ?");
                }
            });
        }

        /// <summary>
        /// Puts failed and interrupted downloads back in the download queue: DownloadError rows,
        /// then Downloading rows, both become NeedsDownload. The two calls are independent, and
        /// each swallows its own errors.
        /// </summary>
        public void ClearMediaStates()
        {
            ClearMediaStates(MediaStatus.DownloadError, MediaStatus.NeedsDownload);
            ClearMediaStates(MediaStatus.Downloading, MediaStatus.NeedsDownload);
        }

        /// <summary>
        /// Moves every row in oldState to newState and journals one Update per moved row. Any
        /// exception, from SQL or journaling, is swallowed, so callers get no signal when nothing
        /// changed.
        /// </summary>
        private void ClearMediaStates(MediaStatus oldState, MediaStatus newState)
        {
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    if (SyncMediaTableExists())
                    {
                        IEnumerable<long> ids = Enumerable.Empty<long>();

                        //cache which records are to be updated if journaling is allowed
                        if (IsJournalAllowed())
                        {
                            // Ids are read before the UPDATE because afterwards those rows no
                            // longer carry oldState. ToList runs the query at this point, since a
                            // deferred sequence evaluated after the update would match nothing.
                            ids = EnumerateIdsByQuery($"SELECT ID FROM {TableName} WHERE State = ?", new string[] { oldState.ToString() }).ToList();
                        }

                        //preform the record update
                        string cmd = "UPDATE " + TableName + " Set State = @newState WHERE State = @oldState";

                        using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                        {
                            // Parameters are added first and given values afterwards; named
                            // binding means the add order does not decide which marker each fills.
                            SQLiteParameter paramNewState = new SQLiteParameter("@newState", DbType.String);
                            SQLiteParameter paramOldSate = new SQLiteParameter("@oldState", DbType.String);

                            cacheSlot.Object.Parameters.Add(paramNewState);
                            cacheSlot.Object.Parameters.Add(paramOldSate);

                            paramOldSate.Value = oldState.ToString();
                            paramNewState.Value = newState.ToString();

                            cacheSlot.Object.ExecuteNonQuery();
                        };

                        //create the journal entries
                        if (IsJournalAllowed())
                        {
                            // One dictionary holding only the State column is shared by every
                            // journaled id.
                            Dictionary<string, object> journaledItems = new Dictionary<string, object>()
                            {
                                { "State", newState.ToString() },
                            };
                            foreach (long id in ids)
                            {
                                AddOperationToJournal(Journal.OperationType.Update, id, journaledItems);
                            }
                        }
                    }
                });
            }
            catch (Exception)
            {
                //fail silently
            }
        }

        /// <summary>
        /// Writes State, Attempts, LastAttemptDate, UserDocStoreFileId and AMTId from the entity
        /// onto the row with its Id; Path, DownloadUrl and FtmMediaId are not written. The journal
        /// entry is added whenever journaling is allowed, whether or not a row matched.
        /// </summary>
        public void UpdateMedia(MediaEntity mediaEntity)
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                string cmd = "UPDATE " + TableName + " SET State = @state, Attempts = @retries, LastAttemptDate = @lastAttemptDate, UserDocStoreFileId = @userDocStoreFileId, AMTId = @AMTId WHERE Id = @id";

                using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                {
                    // Status is stored as the enum name text that ParseResults later turns back
                    // into MediaStatus with Enum.Parse.
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter("@state", mediaEntity.Status.ToString()));
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter("@retries", mediaEntity.Attempts));
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter("@lastAttemptDate", mediaEntity.LastAttemptDate));
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter("@userDocStoreFileId", mediaEntity.UserDocStoreFileId));
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter("@AMTId", mediaEntity.AMTId));
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter("@id", mediaEntity.Id));
                    cacheSlot.Object.ExecuteNonQuery();
                }

                //create the journal entries
                if (IsJournalAllowed())
                {
                    Dictionary<string, object> journaledItems = new Dictionary<string, object>()
                    {
                        { "State", mediaEntity.Status.ToString() },
                        { "Attempts", mediaEntity.Attempts },
                        { "LastAttemptDate", mediaEntity.LastAttemptDate },
                        { "UserDocStoreFileId", mediaEntity.UserDocStoreFileId },
                        { "AMTId", mediaEntity.AMTId }
                    };
                    AddOperationToJournal(Journal.OperationType.Update, mediaEntity.Id, journaledItems);
                }
            });
        }

        /// <summary>
        /// Inserts one row and builds the matching MediaEntity without rereading it. It has no
        /// ExecuteCommandSync call of its own, so it must run inside a caller's lambda on the queue
        /// connection, as InsertMedia and BulkInsertMediaToDownload do.
        /// </summary>
        private MediaEntity InsertMediaPrivate(string path, MediaStatus state, string downloadUrl, Guid? amtId, long? ftmMediaId, Guid? userDocStoreFileId, Endpoint endpoint)
        {
            MediaEntity mediaToUpload = null;

            // The trailing select last_insert_rowid() makes ExecuteScalar return the new row's id
            // from the same command, with no second query.
            string cmd = "INSERT INTO " + TableName + " (Path, State, AMTId, DownloadUrl, UserDocStoreFileId, FtmMediaId, CreateDate, ModifyDate) VALUES( @path, @state, @amtId, @downloadUrl, @userDocStoreFileId, @ftmMediaId, @createDate, @modifyDate);select last_insert_rowid()";

            using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
            {
#pragma warning disable CA1305 // Specify IFormatProvider
                cacheSlot.Object.Parameters.Add(new SQLiteParameter("@path", path));
                cacheSlot.Object.Parameters.Add(new SQLiteParameter("@state", state.ToString()));
                cacheSlot.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                cacheSlot.Object.Parameters.Add(new SQLiteParameter("@downloadUrl", downloadUrl));
                cacheSlot.Object.Parameters.Add(new SQLiteParameter("@userDocStoreFileId", userDocStoreFileId));
                cacheSlot.Object.Parameters.Add(new SQLiteParameter("@ftmMediaId", ftmMediaId));
                // A single UTC read feeds both dates, so a new row has identical create and modify
                // times.
                DateTime createDate = DateTimeProvider.Instance.CurrentUTC;
                cacheSlot.Object.Parameters.Add(new SQLiteParameter("@createDate", createDate));
                cacheSlot.Object.Parameters.Add(new SQLiteParameter("@modifyDate", createDate));

                // IntegralUnboxing converts the boxed scalar to long; this becomes both the entity
                // Id and the journal key.
                long last_insert_id = IntegralUnboxing.ToInt64(cacheSlot.Object.ExecuteScalar());

                // The returned entity starts with Attempts 0, no LastAttemptDate and a null
                // Endpoint.
                mediaToUpload = new MediaEntity
                {
                    Id = last_insert_id,
                    AMTId = amtId,
                    Attempts = 0,
                    DownloadUrl = downloadUrl,
                    FtmMediaId = ftmMediaId,
                    Path = path,
                    Status = state,
                    UserDocStoreFileId = userDocStoreFileId,
                    Endpoint = null
                };

                //create the journal entries
                if (IsJournalAllowed())
                {
                    // The journal entry carries ID plus every inserted column. FtmMediaId is
                    // journaled as text, or null when absent, and EndpointType is always null.
                    Dictionary<string, object> journaledItems = new Dictionary<string, object>()
                    {
                        { "ID", last_insert_id },
                        { "Path", path },
                        { "State", state.ToString() },
                        { "AMTId", amtId },
                        { "DownloadUrl", downloadUrl },
                        { "UserDocStoreFileId", userDocStoreFileId },
                        { "FtmMediaId", ftmMediaId.HasValue ? ftmMediaId.Value.ToString() : null },
                        { "EndpointType", null },
                        { "CreateDate", createDate },
                        { "ModifyDate", createDate },
                    };
                    AddOperationToJournal(Journal.OperationType.Insert, last_insert_id, journaledItems);
                }
            }

#pragma warning restore CA1305
            return mediaToUpload;
        }

        /// <summary>
        /// Runs the private insert on the queue connection and returns its entity, or null when no
        /// connection is available.
        /// </summary>
        public MediaEntity InsertMedia(string path, MediaStatus state, string downloadUrl, Guid? amtId, long? ftmMediaId, Guid? userDocStoreFileId, Endpoint endpoint)
        {
            MediaEntity mediaEntity = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                mediaEntity = InsertMediaPrivate(path, state, downloadUrl, amtId, ftmMediaId, userDocStoreFileId, endpoint);
            });
            return mediaEntity;
        }

        /// <summary>
        /// Adds each lite entity as a new NeedsDownload row with no UserDocStoreFileId, all in one
        /// transaction, so the batch commits together. If an insert throws, the transaction is
        /// disposed uncommitted and rolled back, and no row from the batch remains. On success, the
        /// entities come back in input order.
        /// </summary>
        public List<MediaEntity> BulkInsertMediaToDownload(IList<LiteDownloadEntity> liteDownloadEntities)
        {
            var results = new List<MediaEntity>();
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                using (var transaction = conn.BeginTransaction())
                {
                    foreach (var liteEntity in liteDownloadEntities)
                    {
                        var mediaEntity = InsertMediaPrivate(liteEntity.Path, MediaStatus.NeedsDownload,
                            liteEntity.DownloadUrl, liteEntity.AmtId, liteEntity.FtmMediaId, null, liteEntity.Endpoint);
                        if (mediaEntity != null)
                        {
                            results.Add(mediaEntity);
                        }
                    }
                    transaction.Commit();
                }
            });

            return results;
        }

        public List<MediaEntity> BulkInsertMediaToUpload(IList<LiteUploadEntity> liteUploadEntities, bool isIncrementalSync)
        {
            return new List<MediaEntity>();
        }

        /// <summary>
        /// Reconciles entities against the project's artifacts. A row whose AMTId text matches an
        /// artifact's AmtId is deleted, and every other row is marked UploadError. Nothing happens
        /// when the project is null or has neither artifacts nor artifact errors. Example: toRemove
        /// holds ids 5 and 6, and only row 5's AMTId appears among the artifacts, so row 5 is
        /// deleted and row 6 becomes UploadError.
        /// </summary>
        public void BulkRemoveMedia(IList<MediaEntity> toRemove, FtmSyncProject ftmProject)
        {
            if (ftmProject == null || ftmProject.Project == null)
            {
                return;
            }
            var hasArtifacts = ftmProject.Project.Artifacts != null && ftmProject.Project.Artifacts.Count > 0;
            // When artifact errors exist but there are no artifacts, the loop below finds no
            // matches, so every entity in toRemove is marked UploadError.
            var hasErrors = ftmProject.Project.Statistics != null && ftmProject.Project.Statistics.ArtifactErrors != null && ftmProject.Project.Statistics.ArtifactErrors.Count > 0;
            if (!hasArtifacts && !hasErrors)
            {
                return;
            }

            // Collects ids to flag; the Contains check keeps a duplicate entry in toRemove from
            // being listed twice.
            List<long> errors = new List<long>();

            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    string cmd = "DELETE FROM " + TableName + " WHERE Id = @id;";
                    using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                    {
                        // One parameter object serves every delete, and only its Value changes per
                        // row.
                        var paramId = new SQLiteParameter("@id", DbType.Int64);
                        cacheSlot.Object.Parameters.Add(paramId);

                        foreach (var mediaEntity in toRemove)
                        {
                            // Matching compares artifact AmtId strings with Guid.ToString(), which
                            // gives the lowercase hyphenated form, so the artifact side must use
                            // that same text format to match.
                            if (hasArtifacts && ftmProject.Project.Artifacts.FirstOrDefault(a => a.AmtId == mediaEntity.AMTId.ToString()) != null)
                            {
                                paramId.Value = mediaEntity.Id;
                                cacheSlot.Object.ExecuteNonQuery();

                                //create the journal entries
                                if (IsJournalAllowed())
                                {
                                    AddOperationToJournal(Journal.OperationType.Delete, mediaEntity.Id);
                                }
                            }
                            else if (!errors.Contains(mediaEntity.Id))
                            {
                                errors.Add(mediaEntity.Id);
                            }
                        }
                    }

                    if (errors.Count > 0)
                    {
#pragma warning disable CA1305 // Specify IFormatProvider
                        // The state name is concatenated into the SQL text, while only the id is
                        // bound as a parameter.
                        cmd = "UPDATE " + TableName + " set State = '" + MediaStatus.UploadError.ToString() + "' where Id = @id;";
#pragma warning restore CA1305
                        var paramId = new SQLiteParameter("@id", DbType.Int64);
                        using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                        {
                            cacheSlot.Object.Parameters.Add(paramId);
                            var journaledItems = new Dictionary<string, object>()
                            {
                                { "State", MediaStatus.UploadError.ToString() },
                            };
                            foreach (long id in errors)
                            {
                                paramId.Value = id;
                                cacheSlot.Object.ExecuteNonQuery();

                                //create the journal entries
                                if (IsJournalAllowed())
                                {
                                    AddOperationToJournal(Journal.OperationType.Update, id, journaledItems);
                                }
                            }
                        }
                    }
                    // The commit comes only after both loops; an exception before it leaves all
                    // deletes and updates uncommitted.
                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// Sets AmtId on every row with the given FtmMediaId and journals an Update for each. It
        /// returns without touching anything when either argument is null.
        /// </summary>
        public void UpdateArtifact(long? ftmID, Guid? amtID)
        {
            if (ftmID == null || amtID == null)
            {
                return;
            }
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                IEnumerable<long> ids = Enumerable.Empty<long>();

                if (IsJournalAllowed())
                {
                    // Ids are gathered only when journaling is allowed. The filter is on
                    // FtmMediaId, which the update leaves unchanged.
                    ids = EnumerateIdsByQuery($"SELECT ID FROM {TableName} WHERE FtmMediaId = ?", new string[] { ftmID.Value.ToString() }).ToList();
                }

                string cmd = "UPDATE " + TableName + " SET AmtId = @amtID WHERE FtmMediaId = @ftmId";

                using (ICacheSlot<SQLiteCommand> cacheSlot = GetSQLiteCommand(cmd))
                {
                    // Both values are bound as strings, with the Guid in its default text form.
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter("@amtID", amtID.Value.ToString()));
                    cacheSlot.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmID.Value.ToString()));
                    cacheSlot.Object.ExecuteNonQuery();
                }
                if (IsJournalAllowed())
                {
                    // The journal records the Guid value itself, while the table received its
                    // string form.
                    var journaledItems = new Dictionary<string, object>()
                    {
                        { "AMTId", amtID },
                    };
                    foreach (long id in ids)
                    {
                        AddOperationToJournal(Journal.OperationType.Update, id, journaledItems);
                    }
                }
            });
        }

        /// <summary>
        /// Runs the table lookup through the queue; returns false when no connection is available,
        /// so callers treat a missing connection like a missing table.
        /// </summary>
        private bool SyncMediaTableExists()
        {
            bool syncMediaExists = false;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }
                syncMediaExists = conn.IsTableExist(TableName);
            });
            return syncMediaExists;
        }

        /// <summary>
        /// Maps each row by column position, so it depends on SELECT * returning Id, Path, State,
        /// Attempts, AMTId, LastAttemptDate, DownloadUrl, UserDocStoreFileId and FtmMediaId in that
        /// order. A NULL State maps to Undefined, and State text that is not a MediaStatus name
        /// makes Enum.Parse throw. Attempts is read without a null check.
        /// </summary>
        private List<MediaEntity> ParseResults(SQLiteDataReader reader)
        {
            List<MediaEntity> results = new List<MediaEntity>();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    results.Add(new MediaEntity
                    {
                        Id = reader.GetInt64(0),
                        Path = ParsePathFromOtherSystems(reader.IsDBNull(1) ? null : reader.GetString(1)),
                        Status = reader.IsDBNull(2) ? MediaStatus.Undefined : (MediaStatus)Enum.Parse(typeof(MediaStatus), reader.GetString(2)),
                        Attempts = reader.GetInt32(3),
                        AMTId = !reader.IsDBNull(4) ? new Guid?(reader.GetGuid(4)) : null,
                        LastAttemptDate = !reader.IsDBNull(5) ? new DateTime?(reader.GetDateTime(5)) : null,
                        DownloadUrl = ParseURLFromOtherSystems(reader.IsDBNull(6) ? string.Empty : reader.GetString(6)),
                        UserDocStoreFileId = !reader.IsDBNull(7) ? new Guid?(reader.GetGuid(7)) : null,
                        FtmMediaId = !reader.IsDBNull(8) ? new long?(reader.GetInt64(8)) : null,
                        Endpoint = null
                    });
                }
            }
            return results;
        }

        #endregion
        #region workaround

        /// <summary>
        /// Fix URL from inserted Tree
        /// </summary>
        /// <param name="urlPath">inserted url</param>
        /// <returns></returns>
        private string ParseURLFromOtherSystems(string urlPath)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(urlPath))
            {
                return urlPath;
            }

            try
            {
                // First rewrites the prefix that has a single slash after the scheme into the
                // double-slash form, then swaps that prefix for FTM.Shared.Utils.ApiUrl, or drops
                // it when ApiUrl is null. The order matters, because the second Replace only
                // matches the double-slash form.
                return urlPath.Replace("https:/gate.vendor.example", "https://gate.vendor.example")
                            .Replace("https://gate.vendor.example", FTM.Shared.Utils.ApiUrl ?? "");
            }
            catch
            {
                // Nothing to do here, We will return the raw path in case it fails.
                return urlPath;
            }
        }

        /// <summary>
        /// Fix path from inserted Tree
        /// </summary>
        /// <param name="pathWithFile">inserted path</param>
        /// <returns></returns>
        private string ParsePathFromOtherSystems(string pathWithFile)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(pathWithFile))
            {
                return pathWithFile;
            }

            try
            {
                // Keeps only the file name, so a stored value such as media\photo.jpg comes back
                // as photo.jpg on Windows.
                return Path.GetFileName(pathWithFile);
            }
            catch
            {
                // Nothing to do here, We will return the raw path in case it fails.
                return pathWithFile;
            }
        }
        #endregion
    }
}
