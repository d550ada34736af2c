/*
 * Stores per-person match decisions in a SQLite table: the ID column holds the local person ID,
 * FMP_PersonID holds the external match ID, and Status 1 means ignored while 2 means accepted. The
 * constructor creates the table and its indexes if they are missing. Each query or write runs one
 * command with positional parameters through ExecuteCommandSync. Accepting and ignoring both go
 * through one private method that counts existing rows and then updates or inserts. Each database
 * call sits inside a catch-all, so a failure shows up only as the default result: None, an empty
 * list, or false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteFindMyPastHintProvider : SQLiteDataObjectProvider, IFindMyPastHintProvider
    {
        /// <summary>
        /// Runs the schema setup synchronously on construction. The IF NOT EXISTS clauses make
        /// repeated construction harmless, and any exception is swallowed, so the provider is still
        /// created even if setup fails.
        /// </summary>
        public SQLiteFindMyPastHintProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    using var command = conn.CreateCommand();
                    // Define schema
                    command.CommandText = $"CREATE TABLE IF NOT EXISTS {TableName} (ID integer, FMP_PersonID TEXT, Status integer DEFAULT 1);";
                    command.ExecuteNonQuery();
                    // The single-column index serves the per-person lookups that filter only on
                    // ID. The compound index below serves the lookups, upserts and deletes that
                    // filter on both ID and FMP_PersonID.
                    command.CommandText = $"CREATE INDEX IF NOT EXISTS {TableName}KeyIndex ON {TableName} (ID);";
                    command.ExecuteNonQuery();
                    command.CommandText = $"CREATE INDEX IF NOT EXISTS {TableName}CompoundIndex ON {TableName} (ID, FMP_PersonID);";
                    command.ExecuteNonQuery();
                });
            }
            catch (Exception e)
            {
            }
        }

        public override string TableName => "FindMyPastMatches";

        /// <summary>
        /// Column defaults for a new row are ID 0, an empty match ID and Status 1, which is the
        /// same value the ignore list filters on.
        /// </summary>
        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
                       {
                           { "ID", 0 },
                           { "FMP_PersonID", "" },
                           { "Status", 1 },
                       };
        }

        #region implementation of ISearcheServiceHint

        /// <summary>
        /// Returns the stored status for one person/match pair. It returns None when there is no
        /// row, the status is NULL, the connection is null, or the query throws.
        /// </summary>
        public SearchServiceMatchStatusType StatusForMatch(string matchID, long personID)
        {
            var result = SearchServiceMatchStatusType.None;
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    var commandText = $"SELECT Status FROM {TableName} m WHERE m.ID=? AND m.FMP_PersonID=? LIMIT 1";
                    using var command = conn.CreateCommand();
                    command.CommandText = commandText;
                    // The parameters are positional, so personID must be added first to bind to
                    // m.ID, and matchID second to bind to m.FMP_PersonID.
                    command.Parameters.Add(new SQLiteParameter { Value = personID });
                    command.Parameters.Add(new SQLiteParameter { Value = matchID });
                    using var reader = command.ExecuteReader();
                    if ((reader != null) && reader.HasRows &&
                        reader.Read() && !reader.IsDBNull(0)) {
                        // The raw integer is cast straight to the enum without a range check, so a
                        // stored 2 becomes whichever member has the value 2.
                        result = (SearchServiceMatchStatusType)reader.GetInt32(0);
                    }
                });
            }
            catch (Exception e) {
            }

            return result;
        }

        /// <summary>
        /// Lists the match IDs that have Status 1 for the person, which is the value
        /// IgnoreMatchForPerson writes.
        /// </summary>
        public List<string> GetIgnoreListForPerson(long personID)
        {
            var result = new List<string>();
            try { 
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    var commandText = $"SELECT FMP_PersonID FROM {TableName} m WHERE m.ID=? AND m.Status=1";
                    using var command = conn.CreateCommand();
                    command.CommandText = commandText;
                    command.Parameters.Add(new SQLiteParameter { Value = personID });
                    using var reader = command.ExecuteReader();
                    // NULL match IDs are skipped, so the list can be shorter than the number of
                    // matching rows.
                    if (reader != null && reader.HasRows) {
                        while (reader.Read()) {
                            if (!reader.IsDBNull(0)) {
                                result.Add(reader.GetString(0));
                            }
                        }
                    }
                });
            }
            catch (Exception e) {
            }

            return result;
        }

        /// <summary>
        /// Works like the ignore list but filters on Status 2, which is the value
        /// AcceptMatchForPerson writes.
        /// </summary>
        public List<string> GetAcceptedListForPerson(long personID)
        {
            var result = new List<string>();
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    var commandText = $"SELECT FMP_PersonID FROM {TableName} m WHERE m.ID=? AND m.Status=2";
                    using var command = conn.CreateCommand();
                    command.CommandText = commandText;
                    command.Parameters.Add(new SQLiteParameter { Value = personID });
                    using var reader = command.ExecuteReader();
                    if (reader != null && reader.HasRows) {
                        while (reader.Read()) {
                            if (!reader.IsDBNull(0)) {
                                result.Add(reader.GetString(0));
                            }
                        }
                    }
                });
            }
            catch (Exception e) {
            }

            return result;
        }

        /// <summary>
        /// Returns every match ID stored for the person whatever its status. With no rows, a null
        /// connection or any error, it returns an empty list.
        /// </summary>
        public List<string> GetAllMatchesForPerson(long personID)
        {
            var result = new List<string>();
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    var commandText = $"SELECT FMP_PersonID FROM {TableName} m WHERE m.ID=?";
                    using var command = conn.CreateCommand();
                    command.CommandText = commandText;
                    command.Parameters.Add(new SQLiteParameter { Value = personID });
                    using var reader = command.ExecuteReader();
                    if (reader != null && reader.HasRows) {
                        while (reader.Read()) {
                            if (!reader.IsDBNull(0)) {
                                result.Add(reader.GetString(0));
                            }
                        }
                    }
                });
            }
            catch (Exception e) {
            }

            return result;
                
        }

        /// <summary>
        /// Upserts by first counting matching rows, then either updating Status on all of them or
        /// inserting one new row. It returns true once either write completes, and false if the
        /// connection is null or any step throws. Example: accepting match "abc" for person 7 with
        /// no existing row inserts (7, "abc", 2); a later ignore finds a count of 1 and sets Status
        /// to 1.
        /// </summary>
        private bool InsertOrUpdateMathForPerson(string matchID, long personID, int status) {
            var result = false;
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    var hasRecord = false;
                    var commandText = $"SELECT COUNT() FROM {TableName} m WHERE m.ID=? AND m.FMP_PersonID=?";
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = commandText;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        command.Parameters.Add(new SQLiteParameter { Value = matchID });
                        // ExecuteScalar can yield null or DBNull. Both are treated as no existing
                        // row, which leads to an insert.
                        var res = command.ExecuteScalar();
                        if ((res != null) && !DBNull.Value.Equals(res)) {
                            hasRecord = res.ToInt64() > 0;
                        }
                    }
                    if (hasRecord)
                    {
                        // The placeholders bind in order: status first for SET, then personID and
                        // matchID for the WHERE clause.
                        commandText = $"UPDATE {TableName} SET Status=? WHERE ID=? AND FMP_PersonID=?";
                        using var command = conn.CreateCommand();
                        command.CommandText = commandText;
                        command.Parameters.Add(new SQLiteParameter { Value = status });
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        command.Parameters.Add(new SQLiteParameter { Value = matchID });
                        command.ExecuteNonQuery();
                        result = true;
                    }
                    else
                    {
                        // The column order (ID, FMP_PersonID, Status) fixes the parameter order as
                        // personID, matchID, status.
                        commandText = $"INSERT INTO {TableName} (ID, FMP_PersonID, Status) VALUES (?, ?, ?)";
                        using var command = conn.CreateCommand();
                        command.CommandText = commandText;
                        command.Parameters.Add(new SQLiteParameter { Value = personID });
                        command.Parameters.Add(new SQLiteParameter { Value = matchID });
                        command.Parameters.Add(new SQLiteParameter { Value = status });
                        command.ExecuteNonQuery();
                        result = true;
                    }
                });
            }
            catch (Exception e) {
            }

            return result;
        }

        /// <summary>
        /// Accepted is stored as Status 2.
        /// </summary>
        public bool AcceptMatchForPerson(string matchID, long personID)
        {
            return InsertOrUpdateMathForPerson(matchID, personID, 2);
        }

        /// <summary>
        /// Ignored is stored as Status 1, the same value as the column default.
        /// </summary>
        public bool IgnoreMatchForPerson(string matchID, long personID)
        {
            return InsertOrUpdateMathForPerson(matchID, personID, 1);
        }

        /// <summary>
        /// Deletes every row for this person/match pair. Errors are swallowed, and nothing signals
        /// whether any row was removed.
        /// </summary>
        public void RemoveMatchForPerson(string matchID, long personID)
        {
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    var commandText = $"DELETE FROM {TableName} WHERE ID=? AND FMP_PersonID=?";
                    using var command = conn.CreateCommand();
                    command.CommandText = commandText;
                    command.Parameters.Add(new SQLiteParameter { Value = personID });
                    command.Parameters.Add(new SQLiteParameter { Value = matchID });
                    command.ExecuteNonQuery();
                });
            }
            catch (Exception e) {
            }
        }


        /// <summary>
        /// Deletes all match rows for the person, whatever their status.
        /// </summary>
        public void RemoveMatchesForPerson(int personID)
        {
            try
            {
                ExecuteCommandSync(conn =>
                {
                    if (conn == null) return;
                    var commandText = $"DELETE FROM {TableName} WHERE ID=?";
                    using var command = conn.CreateCommand();
                    command.CommandText = commandText;
                    command.Parameters.Add(new SQLiteParameter { Value = personID });
                    command.ExecuteNonQuery();
                });
            }
            catch (Exception e) {
            }
        }

        #endregion
    }
}
