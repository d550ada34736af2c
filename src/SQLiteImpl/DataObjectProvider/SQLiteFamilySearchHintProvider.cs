/*
 * Stores and reads per-person match decisions in the FamilySearchMatches table, where each row
 * links a local PersonID to an FSPersonID string and a Status integer. Every method that touches
 * the database runs its SQL inside ExecuteCommandSync and wraps it in an empty catch, so failures
 * come back as None, an empty list or false. Writes go through InsertOrUpdateMathForPerson or the
 * two delete methods. When IsJournalAllowed is true, these first collect the affected row IDs and
 * then add one journal operation per row. Reads never touch the journal.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteFamilySearchHintProvider : SQLiteDataObjectProvider, IFamilySearchHintProvider
    {
        public SQLiteFamilySearchHintProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
        }

        /// <summary>
        /// TableName is concatenated into every SQL string below, so changing it retargets every
        /// query in the class at once.
        /// </summary>
        public override string        TableName       => "FamilySearchMatches";

        /// <summary>
        /// Supplies per-column defaults to the base provider: a zero PersonID, an empty FSPersonID,
        /// and Ignored as the Status.
        /// </summary>
        protected override IDictionary<string, object> DefaultValues()
        {
            var defaultValues = new Dictionary<string, object> { { "PersonID", 0 }, { "FSPersonID", "" }, { "Status", (int)SearchServiceMatchStatusType.Ignored } };
            return defaultValues;
        }

        /// <summary>
        /// Returns None in four cases: no row for the pair, a NULL Status, a null connection, or
        /// any exception. A caller therefore cannot tell a missing match from a failed read.
        /// </summary>
        public SearchServiceMatchStatusType StatusForMatch(string matchID, long personID)
        {
            SearchServiceMatchStatusType result = SearchServiceMatchStatusType.None;

            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    // The ? placeholders are positional and bind in the order parameters are
                    // added, so personID must be added before matchID. With no ORDER BY, LIMIT 1
                    // picks an unspecified row if the pair is duplicated.
                    string sql = "SELECT Status FROM " + TableName + " m WHERE m.PersonID=? AND m.FSPersonID=? LIMIT 1";
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        command.Parameters.Add(new SQLiteParameter { Value = matchID });
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // Only the first row is read, so a second duplicate row for the pair
                            // is never seen.
                            if (reader != null && reader.HasRows && reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    // The stored integer is cast straight to the enum, so a value
                                    // with no named member still comes back as that raw number.
                                    result = (SearchServiceMatchStatusType)reader.GetInt32(0);
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception) { }

            return result;
        }

        /// <summary>
        /// Collects the FSPersonIDs this person has ignored. The Status filter is inlined as an
        /// integer literal, so personID is the only bound parameter. Rows with a NULL FSPersonID
        /// are skipped, and the list is empty when nothing matches or an error occurs.
        /// </summary>
        public List<string> GetIgnoreListForPerson(long personID)
        {
            var results = new List<string>();

            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    string sql = "SELECT FSPersonID FROM " + TableName + " m WHERE m.PersonID=? AND m.Status=" + ((int)SearchServiceMatchStatusType.Ignored);
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader != null && reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    if (!reader.IsDBNull(0))
                                    {
                                        results.Add(reader.GetString(0));
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception) { }

            return results;
        }

        /// <summary>
        /// Same query shape as the ignore list but filtered on the Accepted status. The returned
        /// list is built in place and is still empty if the callback returns early on a null
        /// connection.
        /// </summary>
        public List<string> GetAcceptedListForPerson(long personID)
        {
            var results = new List<string>();

            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    string sql = "SELECT FSPersonID FROM " + TableName + " m WHERE m.PersonID=? AND m.Status=" + ((int)SearchServiceMatchStatusType.Accepted);
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader != null && reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    if (!reader.IsDBNull(0))
                                    {
                                        results.Add(reader.GetString(0));
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception) { }

            return results;
        }

        /// <summary>
        /// Returns every FSPersonID stored for the person, whatever its status. A pair stored twice
        /// appears twice, because nothing deduplicates.
        /// </summary>
        public List<string> GetAllMatchesForPerson(long personID)
        {
            var results = new List<string>();

            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    string sql = "SELECT FSPersonID FROM " + TableName + " m WHERE m.PersonID=?";
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader != null && reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    if (!reader.IsDBNull(0))
                                    {
                                        results.Add(reader.GetString(0));
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception) { }

            return results;
        }

        /// <summary>
        /// Performs an upsert in two steps: it counts rows for the (personID, matchID) pair, then
        /// either updates all of them or inserts a new one. The result is set to true once the
        /// write statement has run, and stays false on a null connection or an exception thrown
        /// before that point.
        /// </summary>
        private bool InsertOrUpdateMathForPerson(string matchID, long personID, int status)
        {
            bool result = false;

            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    bool exists = false;
                    string sql = "SELECT COUNT() FROM " + TableName + " m WHERE m.PersonID=? AND m.FSPersonID=?";
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        command.Parameters.Add(new SQLiteParameter { Value = matchID });
                        var r = command.ExecuteScalar();
                        if (r != null && !DBNull.Value.Equals(r))
                        {
                            // Any count above zero chooses the update branch. For example, a count
                            // of 2 for one pair sends both rows through the UPDATE below.
                            exists = r.ToInt64() > 0;
                        }
                    }
                    if (exists)
                    { // Update
                        // The UPDATE statement reports no row IDs, so the matching IDs are looked
                        // up first with the same pair filter. Each changed row can then be
                        // journaled by its ID.
                        IList<long> journalUpdateRes = null;
                        if (IsJournalAllowed())
                        {
                            journalUpdateRes = GetIdOfObjectsByFilter("PersonID = ? AND FSPersonID = ?", true, new object[] { personID, matchID });
                        }

                        // Only Status changes, so the pair still identifies the same rows after
                        // the update.
                        sql = "UPDATE " + TableName + " SET Status=? WHERE PersonID=? AND FSPersonID=?";
                        using (var command = conn.CreateCommand())
                        {
                            command.CommandText = sql;
                            command.Parameters.Add(new SQLiteParameter { Value = status });
                            command.Parameters.Add(new SQLiteParameter { Value = personID });
                            command.Parameters.Add(new SQLiteParameter { Value = matchID });
                            command.ExecuteNonQuery();
                            result = true;
                        }
                        if (IsJournalAllowed() && journalUpdateRes != null)
                        {
                            // Update journal entries carry only the changed Status column, not the
                            // whole row.
                            var updDict = new Dictionary<string, object> { { "Status", status } };
                            foreach (var id in journalUpdateRes)
                            {
                                AddOperationToJournal(DF.DataObjectProvider.Journal.OperationType.Update, id, updDict);
                            }
                        }
                    }
                    else
                    { // Insert
                        using (var command = conn.CreateCommand())
                        {
                            // When journaling is on, a second statement is appended to the same
                            // command text. ExecuteScalar then yields the new row's ID from
                            // last_insert_rowid. Without journaling, the scalar is not used.
                            string sqlInsert = "INSERT INTO " + TableName + " (PersonID, FSPersonID, Status) VALUES (?, ?, ?);";
                            bool journalAllowed = IsJournalAllowed();
                            if (journalAllowed)
                            {
                                sqlInsert += "select last_insert_rowid();";
                            }
                            command.CommandText = sqlInsert;
                            command.Parameters.Add(new SQLiteParameter { Value = personID });
                            command.Parameters.Add(new SQLiteParameter { Value = matchID });
                            command.Parameters.Add(new SQLiteParameter { Value = status });

                            var id = command.ExecuteScalar();

                            result = true;
                            if (journalAllowed)
                            {
                                // A missing row ID throws inside the callback. The outer catch
                                // absorbs it, so no journal entry is written for that insert.
                                if (id == null || DBNull.Value.Equals(id))
                                {
                                    throw new SQLiteException("Couldn't insert row in table: " + TableName);
                                }
                                var rowid = id.ToInt64();

                                // Insert journal entries carry the full row, including the new ID,
                                // so the row can be recreated from the journal.
                                var insertDict = new Dictionary<string, object> { { "ID", rowid }, { "PersonID", personID }, { "FSPersonID", matchID }, { "Status", status } };
                                AddOperationToJournal(DF.DataObjectProvider.Journal.OperationType.Insert, rowid, insertDict);
                            }
                        }
                    }
                });
            }
            catch (Exception) { }

            return result;
        }

        /// <summary>
        /// Records the match as Accepted, inserting a row or overwriting the status of an existing
        /// one.
        /// </summary>
        public bool AcceptMatchForPerson(string matchID, long personID)
        {
            return InsertOrUpdateMathForPerson(matchID, personID, (int)SearchServiceMatchStatusType.Accepted);
        }

        /// <summary>
        /// Records the match as Ignored through the same upsert. That entry then appears in
        /// GetIgnoreListForPerson.
        /// </summary>
        public bool IgnoreMatchForPerson(string matchID, long personID)
        {
            return InsertOrUpdateMathForPerson(matchID, personID, (int)SearchServiceMatchStatusType.Ignored);
        }

        /// <summary>
        /// Deletes every row for one (personID, matchID) pair. No result is returned, and errors
        /// are silently swallowed.
        /// </summary>
        public void RemoveMatchForPerson(string matchID, long personID)
        {
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    string sql = "DELETE FROM " + TableName + " WHERE PersonID=? AND FSPersonID=?";

                    // The IDs must be fetched before the DELETE runs, because afterwards the rows
                    // no longer exist to be found.
                    IList<long> journalDeleteRes = null;
                    if (IsJournalAllowed())
                    {
                        journalDeleteRes = GetIdOfObjectsByFilter("PersonID = ? AND FSPersonID = ?", true, new object[] { personID, matchID });
                    }

                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        command.Parameters.Add(new SQLiteParameter { Value = matchID });
                        command.ExecuteNonQuery();
                    }

                    // One Delete journal operation is written per removed row ID, with no column
                    // data attached.
                    if (IsJournalAllowed() && journalDeleteRes != null)
                    {
                        foreach (var id in journalDeleteRes)
                        {
                            AddOperationToJournal(DF.DataObjectProvider.Journal.OperationType.Delete, id);
                        }
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes all match rows for the person, whatever their status. Unlike the other methods,
        /// personID is an int here.
        /// </summary>
        public void RemoveMatchesForPerson(int personID)
        {
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    string sql = "DELETE FROM " + TableName + " WHERE PersonID=?";

                    IList<long> journalDeleteRes = null;
                    if (IsJournalAllowed())
                    {
                        // Uses the same before-delete ID lookup as RemoveMatchForPerson, filtered
                        // on PersonID alone.
                        journalDeleteRes = GetIdOfObjectsByFilter("PersonID = ? ", true, new object[] { personID });
                    }

                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        command.ExecuteNonQuery();
                    }

                    // If the ID lookup ran but found nothing, the loop simply adds no journal
                    // entries.
                    if (IsJournalAllowed() && journalDeleteRes != null)
                    {
                        foreach (var id in journalDeleteRes)
                        {
                            AddOperationToJournal(DF.DataObjectProvider.Journal.OperationType.Delete, id);
                        }
                    }
                });
            }
            catch (Exception) { }
        }
    }
}
