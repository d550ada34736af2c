/*
 * Reads rows from the media-original table in three ways: all UIDs, data objects for a list of
 * UIDs matched case-insensitively, and, for each row, the existence flag computed for its linked
 * media file under a given path. UID lookups bind a short list as IN placeholders and move a long
 * list into a temporary table that is joined and then dropped. The existence query first commits
 * pending work on the main queue and then runs on the long-operation queue's connection. The
 * ID-only method filters that existence result.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    class SQLiteMediaFileOriginalProvider : SQLiteDataObjectProvider, IMediaFileOriginalProvider
    {
        public SQLiteMediaFileOriginalProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
        }

        #region implemenetation of IDataObjectProvider

        public override string TableName
        {
            get { return "MediaFileOriginal"; }
        }

        /// <summary>
        /// By default a row has no linked media file and an empty hash.
        /// </summary>
        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
                       {
                           { "MediaFileID", null },
                           { "FileHash", string.Empty }
                       };
        }

        #endregion implemenetation of IDataObjectProvider

        #region implementation of IMediaFileOriginalProvider

        /// <summary>
        /// Returns the UID column of every row as strings, in the order SQLite yields them. It
        /// returns an empty list if the connection is null.
        /// </summary>
        public IList<string> GetAllUids() {
            var uids = new List<string>();
            ExecuteCommandSync(conn => {
                if (conn == null)
                    return;
                using (var command = this.GetSQLiteCommand("SELECT UID FROM " + this.TableName))
                using (var reader = command.Object.ExecuteReader()) {
                    while (reader.Read()) {
                        uids.Add(reader.GetString(0));
                    }
                }
            });
            return uids;
        }

        /// <summary>
        /// Null or empty input returns an empty list without touching the database. Matching
        /// lowercases both sides, so "ABC" in the input finds a stored "abc".
        /// </summary>
        public IList<IDataObject> GetObjectsByUids(IList<string> uids) {
            var result = new List<IDataObject>();
            if (uids == null || uids.Count == 0) {
                return result;
            }

            ExecuteCommandSync(conn => {
                if (conn == null)
                    return;

                String destTableName = null;
                using (var command = new SQLiteCommand(conn)) {
                    // Under 100 UIDs, one placeholder is built per UID. For 3 UIDs the loop gives
                    // "?,?,?," and the trailing comma is removed to give "?,?,?".
                    if (uids.Count < 100) {
                        var sb = new StringBuilder();
                        for (var i = 0; i < uids.Count; i++) {
                            sb.Append("?,");
                        }
                        sb.Remove(sb.Length - 1, 1);
                        command.CommandText = "select * from " + TableName +
                                              " where LOWER(UID) in (" + sb.ToString() + ")";
                        foreach (var uid in uids) {
                            command.Parameters.Add(new SQLiteParameter() {Value = uid.ToLower()});
                        }
                    } else {
                        // At 100 or more UIDs, the list is written to a table with a fresh
                        // GUID-based name, so each call gets its own table. The query then joins
                        // against that table instead of binding one parameter per value.
                        destTableName = "SQLiteMediaFileProvider_" + Guid.NewGuid().ToString("N");
                        conn.WriteListIntoTemporaryTable(uids, destTableName);
                        command.CommandText = "select " + TableName + ".*  from " + 
                            TableName + " INNER JOIN " + destTableName + " ON LOWER(" + 
                            TableName + ".UID) = LOWER(" + destTableName + ".ID)";
                    }
                    try {
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                // Related objects are not loaded for these rows.
                                var person = this.CreateDataObjectFromSQLReader(reader, includeRelativeObjects: false);
                                result.Add(person);
                            }
                        }
                    }
                    finally {
                        // The drop runs in finally, so the temporary table is removed even when
                        // reading fails. On the short-list path destTableName stays null, so
                        // nothing is dropped.
                        if (destTableName != null) {
                            command.CommandText = "DROP TABLE " + destTableName;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Keeps only the IDs whose existence flag is true, in query order.
        /// </summary>
        public IList<long> GetAllExistingNotEmptyMediaIDs(string mediaPath) {
            var mediaIDs = GetAllMediaExistanceInfo(mediaPath);
            return mediaIDs.Where(x => x.Exists).Select(x => x.Id).ToList();
        }

        public IList<(long Id, bool Exists)> GetAllMediaExistanceInfo(string mediaPath) {
            //commit the transaction first, as the query is run through a separate connection, which cannot see uncommitted data
            MainOperationQueue.ExecuteSync(DoCommitIfRequired);
            var res = new List<(long Id, bool Exists)>();
            ExecuteCommandByLongQueueSync(conn => {
                if (conn == null)
                    return;
                // The long queue must also act as a command cache; if it does not, the method
                // returns an empty list.
                var mfoCommand = LongOperationQueue as ISQLiteCommandCacheManager;
                if(mfoCommand == null)
                    return;
                // The LEFT JOIN keeps rows whose MediaFileID has no matching MediaFile, so those
                // rows still appear, with a NULL file name and ID passed to the function.
                var commandText = $"SELECT mfo.ID, IS_FILE_NOT_EMPTY_AND_EXIST(mf.FileName, @path, mf.ID) " +
                    $"FROM {TableName} mfo " +
                    $"LEFT JOIN MediaFile mf ON mf.ID = mfo.MediaFileID";
                using (var mfoCmd = mfoCommand.GetCommand(commandText)) {
                    mfoCmd.Object.Parameters.Add(new SQLiteParameter("@path") { Value = mediaPath });
                    using (var mfoReader = mfoCmd.Object.ExecuteReader()) {
                        while (mfoReader.Read()) {
                            // Both columns go through conversion helpers rather than typed
                            // getters, so the values are converted from whatever type SQLite
                            // returns.
                            var id = mfoReader.GetValue(0).ToInt64();
                            var exists = mfoReader.GetValue(1).ToBool();
                            res.Add((id, exists));
                        }
                    }
                }
            });
            return res;
        }

        #endregion
    }
}
