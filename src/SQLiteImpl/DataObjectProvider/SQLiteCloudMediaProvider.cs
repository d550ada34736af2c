/*
 * Stores and queries Cloud_Media rows, each holding a media file ID, a cloud media type and a
 * state. Every data operation runs its SQL inside ExecuteSync on the database manager's main
 * queue. That wrapper sets a thread-static command cache for the length of the callback, and
 * GetSQLiteCommand draws prepared commands from that cache, so commands can only be fetched inside
 * such a callback. Failures other than out-of-memory or cancellation come back out as
 * DataIsNotAvailableException. The existence queries first commit the matching media provider,
 * then join against MediaFile or MediaFileOriginal and test each file on disk through a SQL
 * function.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.CompilerServices;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Properties;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteCloudMediaProvider: ISQLiteCloudMediaProvider, INonBlockingEnumProvider<CloudMedia>
    {
        /// <summary>
        /// Each thread gets its own slot, and the field is static, so all instances of this
        /// provider on one thread share it. It is set on entry to an ExecuteSync callback and
        /// cleared when the nesting counter falls back to zero.
        /// </summary>
        [ThreadStatic]
        private static ISQLiteCommandCache _commandCache;

        /// <summary>
        /// Counts how many ExecuteSync or ExecuteSyncByLongQueue callbacks are active on the
        /// current thread, so that an inner callback finishing does not clear the cache an outer
        /// one still uses.
        /// </summary>
        [ThreadStatic]
        private static int _calledExecuterCounter = 0;

        private ISQLiteDatabaseManager _databaseManager;

        /// <summary>
        /// Null until GetColumnsCount first queries the table. After that it is cached per instance
        /// and is not refreshed if the schema changes.
        /// </summary>
        private int? _columnsCount;

        public const string cTableName = "Cloud_Media";

        /// <summary>
        /// EnsureCreation runs synchronously on the main queue here, so constructing the provider
        /// may touch the database.
        /// </summary>
        public SQLiteCloudMediaProvider(ISQLiteDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;

            EnsureCreation();
        }

        public IEnumerable<CloudMedia> EnumerateAllObjects(
            bool useLongOperationQueue = false)
        {
            return new NonBlockingObjectEnumerable<CloudMedia>(this, useLongOperationQueue: useLongOperationQueue);
        }

        public string TableName => cTableName;

        /// <summary>
        /// Wraps the static overload in ExecuteSync, so any SQLite error surfaces as
        /// DataIsNotAvailableException.
        /// </summary>
        public void CreateTable()
        {
            ExecuteSync(conn => CreateTable(conn));
        }

        public void DropTable()
        {
            ExecuteSync(conn => DropTable(conn));
        }

        /// <summary>
        /// Table and triggers are created in one transaction. If either statement throws, the
        /// transaction is disposed without Commit and neither change is kept. A null connection
        /// does nothing.
        /// </summary>
        public static void CreateTable(SQLiteConnection conn)
        {
            if(conn == null)
                return;

            using (SQLiteTransaction transact = conn.BeginTransaction())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Resources.Cloud_Media_CreateTable;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = Resources.Cloud_Media_CreateTriggers;
                    cmd.ExecuteNonQuery();
                }

                transact.Commit();
            }
        }

        /// <summary>
        /// Triggers are dropped before the table inside one transaction, mirroring CreateTable. A
        /// null connection does nothing.
        /// </summary>
        public static void DropTable(SQLiteConnection conn)
        {
            if(conn == null)
                return;

            using (SQLiteTransaction transact = conn.BeginTransaction())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Resources.Cloud_Media_DropTriggers;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = Resources.Cloud_Media_DropTable;
                    cmd.ExecuteNonQuery();
                }

                transact.Commit();
            }
        }

        /// <summary>
        /// The flag selects the long-operations queue when true and the regular queue otherwise.
        /// </summary>
        public IDatabaseQueue GetDbQueue(bool useLongOperationQueue)
        {
            IDatabaseQueue dbQueue = null;
            if(!useLongOperationQueue)
                dbQueue = _databaseManager.DatabaseQueue;
            else
                dbQueue = _databaseManager.LongOperationsDatabaseQueue;

            return dbQueue;
        }

        /// <summary>
        /// The first call reads the column list through the queue chosen by the flag. Every later
        /// call returns the cached count, whichever flag it passes.
        /// </summary>
        public int GetColumnsCount(bool useLongOperationQueue)
        {
            if(_columnsCount == null)
            {
                GetDbQueue(useLongOperationQueue).ExecuteSync(
                    conn => _columnsCount =
                        conn.GetColumnNamesAndTypesOfTable(TableName).Count
                );
            }

            return _columnsCount.Value;
        }

        /// <summary>
        /// Reader column i is interpreted by the name at orderedColumnName[i], matched
        /// case-insensitively. For example, with names ["State", "MediaFileID"], column 0 fills
        /// State and column 1 fills MediaFileID. Unknown names are skipped, and properties with no
        /// column keep CloudMedia's defaults.
        /// </summary>
        public CloudMedia ReadObject(SQLiteDataReader reader, string[] orderedColumnName)
        {
            CloudMedia result = new CloudMedia();

            var columnCount = orderedColumnName.Length;
            for(int i = 0; i < columnCount; i++)
            {
                var value = reader.GetValue(i);
                if(String.Equals("MediaFileID", orderedColumnName[i],
                    StringComparison.OrdinalIgnoreCase))
                    result.MediaFileID = value.ToInt64();
                else if(String.Equals("TypeID", orderedColumnName[i],
                    StringComparison.OrdinalIgnoreCase))
                    result.TypeID = (CloudMediaType)value.ToInt64();
                else if(String.Equals("State", orderedColumnName[i],
                    StringComparison.OrdinalIgnoreCase))
                    result.State = (CloudMediaState)value.ToInt64();
            }

            return result;
        }

        /// <summary>
        /// Runs the action on the main queue with the command cache set up for the callback, and
        /// rewraps failures.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ExecuteSync(Action<SQLiteConnection> action)
        {
            try
            {
                _databaseManager.DatabaseQueue.ExecuteSync(conn =>
                {
                    if(conn == null)
                        return;

                    // Set only if the queue implements ISQLiteCommandCache; otherwise the cast
                    // yields null, and GetSQLiteCommand needs a non-null cache.
                    _commandCache = _databaseManager.DatabaseQueue as ISQLiteCommandCache;
                    ++_calledExecuterCounter;

                    try
                    {
                        action.Invoke(conn);
                    }
                    finally
                    {
                        // With nested callbacks the counter goes 1 → 2 → 1 → 0, and only the
                        // outermost finally, reaching 0, clears the cache.
                        --_calledExecuterCounter;
                        if(_calledExecuterCounter <= 0)
                            _commandCache = null;
                    }
                });
            }
            catch(Exception e) when(!(e is OutOfMemoryException || e is OperationCanceledException))
            {
               // OutOfMemoryException and OperationCanceledException pass through unchanged.
               // Everything else is wrapped with an empty message and the original exception as
               // its inner exception.
               throw new DataIsNotAvailableException("", e);                    
            }
        }

        /// <summary>
        /// Only valid while an ExecuteSync or ExecuteSyncByLongQueue callback is running on the
        /// current thread. Callers keep the returned slot in a using block and use its Object as
        /// the command.
        /// </summary>
        protected ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            return _commandCache.GetCommand(cmdText);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ExecuteSyncByLongQueue(Action<SQLiteConnection> action)
        {
            try
            {
                _databaseManager.LongOperationsDatabaseQueue.ExecuteSync(conn =>
                {
                    if(conn == null)
                        return;

                    _commandCache = _databaseManager.LongOperationsDatabaseQueue
                        as ISQLiteCommandCache;
                    ++_calledExecuterCounter;

                    try
                    {
                        action.Invoke(conn);
                    }
                    finally
                    {
                        --_calledExecuterCounter;
                        if(_calledExecuterCounter <= 0)
                            _commandCache = null;
                    }
                });                
            }
            catch(Exception e) when(!(e is OutOfMemoryException || e is OperationCanceledException))
            {
               throw new DataIsNotAvailableException("", e);                    
            }
        }

        //**************** CRUD
        public void InsertUpdateObject(CloudMedia cMedia)
        {
            // INSERT OR REPLACE overwrites the conflicting row when the insert violates a
            // uniqueness constraint of the table. Both enum values are stored as their long
            // values.
            ExecuteSync(conn =>
            {
                if(conn == null)
                    return;

                string cmdText =
                    $"INSERT OR REPLACE INTO {TableName} (MediaFileID, TypeID, State)" +
                    $" VALUES (@mid, @tid, @state)";

                using (var cmdCacheSlot = GetSQLiteCommand(cmdText))
                {
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@mid"){Value = cMedia.MediaFileID});
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@tid"){Value = (long)cMedia.TypeID});
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@state"){Value = (long)cMedia.State});
                    cmdCacheSlot.Object.ExecuteNonQuery();
                }
            });
        }

        public void DeleteObject(CloudMedia cMedia)
        {
            // Deletes by the object's MediaFileID and TypeID; the object's State plays no part.
            DeleteObject(cMedia.MediaFileID, cMedia.TypeID);
        }

        public IList<long> GetAllExistedNotEmptyMediaIDs(string mediaPath,
            CloudMediaType mediaType, Nullable<CloudMediaState> mediaState)
        {
            // Keeps only the IDs whose existence flag is true, in the order the query returned
            // them.
            return GetAllMediaExistanceInfo(mediaPath, mediaType, mediaState)
                .Where(x => x.exists).Select(x => x.id).ToList();
        }

        /// <summary>
        /// Returns one (id, exists, state) tuple per Cloud_Media row of the given type, optionally
        /// limited to one state. The exists flag comes from checking the file on disk under
        /// mediaPath.
        /// </summary>
        public IList<(long id, bool exists, CloudMediaState state )> GetAllMediaExistanceInfo(
            string mediaPath, CloudMediaType mediaType, Nullable<CloudMediaState> mediaState)
        {
            List<(long id, bool exists, CloudMediaState state)> result =
                new List<(long id, bool exists, CloudMediaState state)>();

            // Commits the provider that owns the joined table before querying, so pending rows of
            // that provider are written before the join reads them. Other types commit nothing.
            switch(mediaType)
            {
                case CloudMediaType.MediaFile:
                    _databaseManager.MediaFileProvider.Commit();
                    break;
                case CloudMediaType.MediaFileOriginal:
                    _databaseManager.MediaFileOriginalProvider.Commit();
                    break;
            }

            ExecuteSync(conn =>
            {
                if(conn == null)
                    return;

                string cmdText = null;
                string stateWhere = null;
                // Without a state, no filter is appended and no @state parameter is bound further
                // down.
                if(mediaState.HasValue)
                    stateWhere = " AND State=@state";

                switch(mediaType)
                {
                    case CloudMediaType.MediaFile:
                        // cm.MediaFileID here holds a MediaFile ID. The custom SQL function
                        // receives the stored file name and the base path.
                        cmdText = "SELECT mf.ID, IS_FILE_NOT_EMPTY_AND_EXIST(mf.FileName, @path), " +
                            $"cm.State FROM {TableName} cm LEFT JOIN MediaFile mf " +
                            "ON mf.ID = cm.MediaFileID WHERE cm.TypeID = @type" + stateWhere;
                        break;
                    case CloudMediaType.MediaFileOriginal:
                        // cm.MediaFileID here holds a MediaFileOriginal ID. The file name comes
                        // from the parent MediaFile reached through mfo.MediaFileID, and that
                        // parent ID is passed to the function as a third argument.
                        cmdText = "SELECT mfo.ID, " +
                            "IS_FILE_NOT_EMPTY_AND_EXIST(mf.FileName, @path, mfo.MediaFileID), " +
                            $"cm.State FROM {TableName} cm LEFT JOIN MediaFileOriginal mfo ON " +
                            "mfo.ID = cm.MediaFileID LEFT JOIN MediaFile mf ON " +
                            "mf.ID = mfo.MediaFileID WHERE cm.TypeID = @type" + stateWhere;
                        break;
                    default:
                        cmdText = "select null";
                        break;
                }

                using (var cmdCacheSlot = GetSQLiteCommand(cmdText))
                {
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@path"){Value = mediaPath});
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@type"){Value = (long)mediaType});
                    if(mediaState.HasValue)
                    {
                        cmdCacheSlot.Object.Parameters.Add(
                            new SQLiteParameter("@state"){Value = (long)mediaState.Value});
                    }

                    using (var reader = cmdCacheSlot.Object.ExecuteReader())
                    {
                        while(reader.Read())
                        {
                            // Column positions follow the SELECT list: 0 is the ID, 1 the file
                            // check, 2 the state.
                            var id = reader.GetValue(0).ToInt64();
                            var exists = reader.GetValue(1).ToBool();
                            var state = (CloudMediaState)reader.GetValue(2).ToInt64();
                            result.Add((id, exists, state));
                        }
                    }
                }
            });

            return result;
        }

        public void DeleteAll(Nullable<CloudMediaState> mediaState = null)
        {
            ExecuteSync(conn =>
            {
                if(conn == null)
                    return;

                string stateWhere = null;
                if(mediaState.HasValue)
                    stateWhere = " WHERE State=@state";

                string cmdText =
                    $"DELETE FROM {TableName}" + stateWhere;

                using (var cmdCacheSlot = GetSQLiteCommand(cmdText))
                {
                    if(mediaState.HasValue)
                    {
                        cmdCacheSlot.Object.Parameters.Add(
                            new SQLiteParameter("@state")
                            {Value = (long)mediaState.Value});
                    }

                    cmdCacheSlot.Object.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Writes a whole sequence in one transaction. Commit happens only after every item is
        /// written, so an exception part-way keeps none of them.
        /// </summary>
        public void InsertOrReplace(IEnumerable<(long mediaFileId, CloudMediaType typeId,
            CloudMediaState state)> items)
        {
            ExecuteSync(conn =>
            {
                if(conn == null)
                    return;

                using (var transact = conn.BeginTransaction())
                {
                    var enumItems = items.GetEnumerator();
                    conn.InsertBunchOfItemsCachedCommands(TableName,
                        new string[] { "MediaFileID", "TypeID", "State" },
                        sqlParams =>
                        {
                            // Each call of this callback advances the sequence by one item and
                            // fills the three parameters in the order of the column array. It
                            // returns false once the items run out.
                            var result = enumItems.MoveNext();
                            if(result)
                            {
                                sqlParams[0].Value = enumItems.Current.mediaFileId;
                                sqlParams[1].Value = (long)enumItems.Current.typeId;
                                sqlParams[2].Value = (long)enumItems.Current.state;
                            }                        
                            return result;
                        },
                        cmdText => GetSQLiteCommand(cmdText), useTriggers: true);

                    transact.Commit();
                }                
            });
        }

        /// <summary>
        /// Has no WHERE clause, so every row of the table receives the given state.
        /// </summary>
        public void SetStateForAllMedia(CloudMediaState mediaState)
        {
            ExecuteSync(conn =>
            {
                if(conn == null)
                    return;

                string cmdText =
                    $"UPDATE {TableName} SET State=@state";

                using (var cmdCacheSlot = GetSQLiteCommand(cmdText))
                {
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@state"){Value = (long)mediaState});
                    cmdCacheSlot.Object.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Updates only the row matching both the ID and the type. If no row matches, nothing
        /// changes and no error is raised.
        /// </summary>
        public void SetStateForMedia(long id, CloudMediaType type, CloudMediaState mediaState)
        {
            ExecuteSync(conn =>
            {
                if(conn == null)
                    return;

                string cmdText =
                    $"UPDATE {TableName} SET State=@state WHERE MediaFileID=@mid AND TypeID=@tid";

                using (var cmdCacheSlot = GetSQLiteCommand(cmdText))
                {
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@state"){Value = (long)mediaState});
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@mid"){Value = id});
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@tid"){Value = (long)type});
                    cmdCacheSlot.Object.ExecuteNonQuery();
                }
            });
        }

        //**************** CRUD
        public void DeleteObject(long id, CloudMediaType type)
        {
            ExecuteSync(conn =>
            {
                if(conn == null)
                    return;

                string cmdText =
                    $"DELETE FROM {TableName} WHERE MediaFileID=@mid AND TypeID=@tid";

                using (var cmdCacheSlot = GetSQLiteCommand(cmdText))
                {
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@mid"){Value = id});
                    cmdCacheSlot.Object.Parameters.Add(
                        new SQLiteParameter("@tid"){Value = (long)type});
                    cmdCacheSlot.Object.ExecuteNonQuery();
                }
            });
        }        

        /// <summary>
        /// The table is created only when the journal provider reports that a journal exists.
        /// Otherwise construction leaves the database untouched.
        /// </summary>
        private void EnsureCreation()
        {
            if(_databaseManager.JournalProvider.IsJournalExist())
                this.CreateTable();
        }
    }
}
