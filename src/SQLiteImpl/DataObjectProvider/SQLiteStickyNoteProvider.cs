/*
 * Manages the StickyNote table. The constructor creates the table, or migrates its definition,
 * through EnsureCreated, and other methods drop or empty it and record journal entries when
 * journaling is allowed. The read methods return distinct person IDs, creator emails and the
 * latest creation date for a creator, and they skip deleted notes where they filter on IsDeleted.
 * SQL scripts are read either from Properties.Resources or from a resource embedded in the
 * executing assembly.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteStickyNoteProvider : SQLiteDataObjectProvider, IStickyNoteProvider
    {
        public readonly static string sTableName = "StickyNote";

        public SQLiteStickyNoteProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
            EnsureCreated();
        }

        public override string TableName => sTableName;

        /// <summary>
        /// When the table is missing, it is created from the stored CREATE script. When the table
        /// exists and its stored definition mentions CONSTRAINT, an embedded migration script runs.
        /// Otherwise nothing is done.
        /// </summary>
        public void EnsureCreated()
        {
            ExecuteCommandSync((SQLiteConnection conn) =>
            {
                if (conn == null)
                    return;

                if (SQLiteHelpers.IsTableExist(conn, sTableName))
                {
                    var sql = SQLiteHelpers.GetCreationStatement(conn, sTableName);
                    // Text matching against the stored CREATE statement decides the migration, so
                    // any table definition that contains the word CONSTRAINT triggers the script.
                    var addUserIDs = sql.IndexOf("CONSTRAINT", StringComparison.OrdinalIgnoreCase) > -1;
                    if (addUserIDs)
                    {
                        var sb = new StringBuilder();
                        // Each author column adds one item to the script's {0} slot: its name when
                        // the current definition has it, or NULL when it does not. For example, a
                        // definition with AuthorID but no AuthorPersonID gives "AuthorID, NULL, ".
                        if (sql.IndexOf("AuthorID", StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            sb.Append("NULL, ");
                        }
                        else
                        {
                            sb.Append("AuthorID, ");
                        }

                        if (sql.IndexOf("AuthorPersonID", StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            sb.Append("NULL, ");
                        }
                        else
                        {
                            sb.Append("AuthorPersonID, ");
                        }

                        using (var s = conn.CreateCommand())
                        {
                            var scriptToExecute = LoadEmbeddedResource("FTM.Data.DF.SQLScripts.SQL20190708To20200615_TV.sql");
                            // The script goes through string.Format, so any literal braces in it
                            // must be doubled, and its {0} slot receives the author column list
                            // built above.
                            s.CommandText = string.Format(scriptToExecute, sb.ToString());
                            s.ExecuteNonQuery();
                        }
                    }
                }
                else
                {
                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = Properties.Resources.StickyNote_CreateTable;
                        s.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>
        /// Drops the table if it exists and, when journaling is allowed, records a Drop operation
        /// for it, even if no table was there.
        /// </summary>
        public void RemoveTableIfExists()
        {
            ExecuteCommandSync((SQLiteConnection conn) =>
            {
                if (conn == null)
                    return;

                using (var s = conn.CreateCommand())
                {
                    s.CommandText = $"DROP TABLE IF EXISTS '{sTableName}'";
                    s.ExecuteNonQuery();
                }

                if (IsJournalAllowed())
                {
                    AddTableOperationToJournal(sTableName, Journal.OperationType.Drop);
                }
            });
        }

        /// <summary>
        /// Does nothing unless sqlite_master lists the table. Otherwise it deletes every row.
        /// </summary>
        public void ClearTableIfExists()
        {
            if (RunCountQueryWithAction("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=?", sTableName) > 0)
            {
                ExecuteCommandSync((conn) =>
                {
                    IList<long> objectIDs = null;
                    if (IsJournalAllowed())
                    {
                        // Note IDs are collected before the DELETE, because afterwards there are
                        // no rows left to read them from.
                        objectIDs = GetObjectIDsByQuery($"SELECT ID FROM {TableName}");
                    }

                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = $"DELETE FROM {sTableName}";
                        s.ExecuteNonQuery();
                    }

                    // Handle any journaling operations
                    if (IsJournalAllowed() && objectIDs != null)
                    {
                        // Each deleted note gets its own Delete journal entry; the whole clear is
                        // not logged as a single operation.
                        foreach (var objectID in objectIDs)
                        {
                            AddOperationToJournal(Journal.OperationType.Delete, objectID);
                        }
                    }
                });
            }
        }

        public IList<long> GetStickyNotePersonIDs(bool includeArchived, bool includeUnassigned)
        {
            // Deleted notes are always excluded. Notes with ProcessingStatus 1 are dropped unless
            // includeArchived is set, and NULL PersonIDs are dropped unless includeUnassigned is
            // set, which lists them as 0.
            var query = $"SELECT DISTINCT PersonID FROM {TableName} WHERE IsDeleted == 0";
            if (!includeArchived)
            {
                // This query replaces the base query instead of extending it, and it repeats the
                // IsDeleted filter.
                query = $"SELECT DISTINCT PersonID FROM {TableName} WHERE ProcessingStatus <> 1 AND IsDeleted == 0";
            }

            if (!includeUnassigned)
            {
                query = $"{query} AND PersonID IS NOT NULL";
            }

            return ProcessQuery(sqReader => sqReader.IsDBNull(0) ? 0 : sqReader.GetInt64(0), query);
        }

        public IList<string> GetAllCreatorEmails()
        {
            // Returns each distinct CreatorEmail across all notes, including deleted ones, because
            // this query has no IsDeleted filter.
            return ProcessQuery(sqReader => sqReader.GetString(0), $"SELECT DISTINCT CreatorEmail FROM {TableName}");
        }

        /// <summary>
        /// Returns the newest CreateDate among a creator's notes that are not deleted. It returns
        /// null when no note matches or when that date is NULL.
        /// </summary>
        public DateTime? GetLastSNCreationDate(string creatorEmail)
        {
            var results = ProcessQuery((sqReader) =>
            {
                if (sqReader.IsDBNull(0))
                    return null;

                return (DateTime?) sqReader.GetDateTime(0);
            }, $"SELECT CreateDate FROM {TableName} WHERE IsDeleted == 0 AND CreatorEmail == ? ORDER BY  CreateDate  DESC LIMIT 1", creatorEmail ?? string.Empty);

            if (results != null && results.Count == 0)
                return null;

            return results[0];
        }

        /// <summary>
        /// Reads a manifest resource from the executing assembly as text. It throws
        /// InvalidOperationException when the name is not found, and disposing the reader also
        /// closes the stream.
        /// </summary>
        public static string LoadEmbeddedResource(string resourceName)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream(resourceName);

            if (stream == null)
            {
                throw new InvalidOperationException($"Resource '{resourceName}' not found.");
            }

            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
