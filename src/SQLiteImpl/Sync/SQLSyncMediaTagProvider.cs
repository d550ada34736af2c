/*
 * Stores person-to-media tags in the Sync_MediaTag table, each with an optional rectangle kept as
 * a JSON string. Every read and write runs inside an ExecuteCommandSync callback, and each
 * callback returns without doing anything when it is given a null connection. When
 * IsJournalAllowed(null) is true, inserts and updates also record the affected row IDs and the
 * changed columns through AddOperationToJournal. Reads map each row to a MediaTag and parse the
 * JSON back into x, y, w and h. The ID lookups inherited from the base class return an empty
 * string here.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.Sync
{

    internal class SQLSyncMediaTagProvider : SQLSyncProvider, ISyncMediaTagProvider
    {
        public SQLSyncMediaTagProvider(IDatabaseQueue dbQueue, DataObjectProvider.ISQLiteJournalProvider journalProvider) : base(dbQueue, journalProvider)
        {
        }

        public override string TableName => "Sync_MediaTag";

        /// <summary>
        /// If any coordinate is null or negative, CreateJSONRect returns an empty string, and that
        /// empty string is stored as the rect.
        /// </summary>
        public void AddTag(string amtPersonId, string amtMediaID, long? x, long? y, long? w, long? h)
        {
            AddTag(amtPersonId, amtMediaID, CreateJSONRect(x, y, w, h));
        }

        public void AddTag(string amtPersonId, string amtMediaID, string amtRect)
        {
            if (string.IsNullOrEmpty(amtPersonId))
            {
                throw new ArgumentNullException("AmtPersonID can't be empty");
            }

            if (string.IsNullOrEmpty(amtMediaID))
            {
                throw new ArgumentNullException("AmtMediaID can't be empty");
            }

            ExecuteCommandSync((conn) =>
            {
                if (conn == null) return;
                var commandText = $"INSERT INTO {TableName} (PersonAmtId, MediaAmtId, AmtRect) VALUES( @personAmtId, @mediaAmtId, @amtRect );";

                // The journaling check is read once, so the query text and the journal step agree
                // within this call.
                var isJournal = IsJournalAllowed(null);
                if (isJournal)
                {
                    // Appending last_insert_rowid() makes ExecuteScalar return the new row's ID.
                    // Without journaling, the scalar result is not used.
                    commandText = $"{commandText};select last_insert_rowid()";
                }

                var slot = GetSQLiteCommand(commandText);
                slot.Object.Parameters.Add(new SQLiteParameter("@personAmtId", amtPersonId));
                slot.Object.Parameters.Add(new SQLiteParameter("@mediaAmtId", amtMediaID));
                slot.Object.Parameters.Add(new SQLiteParameter("@amtRect", amtRect));

                var lastId = slot.Object.ExecuteScalar();

                if (isJournal)
                {
                    // id.Value below assumes that the insert produced a row ID.
                    var id = Utils.IntegralUnboxing.FromDbToNInt64(lastId);
                    Dictionary<string, object> data = new Dictionary<string, object>
                    {
                        { "ID", id },
                        { "PersonAmtId", amtPersonId },
                        { "MediaAmtId", amtMediaID },
                        { "AmtRect", amtRect }
                    };
                    // The journal entry carries the full inserted row, keyed by its row ID.
                    AddOperationToJournal(FTM.Data.DF.DataObjectProvider.Journal.OperationType.Insert, id.Value, data);
                }
            });
        }

        public List<MediaTag> GetAllMediaTags()
        {
            var rawQuery = $"SELECT PersonAmtId, MediaAmtId, AmtRect FROM {TableName}";
            // An empty filter means no parameter is bound, which matches this query having no
            // placeholder.
            return GetMediaTagsByWhereCause(string.Empty, rawQuery);
        }

        public List<MediaTag> GetMediaTagsByMediaAmtId(string amtMediaId)
        {
            var commandText = $"SELECT PersonAmtId, MediaAmtId, AmtRect FROM {TableName} WHERE MediaAmtId = ? ";
            return GetMediaTagsByWhereCause(amtMediaId, commandText);
        }

        public List<MediaTag> GetMediaTagsByPersonAmtId(string amtPersonId)
        {
            var commandText = $"SELECT PersonAmtId, MediaAmtId, AmtRect FROM {TableName} WHERE PersonAmtId = ? ";
            return GetMediaTagsByWhereCause(amtPersonId, commandText);
        }

        /// <summary>
        /// Binds whereFilter as the single positional parameter only when it is not empty, then
        /// reads every row into the list. If the connection is null, the list comes back empty.
        /// </summary>
        private List<MediaTag> GetMediaTagsByWhereCause(string whereFilter, string commandText)
        {
            List<MediaTag> res = new List<MediaTag>();
            ExecuteCommandSync((conn) =>
            {
                if (conn == null) return;

                var slot = GetSQLiteCommand(commandText);

                if (!string.IsNullOrEmpty(whereFilter))
                {
                    SQLiteParameter parameter = new SQLiteParameter
                    {
                        Value = whereFilter
                    };
                    slot.Object.Parameters.Add(parameter);
                }

                // The reader is disposed before the callback returns.
                using (var reader = slot.Object.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var mediaTag = GetMediaTagFromReader(reader);
                        res.Add(mediaTag);
                    }
                }
            });
            return res;
        }


        public void DeleteTagsByPersonAmtId(string amtPersonId)
        {  
            DeleteItemByValue(amtPersonId, $"DELETE FROM {TableName} WHERE PersonAmtId = ?");
        }

        public void DeleteTagsByMediaAmtId(string amtMediaID)
        {
            DeleteItemByValue(amtMediaID, $"DELETE FROM {TableName} WHERE MediaAmtId = ?");
        }

        public void DeleteTag(string amtPersonId , string amtMediaId)
        {
            // The two values bind to the placeholders in order, person ID first and media ID
            // second.
            object[] deleteFilterValues = new string[] { amtPersonId, amtMediaId };
            DeleteItemByValues(deleteFilterValues, $"DELETE FROM {TableName} WHERE PersonAmtId = ? AND MediaAmtId = ?");
        }

        /// <summary>
        /// If any coordinate is null or negative, the rect is empty, so the string overload throws
        /// ArgumentNullException. For example, x = null throws.
        /// </summary>
        public bool UpdateTag(string amtPersonId, string amtMediaID, long? x, long? y, long? w, long? h)
        {
            return UpdateTag(amtPersonId, amtMediaID, CreateJSONRect(x, y, w, h));
        }

        public bool UpdateTag(string amtPersonId, string amtMediaId, string amtRect)
        {
            if (string.IsNullOrEmpty(amtPersonId))
            {
                throw new ArgumentNullException("AmtPersonID can't be empty");
            }

            if (string.IsNullOrEmpty(amtMediaId))
            {
                throw new ArgumentNullException("AmtMediaID can't be empty");
            }

            // Unlike AddTag, this method refuses an empty rect.
            if (string.IsNullOrEmpty(amtRect))
            {
                throw new ArgumentNullException("AmtRect can't be empty");
            }

            int recordsUpdated = 0;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null) return;


                IEnumerable<long> ids = Enumerable.Empty<long>();
                if (IsJournalAllowed(null))
                {
                    var selectIdQuery = $"SELECT Id FROM { TableName } WHERE PersonAmtId = ? AND MediaAmtId = ?";

                    // ToList runs the ID query right away, before the UPDATE command is prepared,
                    // instead of lazily during the journal loop.
                    ids = EnumerateIdsByQuery(selectIdQuery, amtPersonId, amtMediaId).ToList();
                }


                var commandText = $"UPDATE { TableName } SET AmtRect = @amtRect WHERE PersonAmtId = @personAmtId AND MediaAmtId = @mediaAmtId";
                var slot = GetSQLiteCommand(commandText);
                slot.Object.Parameters.Add(new SQLiteParameter("@personAmtId", amtPersonId));
                slot.Object.Parameters.Add(new SQLiteParameter("@mediaAmtId", amtMediaId));
                slot.Object.Parameters.Add(new SQLiteParameter("@amtRect", amtRect));
                recordsUpdated = slot.Object.ExecuteNonQuery();

                if (IsJournalAllowed(null))
                {
                    var data = new Dictionary<string, object> {
                        { "AmtRect", amtRect }
                    };
                    // Writes one journal Update for each row that matched, and each entry records
                    // only AmtRect.
                    foreach (var id in ids)
                    {
                        AddOperationToJournal(FTM.Data.DF.DataObjectProvider.Journal.OperationType.Update, id, data);
                    }
                }
            });

            // Returns false both when no tag exists for the pair and when the callback returned
            // early with a null connection, because recordsUpdated stays 0 in both cases.
            return recordsUpdated > 0;
        }

        /// <summary>
        /// All four values must be non-null and at least 0, since a lifted comparison with null is
        /// false. For example, 10, 20, 30, 40 gives {"x" : 10, "y" : 20, "w" : 30, "h" : 40}, while
        /// any null gives "".
        /// </summary>
        private string CreateJSONRect(long? x, long? y, long? w, long? h)
        {
            string amtRect = String.Empty;
            if (x >= 0 && y >= 0 && w >= 0 && h >= 0)
            {
                amtRect = "{" + $"\"x\" : {x.Value}, \"y\" : {y.Value}, \"w\" : {w.Value}, \"h\" : {h.Value}" + "}";
            }
            return amtRect;
        }

        /// <summary>
        /// An empty AmtRect leaves the coordinates untouched. Any exception while parsing or
        /// converting resets all four, so this step never leaves a partly filled rectangle.
        /// </summary>
        private void CalculateTagRect(MediaTag addTag)
        {
            if (!string.IsNullOrEmpty(addTag.AmtRect))
            {
                try
                {
                    dynamic parsedData = JsonConvert.DeserializeObject(addTag.AmtRect);
                    addTag.x = parsedData["x"];
                    addTag.y = parsedData["y"];
                    addTag.w = parsedData["w"];
                    addTag.h = parsedData["h"];
                }
                catch
                {
                    addTag.ResetRect();
                }
            }
        }

        /// <summary>
        /// Columns 0 to 2 follow the SELECT lists above, and a NULL AmtRect becomes an empty
        /// string.
        /// </summary>
        private MediaTag GetMediaTagFromReader(SQLiteDataReader reader)
        {
            var mediaTag = new MediaTag
            {
                PersonAmtId = reader.GetString(0),
                MediaAmtId = reader.GetString(1),
                AmtRect = reader.IsDBNull(2) ? string.Empty : reader.GetString(2)
            };
            CalculateTagRect(mediaTag);
            return mediaTag;
        }

        /// <summary>
        /// This method and the two lookups below return empty results for every input.
        /// </summary>
        public override string GetItemAmtId(string ftmId)
        {
            return String.Empty;
        }

        public override string GetItemFtmId(string amtId)
        {
            return String.Empty;
        }

        public override Task<string> GetItemAmtIdAsync(string ftmId)
        {
            return Task.FromResult(String.Empty);
        }
    }
}
