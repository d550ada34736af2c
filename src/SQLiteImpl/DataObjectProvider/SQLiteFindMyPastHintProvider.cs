/*
 * Stores a person's FindMyPast match decisions in a table of three columns: the ID column holds
 * the personID argument, FMP_PersonID holds the matchID argument, and Status holds a status code.
 * The constructor creates the table and its indexes if they are missing, and every other public
 * method runs a single SQL statement through ExecuteCommandSync. Accept and Ignore share one write
 * path that updates the row for the pair if it exists and inserts one otherwise. Each method
 * catches and discards every exception, so a failure shows up only as a default return value:
 * None, an empty list or false.
 */
using FTM.Data.DF.DataObjectProvider;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteFindMyPastHintProvider : SQLiteDataObjectProvider, IFindMyPastHintProvider
    {
        /// <summary>
        /// Creates the table and two non-unique indexes: one on ID for the per-person queries and
        /// one on (ID, FMP_PersonID) for the pair lookups. Every statement uses IF NOT EXISTS, so
        /// the constructor can run against a database that already has them. Any failure is
        /// swallowed and the instance is still constructed.
        /// </summary>
        public SQLiteFindMyPastHintProvider(ISQLiteDatabaseManager databaseManager): base(databaseManager)
        {
            try
            {
                ExecuteCommandSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = "CREATE TABLE IF NOT EXISTS " + TableName + " (ID integer, FMP_PersonID TEXT, Status integer DEFAULT 1);";
                        s.ExecuteNonQuery();

                        s.CommandText = "CREATE INDEX IF NOT EXISTS " + TableName + "KeyIndex ON " + TableName + " (ID);";
                        s.ExecuteNonQuery();

                        s.CommandText = "CREATE INDEX IF NOT EXISTS " + TableName + "CompoundIndex ON " + TableName + " (ID, FMP_PersonID);";
                        s.ExecuteNonQuery();
                    }
                });
            }
            catch (Exception)
            { }
        }

        public override string TableName => "FindMyPastMatches";

        /// <summary>
        /// Match rows carry no sync version column.
        /// </summary>
        protected override bool HasSyncVersionColumn
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// These defaults set Status to the Ignored value, while the table's own column default is
        /// the literal 1.
        /// </summary>
        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>() { { "ID", 0 }, { "FMP_PersonID", "" }, { "Status", (int) SearchServiceMatchStatusType.Ignored } };
        }

        /// <summary>
        /// Returns the stored status for one (person, match) pair. The result stays None when no
        /// row exists, when Status is NULL, when there is no connection or when the query throws.
        /// </summary>
        public SearchServiceMatchStatusType StatusForMatch(string matchID, long personID)
        {
            SearchServiceMatchStatusType retval = SearchServiceMatchStatusType.None;

            try
            {
                ExecuteCommandSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    var sql = "SELECT Status FROM " + TableName + " m WHERE m.ID=? AND m.FMP_PersonID=? LIMIT 1";
                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = sql;
                        // Positional parameters bind in the order of the ? marks, so personID goes
                        // first for m.ID and matchID second for m.FMP_PersonID.
                        s.Parameters.Add(new SQLiteParameter() { Value = personID });
                        s.Parameters.Add(new SQLiteParameter() { Value = matchID });

                        using (var res = s.ExecuteReader())
                        {
                            if (res != null && res.HasRows && res.Read() && !res.IsDBNull(0))
                            {
                                // The integer is cast to the enum as it is, with no range check.
                                retval = (SearchServiceMatchStatusType) res.GetInt32(0);
                            }
                        }
                    }
                });
            }
            catch (Exception)
            { }

            return retval;
        }

        /// <summary>
        /// Lists the match IDs of this person whose Status is the literal 1. Rows with a NULL
        /// FMP_PersonID are skipped.
        /// </summary>
        public List<string> GetIgnoreListForPerson(long personID)
        {
            List<string> retval = new List<string>();

            try
            {
                ExecuteCommandSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    var sql = "SELECT FMP_PersonID FROM " + TableName + " m WHERE m.ID=? AND m.Status=1";
                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = sql;
                        s.Parameters.Add(new SQLiteParameter() { Value = personID });

                        using (var res = s.ExecuteReader())
                        {
                            if (res != null && res.HasRows)
                            {
                                while (res.Read())
                                {
                                    if (!res.IsDBNull(0))
                                    {
                                        retval.Add(res.GetString(0));
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception)
            { }

            return retval;
        }
        /// <summary>
        /// The same as GetIgnoreListForPerson, but it selects Status 2.
        /// </summary>
        public List<string> GetAcceptedListForPerson(long personID)
        {
            List<string> retval = new List<string>();

            try
            {
                ExecuteCommandSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    var sql = "SELECT FMP_PersonID FROM " + TableName + " m WHERE m.ID=? AND m.Status=2";
                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = sql;
                        s.Parameters.Add(new SQLiteParameter() { Value = personID });

                        using (var res = s.ExecuteReader())
                        {
                            if (res != null && res.HasRows)
                            {
                                while (res.Read())
                                {
                                    if (!res.IsDBNull(0))
                                    {
                                        retval.Add(res.GetString(0));
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception)
            { }

            return retval;
        }

        /// <summary>
        /// Lists the match IDs of this person for every status, including statuses other than 1 and
        /// 2.
        /// </summary>
        public List<string> GetAllMatchesForPerson(long personID)
        {
            List<string> retval = new List<string>();

            try
            {
                ExecuteCommandSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    var sql = "SELECT FMP_PersonID FROM " + TableName + " m WHERE m.ID=?";
                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = sql;
                        s.Parameters.Add(new SQLiteParameter() { Value = personID });

                        using (var res = s.ExecuteReader())
                        {
                            if (res != null && res.HasRows)
                            {
                                while (res.Read())
                                {
                                    if (!res.IsDBNull(0))
                                    {
                                        retval.Add(res.GetString(0));
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception)
            { }

            return retval;
        }

        /// <summary>
        /// Writes the status for a (person, match) pair. It first counts the rows for the pair,
        /// then either updates them or inserts a new one. For example, calling Accept and then
        /// Ignore for the same pair inserts one Accepted row and then finds a count of 1 and
        /// updates that row to Ignored. Writes made only through this method therefore keep one row
        /// per pair, although the table itself has no unique constraint. The method returns true
        /// once the write statement has run, and false when there is no connection or an exception
        /// was swallowed.
        /// </summary>
        private bool InsertOrUpdateMathForPerson(string matchID, long personID, int status)
        {
            bool retval = false;

            try
            {
                ExecuteCommandSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    var exists = false;

                    var sql = "SELECT COUNT() FROM " + TableName + " m WHERE m.ID=? AND m.FMP_PersonID=?";
                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = sql;
                        s.Parameters.Add(new SQLiteParameter() { Value = personID });
                        s.Parameters.Add(new SQLiteParameter() { Value = matchID });

                        var res = s.ExecuteScalar();
                        if (res != null && !DBNull.Value.Equals(res))
                        {
                            // Any count above zero means the row exists. If several rows share the
                            // pair, the UPDATE below changes all of them.
                            exists = Utils.IntegralUnboxing.ToInt64(res) > 0;
                        }
                    }

                    if (exists)
                    {
                        // update the record!
                        sql = "UPDATE " + TableName + " SET Status=? WHERE ID=? AND FMP_PersonID=?";

                        using (var s = conn.CreateCommand())
                        {
                            s.CommandText = sql;
                            // The parameters follow this statement's order of ? marks, with Status
                            // first. This differs from the INSERT below, so reordering either SQL
                            // text means reordering its Add calls.
                            s.Parameters.Add(new SQLiteParameter() { Value = status });
                            s.Parameters.Add(new SQLiteParameter() { Value = personID });
                            s.Parameters.Add(new SQLiteParameter() { Value = matchID });

                            s.ExecuteNonQuery();

                            retval = true;
                        }
                    }
                    else
                    {
                        // insert the record!
                        sql = "INSERT INTO " + TableName + " (ID, FMP_PersonID, Status) VALUES (?, ?, ?)";

                        using (var s = conn.CreateCommand())
                        {
                            s.CommandText = sql;
                            // For the INSERT the column order is ID, FMP_PersonID, Status, so
                            // personID, matchID and status are added in that order.
                            s.Parameters.Add(new SQLiteParameter() { Value = personID });
                            s.Parameters.Add(new SQLiteParameter() { Value = matchID });
                            s.Parameters.Add(new SQLiteParameter() { Value = status });

                            s.ExecuteNonQuery();

                            retval = true;
                        }
                    }
                });
            }
            catch (Exception)
            { }

            return retval;
        }

        public bool AcceptMatchForPerson(string matchID, long personID)
        {
            return InsertOrUpdateMathForPerson(matchID, personID, (int) SearchServiceMatchStatusType.Accepted);
        }

        public bool IgnoreMatchForPerson(string matchID, long personID)
        {
            return InsertOrUpdateMathForPerson(matchID, personID, (int) SearchServiceMatchStatusType.Ignored);
        }

        /// <summary>
        /// Deletes every row for the pair. Nothing is returned, and a failure is silent.
        /// </summary>
        public void RemoveMatchForPerson(string matchID, long personID)
        {
            try
            {
                ExecuteCommandSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    var sql = "DELETE FROM " + TableName + " WHERE ID=? AND FMP_PersonID=?";
                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = sql;
                        s.Parameters.Add(new SQLiteParameter() { Value = personID });
                        s.Parameters.Add(new SQLiteParameter() { Value = matchID });

                        s.ExecuteNonQuery();
                    }
                });
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Deletes all match rows for the person, whatever their status. Unlike the other methods,
        /// the person ID here is an int.
        /// </summary>
        public void RemoveMatchesForPerson(int personID)
        {
            try
            {
                ExecuteCommandSync((SQLiteConnection conn) =>
                {
                    if (conn == null)
                        return;

                    var sql = "DELETE FROM " + TableName + " WHERE ID=?";
                    using (var s = conn.CreateCommand())
                    {
                        s.CommandText = sql;
                        s.Parameters.Add(new SQLiteParameter() { Value = personID });

                        s.ExecuteNonQuery();
                    }
                });
            }
            catch (Exception)
            { }
        }
    }
}
