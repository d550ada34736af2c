/*
 * Central entry point to one open database. It hands out one provider per table or feature, each
 * with its own interface, plus the sync manager. It also handles work across the whole database:
 * transactions, commit, backup to a file, comparison with another database file, and WAL mode. It
 * can track changes and write them into the journal or as change commands. Disposal comes from
 * IExtDisposable, which adds IsDisposed.
 */
using System.Collections.Generic;
using System.Threading;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF
{
    public interface IDatabaseManager : IExtDisposable
    {
        IPersonProvider GetPersonProvider();
        IFactProvider GetFactProvider();
        IMediaFileProvider GetMediaFileProvider();
        IMediaLinkProvider GetMediaLinkProvider();
        IChildProvider GetChildProvider();
        IRelationshipProvider GetRelationshipProvider();
        IPublicationProvider GetPublicationProvider();
        ISettingsProvider GetSettingsProvider();
        INoteProvider GetNoteProvider();
        IMasterSourceProvider GetMasterSourceProvider();
        ISourceProvider GetSourceProvider();
        ISourceLinkProvider GetSourceLinkProvider();
        IPlaceProvider GetPlaceProvider();
        IFactTypeProvider GetFactTypeProvider();
        IMediaFileBookmarkProvider GetMediaFileBookmarkProvider();
        ITaskProvider GetTaskProvider();
        ICategoryProvider GetCategoryProvider();
        ICategoryLinkProvider GetCategoryLinkProvider();
        IHistoryListProvider GetHistoryListProvider();
        IRepositoryProvider GetRepositoryProvider();
        IWebLinkProvider GetWebLinkProvider();
        IDeletedProvider GetDeletedProvider();
        IPersonExternalProvider GetPersonExternalProvider();
        IFamilySearchHintProvider GetFamilySearchHintProvider();
        IFindMyPastHintProvider GetFindMyPastHintProvider();
        /// <summary>
        /// Qualified with DataObjectProvider to select that namespace's ISyncProvider.
        /// </summary>
        DataObjectProvider.ISyncProvider GetSyncProvider();
        IUndoProvider GetUndoProvider();
        IChangeCommandProvider GetChangeCommandProvider();
        IChangeMacroCommandProvider GetChangeMacroCommandProvider();
        IJournalProvider GetJournalProvider();
        IDynamicFilterProvider GetDynamicFilterProvider();
        IDynamicFilterItemProvider GetDynamicFilterItemProvider();
        /// <summary>
        /// The interface that TreeVaultJournalProviderAdapter implements over the SQLite journal
        /// provider.
        /// </summary>
        Journal.ITreeVaultJournalProvider GetTreeVaultJournalProvider();
        IMediaFileOriginalProvider GetMediaFileOriginalProvider();
        IStickyNoteProvider GetStickyNoteProvider();
        ICloudMediaProvider GetCloudMediaProvider();
		IContactProvider GetContactProvider();
		IContactDetailProvider GetContactDetailProvider();
        IAWNodeProvider GetAWNodeProvider();
		IAWNodeMediaProvider GetAWNodeMediaProvider();

	    bool IsReadOnly { get; }

        SyncManager SyncManager { get; }

		IDQTransaction BeginTransaction();

        void FullBackupTo(string fileName, System.Func<int, bool> progreccCallBack = null);

        void Commit();

        /// <summary>
        /// StopTrackingDBChanges decides what becomes of the tracked changes: whether they go into
        /// the journal, whether they go in as a change command, and the macro command title and
        /// description to use.
        /// </summary>
        void StartTrackingDBChanges();
        void StopTrackingDBChanges(bool writeChangesIntoJournal, bool writeChangesAsChangeCommand, string macroCommandTitle, string macroCommandDescription);

        /// <summary>
        /// Compares the listed tables with another database file opened with the given password,
        /// skipping the named columns; the result comes back as a string and the comparison can be
        /// cancelled.
        /// </summary>
        string CompareWithFile(
            string comparedFile,
            string password,
            IList<string> tablesToCompare,
            IList<string> skeepColumns,
            bool noteTableSkipZeroTextContent = false, 
            bool compareOnlyFileNameOfMedia = true,
            CancellationToken ct = default);

        string DbPath { get; }

        /// <summary>
        /// Returns an IDisposable that the caller owns.
        /// </summary>
        System.IDisposable EnableWalMode();

        /// <summary>
        /// Обеспечивает выброс исключения при отключенном нарушении связи объектов
        /// </summary>
        void ThrowIfForeignKeyConstraintFailed(TableIndexes? tableIndex);
    }
}
