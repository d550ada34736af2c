using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.ChangeCommand;
using FTM.Data.DF.Sync;
using FTM.Shared;
using FTM.Shared.Logging;
using System;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// One manager exposes every table provider and database queue for a single tree, and it is
    /// disposed as an IExtDisposable.
    /// </summary>
    public interface ISQLiteDatabaseManager : IExtDisposable
    {
        /// <summary>
        /// Returns Journal Provider.
        /// </summary>
        ISQLiteJournalProvider JournalProvider { get; }

        /// <summary>
        /// Returns Database Queue.
        /// </summary>
        IDatabaseQueue DatabaseQueue { get; }
        /// <summary>
        /// There are three separate queues, main, long-operation and async-purpose, so pick the
        /// queue that matches the work.
        /// </summary>
        IDatabaseQueue LongOperationsDatabaseQueue { get; }
        IDatabaseQueue AsyncPurposeDatabaseQueue { get; }
        ICategoryLinkProvider CategoryLinkProvider { get; }
        ICategoryProvider CategoryProvider { get; }
        IMediaLinkProvider MediaLinkProvider { get; }
        ISourceProvider SourceProvider { get; }
        IMasterSourceProvider MasterSourceProvider { get; }
        IRepositoryProvider RepositoryProvider { get; }
        ISourceLinkProvider SourceLinkProvider { get; }
        IFactProvider FactProvider { get; }
        IRelationshipProvider RelationshipProvider { get; }
        IPersonProvider PersonProvider { get; }
        IPlaceProvider PlaceProvider { get; }
        IWebLinkProvider WebLinkProvider { get; }
        IFactTypeProvider FactTypeProvider { get; }
        IMediaFileProvider MediaFileProvider { get; }
        IMediaFileOriginalProvider MediaFileOriginalProvider { get; }
        IChildProvider ChildProvider { get; }
        ISQLiteSettingsProvider SettingsProvider { get; }

        /// <summary>
        /// This is exposed as the concrete SyncManager class, not as an interface.
        /// </summary>
        SyncManager SyncManager { get; }

        /// <summary>
        /// Dynamic filter Item Provider
        /// </summary>
        IDynamicFilterItemProvider DynamicFilterItemProvider { get; }

        IDynamicFilterProvider DynamicFilterProvider { get; }
        IDynamicFilterIdProvider DynamicFilterIdProvider { get; }

        /// <summary>
        /// This is separate from JournalProvider. Both extend IJournalProvider.
        /// </summary>
        ITreeVaultJournalProvider TreeVaultJournalProvider { get; }

        ISQLiteDeferredChangeCommandProvider ChangeCommandProvider { get; }

        IChangeMacroCommandProvider ChangeMacroCommandProvider { get; }

        /// <summary>
        /// This method is called after structural (non-data) changed happened in db
        /// </summary>
        void DatabaseSchemaChanged();

        IStickyNoteProvider StickyNoteProvider { get; }

        /// <summary>
        /// This is exposed here so callers can name the table without going through
        /// StickyNoteProvider.
        /// </summary>
        string StickyNotesTableName { get; }

        ISQLiteCloudMediaProvider CloudMediaProvider { get; }
    }

    /// <summary>
    /// The queue owns the SQLiteConnection and hands it to each action. ExecuteSync blocks, while
    /// ExecuteAsync returns a Task.
    /// </summary>
    public interface IDatabaseQueue : IDisposable
    {
        void ExecuteSync(Action<SQLiteConnection> action);
        System.Threading.Tasks.Task ExecuteAsync(Action<SQLiteConnection> action);
        int QueuedLength { get; }
        /// <summary>
        /// Pair every TemporaryCloseConnection with OpenTemporaryClosedConnection. The two events
        /// below report each step.
        /// </summary>
        void TemporaryCloseConnection();
        void OpenTemporaryClosedConnection();
        /// <summary>
        /// Returns an IDQTransaction that is scoped to this queue.
        /// </summary>
        Utils.IDQTransaction BeginTransaction();

        /// <summary>
        /// Event triggered when process temporary borrowed the connection from DB queue.
        /// </summary>
        event EventHandler ConnectionTemporaryClosed;

        /// <summary>
        /// Event triggered when process returns the connection back to the DB queue.
        /// </summary>
        event EventHandler ConnectionReopened;

        event EventHandler OnDatabaseSchemaChanged;
        bool IsDisposed { get; }
    }

    /// <summary>
    /// Internal details of a queue: the connection string, the open error code and an ID that tells
    /// queues apart.
    /// </summary>
    internal interface ISQLiteDatabaseQueue : IDatabaseQueue
    {
        /// <summary>
        /// Connection string that was used to create connection in this queue
        /// </summary>
        string ConnectionString { get; }

        /// <summary>
        /// If there was error opening DB queue, here will be error code.
        /// </summary>
        SQLiteErrorCode? ExtendedResultCode { get; }

        /// <summary>
        /// Unique ID assigned to that queue to distinguish different queues (src tree, dst tree, internal, temporary tree, etc)
        /// </summary>
        Guid UniqueId { get; }

        /// <summary>
        /// Logging is switched per queue. Call DisableLogging to detach the stream.
        /// </summary>
        void EnableLogging(ILogStream ls);
        void DisableLogging();
    }

    /// <summary>
    /// A debug hook that checks whether a given connection is the one this queue uses.
    /// </summary>
    internal interface ISqlQueueDebug
    {
        bool IsSameConnection(SQLiteConnection conn);
    }

    /// <summary>
    /// Factories that build providers on demand. RemoveDynamicFilterIdProvider releases the one
    /// that was built.
    /// </summary>
    public interface IDynamicFilterIdProviderFactory
    {
        IDynamicFilterIdProvider GetDynamicFilterIdProvider();
        string GetTableName();
        void RemoveDynamicFilterIdProvider();
    }

    public interface IDynamicFilterItemProviderFactory
    {
        IDynamicFilterItemProvider GetDynamicFilterItemProvider();
    }
}
