/*
 * Maps a person's internal ID to the ID an external provider uses for that person, stored in the
 * PersonExternal table. Reads and deletes run through the base class's synchronous command
 * execution with cached, positionally bound commands. A lookup first writes pending changes so it
 * sees them, and Flush removes every mapping for one provider.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLitePersonExternalProvider : SQLiteDataObjectProvider, IPersonExternalProvider
    {
        public SQLitePersonExternalProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
        }

        public override string TableName
        {
            get
            {
                return "PersonExternal";
            }
        }

        /// <summary>
        /// Commits pending changes in the person provider, whose IDs fill the PersonID column here.
        /// </summary>
        protected override void CommitConstraints()
        {
            DatabaseManager.PersonProvider.Commit();
        }

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object> { { "PersonID", 0 }, { "ProviderID", 0 }, { "ExternalID", "" } };
        }

        public void Flush(long providerId)
        {
            ExecuteCommandSync(conn =>
            {
                // A null connection makes the call do nothing.
                if (conn == null)
                {
                    return;
                }

                using (var cacheSlot = GetSQLiteCommand("DELETE FROM " + TableName + " WHERE ProviderID = ?"))
                {
                    // The command comes from a cache and may still hold earlier parameters, so
                    // they are cleared before binding the single "?" value.
                    cacheSlot.Object.Parameters.Clear();
                    cacheSlot.Object.Parameters.Add(new System.Data.SQLite.SQLiteParameter { Value = providerId });
                    cacheSlot.Object.ExecuteNonQuery();
                }
            });
        }

        public string GetExternalId(int providerId, int internalId)
        {
            string externalId = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                {
                    return;
                }

                // Writes pending changes first so the query can see rows not yet committed.
                DoCommitIfRequired(conn);

                using (var cacheSlot = GetSQLiteCommand("SELECT ExternalID FROM " + TableName + " WHERE ProviderID = ? AND PersonID = ?"))
                {
                    cacheSlot.Object.Parameters.Clear();
                    cacheSlot.Object.Parameters.Add(new System.Data.SQLite.SQLiteParameter { Value = providerId });
                    // Parameters bind in order: the first "?" is ProviderID, the second is
                    // PersonID.
                    cacheSlot.Object.Parameters.Add(new System.Data.SQLite.SQLiteParameter { Value = internalId });

                    object result = cacheSlot.Object.ExecuteScalar();
                    // No matching row gives null and a NULL column gives DBNull; both leave
                    // externalId as null.
                    if (result != null && !DBNull.Value.Equals(result))
                    {
                        externalId = result.ToString();
                    }
                }
            });
            return externalId;
        }
    }
}
