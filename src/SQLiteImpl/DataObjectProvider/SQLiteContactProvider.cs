/*
 * Keeps the Contact table: it creates that table and its companion detail table on construction,
 * bulk-updates invitation status for all rows or for rows matched by email or source, and reads
 * invitation sources, guest groupings, person IDs and counts. Every public operation runs its SQL
 * inside a callback passed to ExecuteCommandSync and does nothing if the connection it receives is
 * null. The update methods follow a fixed order. When journalling is allowed they first read the
 * IDs of the rows they will change, using the same filter, then run the UPDATE, then add one
 * Update journal entry per ID with the changed column values. Queries that join to the detail
 * table build their SQL from ContactDetail's alias and column names.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Models;
using FTM.Data.DF.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using Resources = FTM.Data.DF.Properties.Resources;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Result collections are created outside the ExecuteCommandSync callback and filled inside it,
    /// so a null connection returns an empty result, zero or false rather than failing.
    /// </summary>
    internal class SQLiteContactProvider : SQLiteDataObjectProvider, IContactProvider
    {
        /// <summary>
        /// Static so the static CreateTable and other code can name the table without an instance;
        /// TableName returns this same value.
        /// </summary>
        public static readonly string sTableName = "Contact";

        public override string TableName
        {
            get
            {
                return sTableName;
            }
        }

        public SQLiteContactProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            // Runs before any other method can be called, so the rest of the class may assume both
            // the Contact and detail tables exist.
            EnsureCreated();
        }

        /// <summary>
        /// Runs the create script from resources only when the table is absent, so calling it on an
        /// existing database leaves the data untouched; a null connection is ignored.
        /// </summary>
        internal static void CreateTable(SQLiteConnection conn)
        {
            if (conn == null)
                return;

            if(!SQLiteHelpers.IsTableExist(conn, sTableName,false))
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = Resources.Contact_CreateTable;
                    command.ExecuteNonQuery();
                }
            }
        }

        private void EnsureCreated()
        {
            // Skips the command entirely when both tables are present. Otherwise both create
            // methods run, and each checks its own table, so only a missing one is created.
            if(IsTableExists() && IsTableExists(SQLiteContactDetailProvider.sTableName))
            {
                return;
            }

            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                CreateTable(conn);

                SQLiteContactDetailProvider.CreateTable(conn);
            });
        }

        public void StopSharingAll()
        {
            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                // Stays null when journalling is off, which also keeps the journal loop below from
                // running.
                IList<long> objIds = null;

                // IDs are read before the UPDATE because the journal needs one entry for every row
                // the update touches, and here that is every row in the table.
                if (IsJournalAllowed())
                    objIds = GetObjectIDsByQuery($"SELECT ID FROM {TableName}");

                // No WHERE clause: every contact goes back to NotInvited, and the author and both
                // dates are cleared.
                var query = new StringBuilder($"UPDATE {TableName} SET Status = {(int)ContactInformationStatus.NotInvited}, AuthorID = NULL, AcceptedModifyDate = NULL, DocViewedDate = NULL");
                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    cacheSlot.Object.ExecuteScalar();
                }

                if (IsJournalAllowed() && objIds != null)
                {
                    // The journal payload repeats the SET list column by column, so a column added
                    // to the UPDATE must also be added here. One dictionary instance is shared by
                    // every journal entry.
                    var value = new Dictionary<string, object>()
                    {
                        { "Status", (int)ContactInformationStatus.NotInvited },
                        { "AuthorID", null },
                        { "AcceptedModifyDate", null },
                        { "DocViewedDate", null }
                    };

                    foreach (var id in objIds)
                    {
                        AddOperationToJournal(Journal.OperationType.Update, id, value);
                    }
                }
            });
        }

        public void StopSharingForEmail(string email)
        {
            // A null or empty email returns before any command runs.
            if(string.IsNullOrEmpty(email))
            {
                return;
            }

            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                // Both sides are lower-cased, so the match ignores case, and single quotes are
                // doubled for the literal; an input A'B becomes the literal 'a''b'.
                var condition = "lower(InvitationSource) = '" + email.ToLowerInvariant().Replace("'", "''") + "'";
                IList<long> objIds = null;

                // Uses the same condition string as the UPDATE, so the journalled IDs are the rows
                // the UPDATE changes.
                if (IsJournalAllowed())
                    objIds = GetObjectIDsByQuery($"SELECT ID FROM {TableName} WHERE {condition}");

                var query = new StringBuilder($"UPDATE {TableName} SET Status = {(int)ContactInformationStatus.NotInvited}, AuthorID = NULL, AcceptedModifyDate = NULL, DocViewedDate = NULL WHERE {condition}");
                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    cacheSlot.Object.ExecuteScalar();
                }

                if (IsJournalAllowed() && objIds != null)
                {
                    var value = new Dictionary<string, object>()
                    {
                        { "Status", (int)ContactInformationStatus.NotInvited },
                        { "AuthorID", null },
                        { "AcceptedModifyDate", null },
                        { "DocViewedDate", null }
                    };

                    foreach (var id in objIds)
                    {
                        AddOperationToJournal(Journal.OperationType.Update, id, value);
                    }
                }
            });
        }

        /// <summary>
        /// Sets Status on every row whose InvitationSource is in the list, and also sets
        /// InvitationSourceType when emailType has a value. A null or empty list returns without
        /// running any SQL.
        /// </summary>
        public void SetInvitedStatusForEmails(IEnumerable<string> invitationSources, int status, int? emailType)
        {
            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                if (invitationSources== null || !invitationSources.Any())
                    return;

                // Builds a comma-separated list of quoted literals; the sources a and b'c give
                // 'a','b''c'.
                var idList = new StringBuilder();
                foreach(var source in invitationSources)
                {
                    if (idList.Length > 0)
                    {
                        idList.Append(",");
                    }
                    // A null source is written as an empty entry. Embedded single quotes are
                    // doubled (double-quoted text would be read as a column name).
                    idList.Append("'" + (source ?? string.Empty).Replace("'", "''") + "'");
                }

                var filter = $"WHERE {Tables.Contact.InvitationSource} IN ({idList})";
                IList<long> objIds = null;

                // The ID query uses the same filter as the UPDATE, so the journal covers exactly
                // the updated rows.
                if (IsJournalAllowed())
                    objIds = GetObjectIDsByQuery($"SELECT ID FROM {TableName} {filter}");
                
                // The string starts with a comma so that it adds a second assignment to the SET
                // list; with status 2 and emailType 1 the statement reads SET Status = 2
                // ,InvitationSourceType = 1 WHERE followed by the filter.
                string typeStr = String.Empty;
                if (emailType != null)
                {
                    typeStr = $",{Tables.Contact.InvitationSourceType} = {emailType} ";
                }

                var query = new StringBuilder($"UPDATE {TableName} " +
                    $"SET {Tables.Contact.Status} = {status} {typeStr}" + filter); 
                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    cacheSlot.Object.ExecuteScalar();
                }

                if (IsJournalAllowed() && objIds != null)
                {
                    var value = new Dictionary<string, object>()
                    {
                        { "Status", status }
                    };

                    // The type is journalled only when the UPDATE actually set it, which keeps the
                    // entry in step with the SQL.
                    if (emailType != null)
                        value.Add("InvitationSourceType", emailType);

                    foreach (var id in objIds)
                    {
                        AddOperationToJournal(Journal.OperationType.Update, id, value);
                    }
                }
            });
        }

        /// <summary>
        /// Returns a (source, status) pair for each row with a non-null source, optionally limited
        /// to one source type. Sources are not deduplicated, so a source on several rows appears
        /// several times.
        /// </summary>
        public IEnumerable<(string InvitationSource, int status)> GetInvitationSources(int? sourceType)
        {
            List<(string, int)> invitationSources = new List<(string, int)>();
            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;
                
                var query = new StringBuilder($"SELECT {Tables.Contact.InvitationSource}, {Tables.Contact.Status} " +
                    $"FROM {TableName} WHERE {Tables.Contact.InvitationSource} IS NOT NULL");

                if (sourceType != null)
                    query.Append(String.Format(" AND {0} = {1}", Tables.Contact.InvitationSourceType, sourceType.Value));

                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    using (var reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                string res = (!reader.IsDBNull(0) ? reader.GetString(0) : string.Empty);
                                // SQL NULL is already excluded by the query; this also drops rows
                                // whose source is an empty string.
                                if (!string.IsNullOrEmpty(res))
                                {
                                    var status = reader.GetValue(1).ToInt32();
                                    var tuple = (res, status);
                                    invitationSources.Add(tuple);
                                }
                            }
                        }
                    }
                }
            });
            return invitationSources;
        }
        /// <summary>
        /// Maps each non-empty GuestID to the Contact IDs that carry it, optionally only for one
        /// status; rows (g1,5), (g1,7) and (g2,9) give g1 mapped to [5,7] and g2 to [9].
        /// </summary>
        public IDictionary<string, IList<long>> GetGroupsAndIDs(int? status)
        {
            Dictionary<string, IList<long>> groupsAndIds = new Dictionary<string, IList<long>>();

            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                var query = new StringBuilder($"SELECT {Tables.Contact.GuestID}, ID " +
                    $"FROM {TableName}");

                if (status != null)
                    query.Append(String.Format(" WHERE {0} = {1}", Tables.Contact.Status, status.Value));
                
                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    using (var reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                string res = (!reader.IsDBNull(0) ? reader.GetString(0) : string.Empty);
                                if (!string.IsNullOrEmpty(res))
                                {
                                    var id = reader.GetValue(1).ToInt64();
                                    IList<long> ids;
                                    // The first row for a guest creates its list; later rows for
                                    // that guest append to it, in reader order.
                                    if(groupsAndIds.TryGetValue(res, out ids) == false)
                                    {
                                        ids = new List<long>();
                                        groupsAndIds.Add(res,ids);
                                    }
                                    ids.Add(id);
                                }
                            }
                        }
                    }
                }
            });

            return groupsAndIds;
        }
        /// <summary>
        /// Returns each PersonID once, taken from detail rows that at least one Contact row points
        /// to.
        /// </summary>
        public IEnumerable<long> GetPersonIDs()
        {
            List<long> personIDs = new List<long>();

            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;

                // IFNULL with a default of 0 followed by > 0 drops detail rows whose PersonID is
                // null, zero or negative.
                var query = $"SELECT DISTINCT cd.{ContactDetail.PersonIDName} FROM {TableName} c JOIN {SQLiteContactDetailProvider.sTableName} {ContactDetail.TableAlias} ON c.{Tables.Contact.ContactDetailID} = {ContactDetail.TableAlias}.ID WHERE IFNULL({ContactDetail.TableAlias}.{ContactDetail.PersonIDName},0) > 0";

                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    using (var reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                personIDs.Add(reader.GetValue(0).ToInt64());
                            }
                        }
                    }
                }
            });

            return personIDs;
        }
        /// <summary>
        /// Returns the distinct non-empty sources of Contact rows whose detail row has the given
        /// GuestID. A null or empty guestId returns an empty set without running a query.
        /// </summary>
        public ICollection<string> GetInvitationSourcesByGroupAndStatus(string guestId, int? status, int? sourceType)
        {
            ICollection<string> invitationSources = new HashSet<string>();
            if (string.IsNullOrEmpty(guestId))
            {
                return invitationSources;
            }

            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                // The guest ID is embedded as a quoted literal with single quotes doubled; the
                // optional type and status filters are then ANDed onto this condition.
                var query = new StringBuilder($"SELECT c.{Tables.Contact.InvitationSource} FROM {TableName} c " +
                    $"JOIN {SQLiteContactDetailProvider.sTableName} {ContactDetail.TableAlias} ON c.{Tables.Contact.ContactDetailID} = {ContactDetail.TableAlias}.ID WHERE {ContactDetail.TableAlias}.{ContactDetail.GuestIDName} = '" + guestId.Replace("'", "''") + "'");

                if (sourceType != null)
                    query.Append(String.Format(" AND {0} = {1}", Tables.Contact.InvitationSourceType, sourceType.Value));

                if (status != null)
                    query.Append(String.Format(" AND {0} = {1}", Tables.Contact.Status, status.Value));

                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    using (var reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                string res = (!reader.IsDBNull(0) ? reader.GetString(0) : string.Empty);
                                if (!string.IsNullOrEmpty(res) && !invitationSources.Contains(res))
                                {
                                    invitationSources.Add(res);
                                }
                            }
                        }
                    }
                }
            });
            return invitationSources;
        }
        /// <summary>
        /// Counts guests, not contacts: a guest with three Invited contacts adds one to the result.
        /// A NULL scalar becomes 0.
        /// </summary>
        public long InvitedGuestCount()
        {
            long res = 0;
            int status = (int)ContactInformationStatus.Invited;
            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;
                
                var query = new StringBuilder($"SELECT COUNT(DISTINCT cd.{ContactDetail.GuestIDName}) " +
                    $"FROM  {TableName} c JOIN {SQLiteContactDetailProvider.sTableName} {ContactDetail.TableAlias} ON c.{Tables.Contact.ContactDetailID} = {ContactDetail.TableAlias}.ID " +
                    $"WHERE c.{Tables.Contact.Status} = {status} ");

                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    res = cacheSlot.Object.ExecuteScalar().FromDbToNInt64() ?? 0;
                }
            });
            return res;
        }
        /// <summary>
        /// Counts distinct guests with at least one contact whose status is not Invited. A guest
        /// with one Invited and one other contact is counted here and also in InvitedGuestCount. In
        /// SQL a NULL status fails the &lt;&gt; test, so such rows are not counted.
        /// </summary>
        public long InvitationNotSentCount()
        {
            long res = 0;
            int status = (int)ContactInformationStatus.Invited;
            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                var query = new StringBuilder($"SELECT Count(DISTINCT cd.{ContactDetail.GuestIDName}) FROM {TableName} c JOIN {SQLiteContactDetailProvider.sTableName} {ContactDetail.TableAlias} ON c.{Tables.Contact.ContactDetailID} = {ContactDetail.TableAlias}.ID " +
                    $"WHERE c.{Tables.Contact.Status} <> {status} ");

                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    res = cacheSlot.Object.ExecuteScalar().FromDbToNInt64() ?? 0;
                }
            });
            return res;
        }

        /// <summary>
        /// Reads only the detail table and keys each row by the concatenation of its name parts,
        /// birth date, sex, provider and provider ID. The value is that row's ID and GuestID.
        /// </summary>
        public Dictionary<string, (long, string)> GetGuestsGroupsDict()
        {
            var res = new Dictionary<string, (long, string)>();

            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                // Sex and Provider are concatenated without IFNULL. If either is NULL, SQLite
                // makes the whole expression NULL, it reads back as an empty string, and the row
                // is skipped below.
                var query = new StringBuilder($"SELECT {ContactDetail.GuestIDName}, ID, IfNULL(FamilyName,'') || IfNULL(GivenName,'') || IfNULL(NameSuffix,'') || IfNULL(BirthDate,'') || Sex || Provider || IfNULL(ProviderID, '') " +
                    $"FROM {SQLiteContactDetailProvider.sTableName}  ORDER BY {ContactDetail.GuestIDName}");

                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    using (var reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                string guestId = reader.GetValue(0)?.ToString();
                                long id = reader.GetValue(1).ToInt64();
                                string guestGroup = reader.GetValue(2)?.ToString();

                                // The first row for a key wins. Because rows arrive ordered by
                                // GuestID, the entry kept for a key holds the lowest-sorting
                                // GuestID among its rows.
                                if (!string.IsNullOrEmpty(guestGroup) && !string.IsNullOrEmpty(guestId) && !res.TryGetValue(guestGroup, out _))
                                {
                                    res.Add(guestGroup, (id, guestId));
                                }
                            }
                        }
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Returns true as soon as one row's InvitationSource equals source, ignoring case. source
        /// must be non-null because ToLowerInvariant is called on it.
        /// </summary>
        public bool ContainsInvitationSource(string source)
        {
            var res = false;
            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                var query = new StringBuilder($"SELECT ID FROM {TableName} " +
                    $" WHERE lower(InvitationSource) = '" + source.ToLowerInvariant().Replace("'", "''") + "' LIMIT 1");

                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    using (var reader = cacheSlot.Object.ExecuteReader())
                    {
                        // LIMIT 1 means at most one row is read, so HasRows alone gives the
                        // answer.
                        res = reader.HasRows;
                    }
                }
            });

            return res;
        }
        /// <summary>
        /// Returns the distinct non-empty sources of rows that are both hidden and Invited,
        /// optionally limited to one source type.
        /// </summary>
        public ICollection<string> GetHiddenInvitedGuestsSources(int? sourceType)
        {
            ICollection<string> invitationSources = new HashSet<string>();
            ExecuteCommandSync((conn) => 
            {
                if (conn == null)
                    return;

                // Hidden is used directly as a condition, so any row where it is non-zero and not
                // NULL passes the filter.
                var query = new StringBuilder($"SELECT {Tables.Contact.InvitationSource} FROM {TableName} " +
                    $"WHERE {Tables.Contact.Hidden} AND {Tables.Contact.Status} = {(int)ContactInformationStatus.Invited}");

                if (sourceType != null)
                    query.Append(String.Format(" AND {0} = {1}", Tables.Contact.InvitationSourceType, sourceType.Value));

                using (var cacheSlot = this.GetSQLiteCommand(query.ToString()))
                {
                    using (var reader = cacheSlot.Object.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                string res = (!reader.IsDBNull(0) ? reader.GetString(0) : string.Empty);
                                if (!string.IsNullOrEmpty(res) && !invitationSources.Contains(res))
                                {
                                    invitationSources.Add(res);
                                }
                            }
                        }
                    }
                }
            });
            return invitationSources;
        }
    }
}
