/*
 * Stores and reads note records in the Note table on top of the shared SQLite provider base,
 * supplying default column values for new notes and two read queries. Each query runs inside an
 * ExecuteCommandSync callback and calls DoCommitIfRequired before reading. If the callback gets no
 * connection, the query returns its empty result: null or an empty list. Commands come from
 * GetSQLiteCommand and are disposed through their cache slot after use.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    ///     Представляет поставщик объектов-примечаний, работающий на основе SQLite
    /// </summary>
    internal class SQLiteNoteProvider : SQLiteDataObjectProvider, INoteProvider
    {
        public SQLiteNoteProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
        }

        public override string TableName => "Note";

        protected override IDictionary<string, object> DefaultValues()
        {
            // Creation and modification stamps both take the current time, so a new note starts
            // with equal CreateDate and ModifyDate.
            DateTime modifyCreateDate = DateTime.UtcNow;
            // A new note links to nothing (LinkID and LinkTableID are 0), has an empty category
            // and is not private.
            return new Dictionary<string, object>
                   {{"LinkID", 0}, {"LinkTableID", 0}, {"Category", ""}, {"Private", 0}, {"CreateDate", modifyCreateDate}, {"ModifyDate", modifyCreateDate}};
        }

        /// <summary>
        /// Finds one note attached to object dataObjectID through link table linkTableID whose
        /// Category equals category. When takeIntoAccountEmptyCategory is true, notes with a NULL
        /// or empty Category also match, so asking for "Sources" can return an uncategorized note.
        /// Returns null when nothing matches or there is no connection.
        /// </summary>
        public IDataObject GetFirstNoteWithCategory(long dataObjectID, long linkTableID, string category, bool takeIntoAccountEmptyCategory)
        {
            if (category == null) throw new ArgumentNullException(nameof(category));

            IDataObject res = null;

            ExecuteCommandSync(
                connection =>
                {
                    if (connection == null)
                        return;

                    DoCommitIfRequired(connection);

                    string where;
                    // There is no ORDER BY, so SQLite decides which of several matching notes
                    // LIMIT 1 returns.
                    if (takeIntoAccountEmptyCategory)
                        where = @"SELECT * FROM Note WHERE LinkID = ? AND LinkTableID = ? AND (Category IS NULL OR LENGTH(Category) = 0 OR Category = ?) LIMIT 1";
                    else
                        where = @"SELECT * FROM Note WHERE LinkID = ? AND LinkTableID = ? AND Category = ? LIMIT 1";

                    using (ICacheSlot<SQLiteCommand> cmd = GetSQLiteCommand(where))
                    {
                        // The parameters are positional and must be added in the order of the
                        // question marks: LinkID, LinkTableID, then Category.
                        cmd.Object.Parameters.Add(new SQLiteParameter {Value = dataObjectID});
                        cmd.Object.Parameters.Add(new SQLiteParameter {Value = linkTableID});
                        cmd.Object.Parameters.Add(new SQLiteParameter {Value = category});

                        using (SQLiteDataReader dataReader = cmd.Object.ExecuteReader())
                        {
                            if (dataReader.Read())
                                res = CreateDataObjectFromSQLReader(dataReader, false);
                        }
                    }
                });

            return res;
        }

        /// <summary>
        /// Returns (ID, NoteText) pairs for every note whose text is not NULL; notes with an empty
        /// string as text are still included.
        /// </summary>
        public IList<Tuple<long, string>> GetNoteInfoForSpellCheck()
        {
            IList<Tuple<long, string>> res = new List<Tuple<long, string>>();

            ExecuteCommandSync(
                connection =>
                {
                    if (connection == null)
                        return;

                    // The main operation queue is passed on as a command cache manager only if it
                    // implements ISQLiteCommandCacheManager; otherwise null is passed.
                    var cacheManagerForMainThread = MainOperationQueue as ISQLiteCommandCacheManager;

                    DoCommitIfRequired(connection, cacheManagerForMainThread);

                    string noteTextQuery = "SELECT ID, NoteText FROM " + TableName + " WHERE NoteText is not null";
                    using (ICacheSlot<SQLiteCommand> selectNoteTextCmd = GetSQLiteCommand(noteTextQuery))
                    {
                        using (SQLiteDataReader noteReader = selectNoteTextCmd.Object.ExecuteReader())
                        {
                            // With no rows the callback ends early and the caller gets the empty
                            // list created above.
                            if (!noteReader.HasRows)
                                return;

                            while (noteReader.Read())
                                res.Add(new Tuple<long, string>(noteReader.GetInt64(0), noteReader.GetString(1)));
                        }
                    }
                });

            return res;
        }
    }
}
