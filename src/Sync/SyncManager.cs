using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.Properties;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.Sync;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.Sync
{
    /// <summary>
    /// Hands out the sync providers that map local records to online ids in the Sync_* tables.
    /// The tables are created on the first request of a provider, so a tree that never syncs has
    /// none of them.
    /// </summary>
    public class SyncManager : IDisposable
    {
        private readonly ISQLiteDatabaseQueue _dbQueue;
        private readonly object[] _providers;
        private volatile bool _tablesReady;

        internal SyncManager(ISQLiteDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
        {
            _dbQueue = dbQueue;
            _providers = new object[]
            {
                new SQLSyncPersonProvider(dbQueue, journalProvider),
                new SQLSyncFactProvider(dbQueue, journalProvider),
                new SQLSyncRelationshipProvider(dbQueue, journalProvider),
                new SQLSyncNoteProvider(dbQueue, journalProvider),
                new SQLSyncSourceProvider(dbQueue, journalProvider),
                new SQLSyncCitationProvider(dbQueue, journalProvider),
                new SQLSyncCitationReferenceProvider(dbQueue, journalProvider),
                new SQLSyncRepositoryProvider(dbQueue, journalProvider),
                new SQLSyncArtifactProvider(dbQueue, journalProvider),
                new SQLSyncArtifactReferenceProvider(dbQueue, journalProvider),
                new SQLSyncMediaProvider(dbQueue, journalProvider),
                new SQLSyncMediaTagProvider(dbQueue, journalProvider),
                new SQLSyncWeblinkProvider(dbQueue, journalProvider),
                new SQLSyncFactDeleteProvider(dbQueue, journalProvider),
                new SQLSyncSettingsProvider(dbQueue, journalProvider),
                new SQLSyncStateProvider(dbQueue, journalProvider),
            };
        }

        public ISyncPersonProvider PersonProvider => Get<ISyncPersonProvider>();
        public ISyncFactProvider FactProvider => Get<ISyncFactProvider>();
        public ISyncRelationshipProvider RelationshipProvider => Get<ISyncRelationshipProvider>();
        public ISyncNoteProvider NoteProvider => Get<ISyncNoteProvider>();
        public ISyncSourceProvider SourceProvider => Get<ISyncSourceProvider>();
        public ISyncCitationProvider CitationProvider => Get<ISyncCitationProvider>();
        public ISyncCitationReferenceProvider CitationReferenceProvider => Get<ISyncCitationReferenceProvider>();
        public ISyncRepositoryProvider RepositoryProvider => Get<ISyncRepositoryProvider>();
        public ISyncArtifactProvider ArtifactProvider => Get<ISyncArtifactProvider>();
        public ISyncArtifactReferenceProvider ArtifactReferenceProvider => Get<ISyncArtifactReferenceProvider>();
        public ISyncMediaProvider MediaProvider => Get<ISyncMediaProvider>();
        public ISyncMediaTagProvider MediaTagProvider => Get<ISyncMediaTagProvider>();
        public ISyncWeblinkProvider WeblinkProvider => Get<ISyncWeblinkProvider>();
        public ISyncFactDeleteProvider FactDeleteProvider => Get<ISyncFactDeleteProvider>();
        public ISyncSettingsProvider SettingsProvider => Get<ISyncSettingsProvider>();
        public ISyncStateProvider StateProvider => Get<ISyncStateProvider>();

        private T Get<T>()
        {
            CreateSyncTables();
            return _providers.OfType<T>().First();
        }

        /// <summary>
        /// Creates the Sync_* tables and their indexes if missing (the scripts use IF NOT EXISTS).
        /// </summary>
        private void CreateSyncTables()
        {
            if (_tablesReady)
                return;
            _dbQueue.ExecuteSync(conn =>
            {
                if (conn == null)
                    return;
                foreach (var script in new[] { Resources.Sync_CreateTables, Resources.Sync_Internal_Index })
                {
                    using (var cmd = new SQLiteCommand(script, conn))
                        cmd.ExecuteNonQuery();
                }
                _tablesReady = true;
            });
        }

        /// <summary>
        /// True when every sync table the journal knows (SyncTablesWithIdStrings) exists in the tree.
        /// </summary>
        public bool IsDatabaseSyncTablesExist()
        {
            bool result = false;
            _dbQueue.ExecuteSync(conn =>
            {
                if (conn == null)
                    return;
                var names = GetSyncTableNames(conn);
                result = SqLiteJournalProvider.SyncTablesWithIdStrings.All(t => names.Contains(t, StringComparer.OrdinalIgnoreCase));
            });
            return result;
        }

        /// <summary>
        /// hasSyncTables tells whether any Sync_* table exists. They can be skipped (e.g. when
        /// comparing trees) when the tree is not linked to an online tree, i.e. Sync_State has no
        /// main row; syncTables then lists them, otherwise it is null.
        /// </summary>
        public bool IsSyncTablesCanBeSkipped(SQLiteConnection conn, out IList<string> syncTables, out bool hasSyncTables)
        {
            syncTables = null;
            var names = GetSyncTableNames(conn);
            hasSyncTables = names.Count > 0;
            if (!hasSyncTables)
                return false;
            if (names.Contains(nameof(SyncTables.Sync_State), StringComparer.OrdinalIgnoreCase))
            {
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM Sync_State WHERE Id > 0", conn))
                {
                    if (cmd.ExecuteScalar().ToInt64() > 0)
                        return false;
                }
            }
            syncTables = names;
            return true;
        }

        private static List<string> GetSyncTableNames(SQLiteConnection conn)
        {
            return SQLiteHelpers.GetListOfTables(conn).Where(name => name.StartsWith("Sync_", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Drops the temporary indexes the providers may still hold.
        /// </summary>
        public void Dispose()
        {
            if (_dbQueue.IsDisposed)
                return;
            _dbQueue.ExecuteSync(conn =>
            {
                foreach (var d in _providers.OfType<ISQLDisposable>())
                    d.Dispose(conn);
            });
        }
    }
}
