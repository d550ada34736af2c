/*
 * Reads the MediaFileOriginal table: every UID, the rows for a list of UIDs matched without regard
 * to case, and, for each original, whether its linked media file exists and is not empty. The last
 * check is made by the SQL function IS_FILE_NOT_EMPTY_AND_EXIST on the long-operation queue, after
 * a synchronous step on the main queue. The UID methods run on the main command path and do not
 * catch exceptions, so errors reach the caller.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteMediaFileOriginalProvider : SQLiteDataObjectProvider, IMediaFileOriginalProvider
    {
        public SQLiteMediaFileOriginalProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        { }

        #region IMediaFileOriginalProvider implementation
        public override string TableName => "MediaFileOriginal";

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>()
            {
                {"MediaFileID", null },
                {"FileHash", string.Empty }
            };
        }

        /// <summary>
        /// Returns UID from every row in table order. It returns an empty list when there is no
        /// connection.
        /// </summary>
        public IList<string> GetAllUids()
        {
            var uids = new List<string>();

            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;

                using (var cmcd = GetSQLiteCommand(string.Format("SELECT UID FROM {0}", TableName)))
                using (var rdr = cmcd.Object.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        uids.Add(rdr.GetString(0));
                    }
                }
            });

            return uids;
        }

        /// <summary>
        /// Returns the stored objects whose UID matches an entry in uids, ignoring case. A null or
        /// empty list returns an empty result without opening a command. Fewer than 100 UIDs are
        /// bound as inline parameters; 100 or more are written into a temporary table and joined.
        /// </summary>
        public IList<IDataObject> GetObjectsByUids(IList<string> uids)
        {
            List<IDataObject> retval = new List<IDataObject>();
            if (uids == null || uids.Count == 0)
                return retval;

            ExecuteCommandSync((SQLiteConnection conn) =>
            {
                if (conn == null)
                    return;

                string tempTableName = null;
                using (var command = new SQLiteCommand(conn))
                {
                    if (uids.Count < 100)
                    {
                        // Builds one placeholder per UID and then removes the trailing comma. For
                        // example, 3 UIDs give "?,?,?".
                        var sb = new StringBuilder();
                        for (var i = 0; i < uids.Count; i++)
                        {
                            sb.Append("?,");
                        }
                        sb.Remove(sb.Length - 1, 1);

                        command.CommandText = string.Format("select * from {0} where LOWER(UID) in ({1})", TableName, sb.ToString());
                        foreach (var uid in uids)
                        {
                            // Lowercasing the parameter matches LOWER(UID) in the SQL, so "AbC"
                            // finds a stored "abc".
                            command.Parameters.Add(new SQLiteParameter() { Value = uid.ToLower() });
                        }
                    }
                    else
                    {
                        // The GUID is formatted with N, which gives 32 hex digits and no hyphens,
                        // so the name is a plain identifier and calls do not collide.
                        tempTableName = string.Format("SQLiteMediaFileProvider_{0:N}", Guid.NewGuid());
                        SQLiteHelpers.WriteListIntoTemporaryTable<string>(conn, uids, tempTableName);

                        // LOWER is applied on both sides of the join, so the UIDs written to the
                        // temporary table keep their case and still match without regard to it.
                        command.CommandText = string.Format("select {0}.*  from {0} INNER JOIN {1} ON LOWER({0}.UID) = LOWER({1}.ID)", TableName, tempTableName);
                    }

                    try
                    {
                        using (var result = command.ExecuteReader())
                        {
                            while (result.Read())
                            {
                                var o = CreateDataObjectFromSQLReader(result, false, true);
                                retval.Add(o);
                            }
                        }
                    }
                    finally
                    {
                        // The finally block drops the temporary table even when reading the
                        // results throws. It runs on the same command, after the reader has been
                        // disposed.
                        if (tempTableName != null)
                        {
                            command.CommandText = "DROP TABLE " + tempTableName;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            });

            return retval;
        }

        /// <summary>
        /// Keeps only the IDs whose flag is true, so an original with no media file, a missing file
        /// or an empty file is left out.
        /// </summary>
        public IList<long> GetAllExistingNotEmptyMediaIDs(string mediaPath)
        {
            return GetAllMediaExistanceInfo(mediaPath)
                .Where(x => x.Item2)
                .Select(x => x.Item1)
                .ToList();
        }

        /// <summary>
        /// Returns one (original ID, flag) pair for each MediaFileOriginal row. The flag is the
        /// result of IS_FILE_NOT_EMPTY_AND_EXIST for the linked file name, the given media path and
        /// the media file ID.
        /// </summary>
        public IList<(long, bool)> GetAllMediaExistanceInfo(string mediaPath)
        {
            var results = new List<(long, bool)>();
            // DoCommitIfRequired runs synchronously on the main queue and finishes before the read
            // starts on the long-operation queue.
            MainOperationQueue.ExecuteSync(DoCommitIfRequired);
            ExecuteCommandByLongQueueSync(conn =>
            {
                if (conn == null)
                    return;

                var cacheManager = LongOperationQueue as ISQLiteCommandCacheManager;
                // If the long queue does not expose a command cache, the method returns an empty
                // list instead of failing.
                if (cacheManager == null)
                    return;

                var cmdText =
                    $"SELECT mfo.ID, IS_FILE_NOT_EMPTY_AND_EXIST(mf.FileName, @path, mf.ID) FROM {TableName} mfo LEFT JOIN MediaFile mf ON mf.ID = mfo.MediaFileID";

                using (var h = cacheManager.GetCommand(cmdText))
                {
                    h.Object.Parameters.Add(new SQLiteParameter("@path") { Value = mediaPath });
                    using (var res = h.Object.ExecuteReader())
                    {
                        while (res.Read())
                        {
                            var id = IntegralUnboxing.ToInt64(res.GetValue(0));
                            var flag = IntegralUnboxing.ToBool(res.GetValue(1));
                            results.Add((id, flag));
                        }
                    }
                }
            });
            return results;
        }
        #endregion //IMediaFileOriginalProvider implementation
    }
}
