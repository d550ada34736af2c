/*
 * Exposes a SqLiteJournalProvider through ITreeVaultJournalProvider and ISQLiteJournalProvider by
 * forwarding each call, reaching many members through a cast to ITreeVaultJournalExtension.
 * Cloud-named members map onto the provider's TreeVault-named ones; for example,
 * VersionMergedToCloud maps onto VersionMergedToTreeVault. The adapter keeps a little state of its
 * own: IsServiceMediaUploaded, seeded once from the provider in the constructor, and a nullable
 * media-allowed flag that raises IsMediaAllowedChanged when its value changes. Change
 * notifications from the provider are re-raised as HasChangesChanged.
 */
using FTM.Shared;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Shared.Logging;
using System.Security.Policy;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
    internal class TreeVaultJournalProviderAdapter : ITreeVaultJournalProvider, ISQLiteJournalProvider
    {
        /// <summary>
        /// The wrapped provider; every journal operation delegates to it, so journal data lives
        /// there, not in the adapter.
        /// </summary>
        private readonly SqLiteJournalProvider _journalProvider;
        public TreeVaultJournalProviderAdapter(SqLiteJournalProvider journalProvider)
        {
            _journalProvider = journalProvider;
            // From here on, each HasTreeVaultChangesChanged raised by the provider is passed on as
            // HasChangesChanged.
            _journalProvider.HasTreeVaultChangesChanged += _journalProvider_ChangesChanged;

            // Copies the provider's value once; later changes on either side are not synced, since
            // IsServiceMediaUploaded is a plain auto-property.
            IsServiceMediaUploaded = IsMediaUploadedToTreeVault; // установка к начальное значение
        }

        private void _journalProvider_ChangesChanged(object sender, bool e)
        {
            // Passes on the provider's sender rather than the adapter, together with the new flag
            // value.
            HasChangesChanged?.Invoke(sender, e);
        }

        public string[] Versions { get { return _journalProvider.Versions; } }

        /// <summary>
        /// SyncId, CurrentJournalVersion and several others are read through
        /// ITreeVaultJournalExtension rather than through the provider's own public members.
        /// </summary>
        public Guid SyncId { get { return ((ITreeVaultJournalExtension)_journalProvider).SyncId; } }

        public string CurrentJournalVersion { get { return ((ITreeVaultJournalExtension)_journalProvider).CurrentJournalVersion; } }

        public long InternalVersion { get { return _journalProvider.InternalVersion; } }

        /// <summary>
        /// Cloud-named wrapper over VersionMergedToTreeVault; the two-argument
        /// DoesJournalContainRenameFile overload uses it as its starting version.
        /// </summary>
        public string VersionMergedToCloud
        { get { return ((ITreeVaultJournalExtension)_journalProvider).VersionMergedToTreeVault; } set { ((ITreeVaultJournalExtension)_journalProvider).VersionMergedToTreeVault = value; } }

        public bool IsJournaling { get { return ((ITreeVaultJournalExtension)_journalProvider).IsJournaling; } }

        public string ForkId { get { return ((ITreeVaultJournalExtension)_journalProvider).ForkId; } set { ((ITreeVaultJournalExtension)_journalProvider).ForkId = value; } }

		/// <summary>
		/// Get and set both go straight to the provider, so the job ID is stored there.
		/// </summary>
		public string PendingJobId { get { return ((ITreeVaultJournalExtension)_journalProvider).PendingJobId; } set { ((ITreeVaultJournalExtension)_journalProvider).PendingJobId = value; } }
		public void ResetPendingJobId(string jobIdToReset) { ((ITreeVaultJournalExtension)_journalProvider).ResetPendingJobId(jobIdToReset); }

		public void ApplyMergedChanges(IEnumerable<JournalRecord> changes, string nextCurrentVersion = null)
        {
            _journalProvider.ApplyMergedChanges(changes, nextCurrentVersion);
        }

        public List<Dictionary<string, object>> ChangesFromVersion(string version, bool includeVersionChanges = false)
        {
            return _journalProvider.ChangesFromVersion(version, includeVersionChanges);
        }

        /// <summary>
        /// Returns the start and stop of the current version along with the changes, passing the
        /// optional next version name through.
        /// </summary>
        public (string currentVersionStart, string currentVersionStop, List<Dictionary<string, object>> changes) ChangesFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null)
        {
            return _journalProvider.ChangesFromVersionAndStartNew(version, includeVersionChanges, nextCurrentVersion);
        }

        public List<JournalRecord> ChangesItemsFromVersion(string version, bool includeVersionChanges = false)
        {
            return ((ITreeVaultJournalExtension)_journalProvider).ChangesItemsFromVersion(version, includeVersionChanges);
        }

        public (string currentVersionStart, string currentVersionStop, List<JournalRecord> changes) ChangesItemsFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null)
        {
            return ((ITreeVaultJournalExtension)_journalProvider).ChangesItemsFromVersionAndStartNew(version, includeVersionChanges, nextCurrentVersion);
        }

        /// <summary>
        /// Uses the current journal version with includeVersionChanges true, so that version's own
        /// changes are in the result; CurrentChangesItems does the same but returns JournalRecord
        /// objects.
        /// </summary>
        public List<Dictionary<string, object>> CurrentChanges()
        {
            return _journalProvider.ChangesFromVersion(((ITreeVaultJournalExtension)_journalProvider).CurrentJournalVersion, true);
        }

        public List<JournalRecord> CurrentChangesItems()
        {
            return _journalProvider.ChangesItemsFromVersion(((ITreeVaultJournalExtension)_journalProvider).CurrentJournalVersion, true);
        }

        public bool HasChanges { get { return ((ITreeVaultJournalExtension)_journalProvider).HasChanges; } }

        public bool HasChangesFromVersion(string version, bool includeVersionChanges = false)
        {
            return _journalProvider.HasChangesFromVersion(version, includeVersionChanges);
        }

        public void FinishJournaling()
        {
            ((ITreeVaultJournalExtension)_journalProvider).FinishJournaling();
        }

        public Dictionary<string, long> GetMaxIDs()
        {
            return _journalProvider.GetMaxIDs();
        }

        public long GetTotalRecordCount()
        {
            return _journalProvider.GetTotalRecordCount();
        }

        /// <summary>
        /// RestoreJournal goes to the provider's public method, while RestoreJournaling, which also
        /// takes a fork ID and an initial merged version, goes through ITreeVaultJournalExtension.
        /// </summary>
        public bool RestoreJournal(Guid syncId, string startVersion = null)
        {
            return _journalProvider.RestoreJournal(syncId, startVersion);
        }

        public bool RestoreJournaling(Guid syncId, string initialMergedToTreeVaultVersion, string forkId)
        {
            return ((ITreeVaultJournalExtension)_journalProvider).RestoreJournaling(syncId, initialMergedToTreeVaultVersion, forkId);
        }

        /// <summary>
        /// Maps the Cloud name onto SetInitialMergedToTreeVaultVersion.
        /// </summary>
        public void SetInitialMergedToCloudVersion(string initialMergedToCloudVersion)
        {
            ((ITreeVaultJournalExtension)_journalProvider).SetInitialMergedToTreeVaultVersion(initialMergedToCloudVersion);
        }

        public void SetInitialMergedToTreeVaultForkId(string forkId)
        {
            ((ITreeVaultJournalExtension)_journalProvider).SetInitialMergedToTreeVaultForkId(forkId);
        }

        public string StartJournaling(Guid syncId, string startVersion = null)
        {
            return ((ITreeVaultJournalExtension)_journalProvider).StartJournaling(syncId, startVersion);
        }

        public string AttachToJournal(Guid syncId, string startVersion = null)
        {
            return ((ITreeVaultJournalExtension)_journalProvider).AttachToJournal(syncId, startVersion);
        }


        public string StartNewJournalVersion(string nextCurrentVersion = null)
        {
            return _journalProvider.StartNewJournalVersion(nextCurrentVersion);
        }

        public void CopyChangesFromDBTrackedChanges()
        {
            _journalProvider.CopyChangesFromDBTrackedChanges();
        }

        public void CollapseLastEmptyVersions()
        {
            _journalProvider.CollapseLastEmptyVersions();
        }

        public bool IsJournalExist()
        {
            return _journalProvider.IsJournalExist();
        }

		public event EventHandler<bool> HasChangesChanged;

		/// <summary>
		/// Reads and writes the provider's flag directly, unlike IsServiceMediaUploaded, which only
		/// copied it at construction.
		/// </summary>
		public bool IsMediaUploadedToTreeVault
        {
            get { return ((ITreeVaultJournalExtension)_journalProvider).IsMediaUploadedToTreeVault; }
            set { ((ITreeVaultJournalExtension)_journalProvider).IsMediaUploadedToTreeVault = value; }
        }
        /// <summary>
        /// Null means not yet set: the getter reports false, and ResetIsMediaAllowed returns the
        /// flag to this state.
        /// </summary>
        bool? _isMediaAllowed;

		public bool IsServiceMediaUploaded { get; set; }

        public void ResetIsMediaAllowed()
        {
            _isMediaAllowed = null;
        }

		public bool IsMediaAllowed { get => _isMediaAllowed.GetValueOrDefault(); 
            set
            {
                // Compares as nullable, so after a reset, setting false still counts as a change:
                // null == false is false, the field becomes false and the event fires; a second
                // false returns here silently.
                if (_isMediaAllowed == value)
					return;
				_isMediaAllowed = value;
                // Raised after the field is updated, so handlers that read IsMediaAllowed see the
                // new value.
                IsMediaAllowedChanged?.Invoke(this, new EventArgs<bool>(value));
            }
        }
        public event EventHandler<EventArgs<bool>> IsMediaAllowedChanged;

        /// <summary>
        /// AddOperation and AddOperationWithRawValues differ only in which provider method receives
        /// the values; the adapter adds nothing.
        /// </summary>
        public void AddOperation(string tableName, OperationType operationType, long objectId, IDictionary<string, object> values)
        {
            _journalProvider.AddOperation(tableName, operationType, objectId, values);
        }

        public void AddOperationWithRawValues(string tableName, OperationType operationType, long objectId, IDictionary<string, object> values)
        {
            _journalProvider.AddOperationWithRawValues(tableName, operationType, objectId, values);
        }

        public bool IsTableSupported(string tableName)
        {
            return _journalProvider.IsTableSupported(tableName);
        }

        public void CreateTrackingForDeletedTableTriggers()
        {
            _journalProvider.CreateTrackingForDeletedTableTriggers();
        }

        public void DropTrackingForDeletedTableTriggers()
        {
            _journalProvider.DropTrackingForDeletedTableTriggers();
        }

        /// <summary>
        /// Hands back the provider's IDisposable unchanged; the caller owns disposing it.
        /// </summary>
        public IDisposable DisableInternalTransactionsCreation()
        {
            return _journalProvider.DisableInternalTransactionsCreation();
        }

        public void EnsureCloudRelatedTablesAreCreated(IDictionary<string, long> tablesRecordCount = null)
        {
            _journalProvider.EnsureCloudRelatedTablesAreCreated(tablesRecordCount);
        }

		public DateTime GetOldestRecordDate()
		{
			return _journalProvider.GetOldestRecordDate();
		}

		public string GuidToServerString(Guid guid)
		{
			return _journalProvider.GuidToServerString(guid);
		}

		public IDisposable DisableUsingParallelAccessingToJournalTable() => _journalProvider.DisableUsingParallelAccessingToJournalTable();

		/// <summary>
		/// Searches from VersionMergedToCloud, leaving out that version's own changes; the
		/// four-argument overload lets the caller choose both.
		/// </summary>
		public bool DoesJournalContainRenameFile(string renamedFile, long renamedFileSettingsId)
			=> _journalProvider.DoesJournalContainRenameFile(renamedFile, renamedFileSettingsId, VersionMergedToCloud, false);

		public bool DoesJournalContainRenameFile(string renamedFile, long renamedFileSettingsId, string fromVersion, bool includeVersionChanges)
			=> _journalProvider.DoesJournalContainRenameFile(renamedFile, renamedFileSettingsId, fromVersion, includeVersionChanges);
	}
}
