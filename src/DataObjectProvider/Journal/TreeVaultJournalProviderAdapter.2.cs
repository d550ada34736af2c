/*
 * Wraps a SqLiteJournalProvider so it can be used through the tree-vault, general and SQLite
 * journal interfaces, forwarding most members to it, many through a cast to
 * ITreeVaultJournalExtension. The wrapped provider's HasTreeVaultChangesChanged event is re-raised
 * as HasChangesChanged with the original sender. Beyond forwarding, the adapter keeps two values
 * of its own: a copy of the media-uploaded flag taken at construction, and a three-state
 * media-allowed flag that raises IsMediaAllowedChanged when it changes.
 */
using System;
using System.Collections.Generic;
using Journal = FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Shared;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
	//*** ADAPTER***
	internal class TreeVaultJournalProviderAdapter : ITreeVaultJournalProvider, IJournalProvider, ISQLiteJournalProvider
	{
		/// <summary>
		/// The one wrapped provider; readonly, so every forwarded call reaches the instance given
		/// to the constructor.
		/// </summary>
		private readonly SqLiteJournalProvider _journalProvider;
		/// <summary>
		/// Null means not yet decided; the getter reads null as false, and ResetIsMediaAllowed
		/// returns to null without raising IsMediaAllowedChanged.
		/// </summary>
		private bool? _isMediaAllowed;

		public event EventHandler<EventArgs<bool>> IsMediaAllowedChanged;
		
		/// <summary>
		/// Members that cast to ITreeVaultJournalExtension throw InvalidCastException if the
		/// wrapped provider does not implement that interface.
		/// </summary>
		public TreeVaultJournalProviderAdapter(SqLiteJournalProvider journalProvider)
		{
			_journalProvider = journalProvider;
			// This subscription is the only source of HasChangesChanged events.
			_journalProvider.HasTreeVaultChangesChanged += _journalProvider_ChangesChanged;
			// Copies the wrapped provider's media-uploaded flag once; later changes to either
			// value are not reflected in the other.
			IsServiceMediaUploaded = IsMediaUploadedToTreeVault;
		}

		/// <summary>
		/// Re-raises with the wrapped provider as sender, not the adapter, and passes the flag
		/// through unchanged.
		/// </summary>
		private void _journalProvider_ChangesChanged(object sender, bool e)
		{
			HasChangesChanged?.Invoke(sender, e);
		}

		#region ISQLiteOnlyJournalProvider Members
		/// <summary>
		/// These pass-throughs read the wrapped provider's current value on every access; nothing
		/// is cached in the adapter.
		/// </summary>
		public string[] Versions => _journalProvider.Versions;
		public Guid SyncId => ((ITreeVaultJournalExtension)_journalProvider).SyncId;
		public string CurrentJournalVersion => ((ITreeVaultJournalExtension)_journalProvider).CurrentJournalVersion;
		public long InternalVersion => _journalProvider.InternalVersion;
		/// <summary>
		/// VersionMergedToCloud maps onto the extension's VersionMergedToTreeVault in both
		/// directions.
		/// </summary>
		public string VersionMergedToCloud
		{
			get => ((ITreeVaultJournalExtension)_journalProvider).VersionMergedToTreeVault;
			set => ((ITreeVaultJournalExtension)_journalProvider).VersionMergedToTreeVault = value;
		}
		public bool IsJournaling => ((ITreeVaultJournalExtension)_journalProvider).IsJournaling;
		public string ForkId
		{
			get => ((ITreeVaultJournalExtension)_journalProvider).ForkId;
			set => ((ITreeVaultJournalExtension)_journalProvider).ForkId = value;
		}
		public string PendingJobId
		{
			get => ((ITreeVaultJournalExtension)_journalProvider).PendingJobId;
			set => ((ITreeVaultJournalExtension)_journalProvider).PendingJobId = value;
		}
		public void ResetPendingJobId(string jobIdToReset) => ((ITreeVaultJournalExtension)_journalProvider).ResetPendingJobId(jobIdToReset);

		public void ApplyMergedChanges(IEnumerable<JournalRecord> changes, string nextCurrentVersion = null)
		{
		}

		/// <summary>
		/// Returns the wrapped provider's list of raw column-to-value maps, one per journal row.
		/// </summary>
		public List<Dictionary<string, object>> ChangesFromVersion(string version, bool includeVersionChanges = false)
		{
			return _journalProvider.ChangesFromVersion(version, includeVersionChanges);
		}

		public (string currentVersion, string nextCurrentVersion, List<Dictionary<string, object>> changes) ChangesFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null)
		{
			return _journalProvider.ChangesFromVersionAndStartNew(version, includeVersionChanges, nextCurrentVersion);
		}
		
		public List<JournalRecord> ChangesItemsFromVersion(string version, bool includeVersionChanges = false)
		{
			return ((ITreeVaultJournalExtension)_journalProvider).ChangesItemsFromVersion(version, includeVersionChanges);
		}
		
		public (string currentVersion, string nextCurrentVersion, List<JournalRecord> changes) ChangesItemsFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null)
		{
			return ((ITreeVaultJournalExtension)_journalProvider).ChangesItemsFromVersionAndStartNew(version, includeVersionChanges, nextCurrentVersion);
		}

		/// <summary>
		/// Changes since the current journal version, including that version's own changes, through
		/// this adapter's ChangesFromVersion.
		/// </summary>
		public List<Dictionary<string, object>> CurrentChanges()
		{
			return ChangesFromVersion(CurrentJournalVersion, true);
		}
		
		/// <summary>
		/// Same query as CurrentChanges, but returning typed JournalRecord items.
		/// </summary>
		public List<JournalRecord> CurrentChangesItems()
		{
			return _journalProvider.ChangesItemsFromVersion(CurrentJournalVersion, true);
		}

		public bool HasChanges => ((ITreeVaultJournalExtension)_journalProvider).HasChanges;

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

		public bool RestoreJournal(Guid syncId, string startVersion = null)
		{
			return _journalProvider.RestoreJournal(syncId, startVersion);
		}

		public bool RestoreJournaling(Guid syncId, string initialMergedToTreeVaultVersion, string forkId)
		{
			return ((ITreeVaultJournalExtension)_journalProvider).RestoreJournaling(syncId, initialMergedToTreeVaultVersion, forkId);
		}

		/// <summary>
		/// The Cloud-named setter maps onto the extension's SetInitialMergedToTreeVaultVersion.
		/// </summary>
		public void SetInitialMergedToCloudVersion(string initialMergedToCloudVersion)
		{
			((ITreeVaultJournalExtension)_journalProvider).SetInitialMergedToTreeVaultVersion(initialMergedToCloudVersion);
		}

		public void SetInitialMergedToTreeVaultForkId(string forkId)
		{
			((ITreeVaultJournalExtension)_journalProvider).SetInitialMergedToTreeVaultForkId(forkId);
		}

		/// <summary>
		/// Returns the string produced by the extension's StartJournaling for the given sync ID and
		/// optional start version.
		/// </summary>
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

		/// <summary>
		/// Set from IsMediaUploadedToTreeVault in the constructor and afterwards changed only
		/// through its own setter.
		/// </summary>
		public bool IsServiceMediaUploaded { get; set; }
		
		
		public event EventHandler<bool> HasChangesChanged;
		/// <summary>
		/// Reads and writes go straight to the wrapped provider; assigning it does not update
		/// IsServiceMediaUploaded.
		/// </summary>
		public bool IsMediaUploadedToTreeVault
		{
			get => ((ITreeVaultJournalExtension)_journalProvider).IsMediaUploadedToTreeVault;
			set => ((ITreeVaultJournalExtension)_journalProvider).IsMediaUploadedToTreeVault = value;
		}

		#endregion ISQLiteOnlyJournalProvider Members

		#region Implementation of ITreeVaultJournalHook

		/// <summary>
		/// After this reset the next assignment of either true or false counts as a change and
		/// raises IsMediaAllowedChanged.
		/// </summary>
		public void ResetIsMediaAllowed()
		{
			_isMediaAllowed = null;
		}

		public bool IsMediaAllowed
		{
			get => _isMediaAllowed == true;
			set
			{
				// The bool? field is compared with the bool value: assigning false while the field
				// is null counts as a change, so it is stored and the event fires, while assigning
				// the current value again does nothing.
				if (_isMediaAllowed == value)
				{
					return;
				}
				_isMediaAllowed = value;
				// The field is updated before the event is raised, so handlers reading
				// IsMediaAllowed see the new value.
				IsMediaAllowedChanged?.Invoke(this, new EventArgs<bool>(value));
			}
		}

		/// <summary>
		/// The journal-hook members from here on forward straight to the wrapped provider with
		/// their arguments unchanged.
		/// </summary>
		public void AddOperation(string tableName, OperationType operationType, long objectId, IDictionary<string, object> values) => _journalProvider.AddOperation(tableName, operationType, objectId, values);

		public void AddOperationWithRawValues(string tableName, OperationType operationType, long objectId, IDictionary<string, object> values) => _journalProvider.AddOperationWithRawValues(tableName, operationType, objectId, values);

		public bool IsTableSupported(string tableName) => _journalProvider.IsTableSupported(tableName);

		public void CreateTrackingForDeletedTableTriggers() => _journalProvider.CreateTrackingForDeletedTableTriggers();

		public void DropTrackingForDeletedTableTriggers() => _journalProvider.DropTrackingForDeletedTableTriggers();

		public IDisposable DisableInternalTransactionsCreation() => _journalProvider.DisableInternalTransactionsCreation();

		public void EnsureCloudRelatedTablesAreCreated() => _journalProvider.EnsureCloudRelatedTablesAreCreated();

		#endregion Implementation of ITreeVaultJournalHook
	}
}
