/*
 * Tracks whether the journal holds records after the current version, after the version merged to
 * the cloud, and after the version merged to TreeVault. Each flag is a nullable cache that
 * HasChangesFromVersion fills on first read and that is later set directly. Setting the
 * current-version flag to true also sets the cloud and TreeVault flags, and their setters notify
 * listeners. The cloud and TreeVault flags are read and written inside ExecuteSyncOnJournalQueue.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System;
using System.Data.Common;
using System.Data.SQLite;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Shared;
using FTM.Shared.CloudSerialization;
using FTM.Shared.Disposables;
using FTM.Data.DF.Utils;

using JournalRecord = FTM.Data.DF.DataObjectProvider.Journal.JournalRecord;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.Cloud;

partial class SqLiteJournalProvider {

	#region HasCurrentVersionChanges

	/// <summary>
	/// Null means not yet computed. StartNewJournalVersion, CreateJournal and FinishJournaling
	/// reset it to false.
	/// </summary>
	private bool? _hasCurrentVersionChanges;
	#endregion // HasCurrentVersionChanges

	#region HasCloudChanges

	private bool? _hasCloudChanges;
	#endregion // HasCloudChanges

	#region HasTreeVaultChanges

	private bool? _hasTreeVaultChanges;
	#endregion // HasTreeVaultChanges

	#region HasCurrentVersionChanges

	private bool HasCurrentVersionChanges
	{
		// Rows of the current version itself count (includeVersionChanges true), so a fresh
		// version with no rows reads false.
		get =>_hasCurrentVersionChanges ?? (_hasCurrentVersionChanges = CurrentJournalVersion != null && HasChangesFromVersion(CurrentJournalVersion, true)).Value;
		set
		{
			if(_hasCurrentVersionChanges == value)
				return;

			_hasCurrentVersionChanges = value;

			// Only a change to true propagates. Setting false leaves the cloud and TreeVault flags
			// as they are.
			if(_hasCurrentVersionChanges is not true)
				return;

			this.HasCloudChanges = true;
			this.HasTreeVaultChanges = true;
		}
	}

	#endregion // HasCurrentVersionChanges

	#region HasCloudChanges

	private bool HasCloudChanges {
		get {
			bool hasCloudChanges = false;
			this.ExecuteSyncOnJournalQueue(conn => {
				if (conn == null)
					return;

				// With no cloud merge version recorded the flag is false and no count query runs.
				hasCloudChanges = (_hasCloudChanges ?? (_hasCloudChanges = VersionMergedToCloud != null && HasChangesFromVersion(VersionMergedToCloud))).Value;
			});
			return hasCloudChanges;
		}
		set
		{
			if(_hasCloudChanges == value)
				return;

			this.ExecuteSyncOnJournalQueue(conn => {
				if (conn == null)
					return;

				_hasCloudChanges = value;
			});
			// Listeners are notified only when the value actually changed, because of the early
			// return above.
			_hasChangesChanged?.BeginInvoke(this, value);
		}
	}

	#endregion // HasCloudChanges

	#region HasTreeVaultChanges

	private bool HasTreeVaultChanges {
		get {
			bool hasTreeVaultChanges = false;
			this.ExecuteSyncOnJournalQueue(conn => {
				if (conn == null)
					return;

				var th = (ITreeVaultJournalExtension)this;
				hasTreeVaultChanges =
					(
						(_hasTreeVaultChanges ??
						 (_hasTreeVaultChanges =
							 th.VersionMergedToTreeVault != null &&
							 HasChangesFromVersion(th.VersionMergedToTreeVault)))).Value;
			});
			return hasTreeVaultChanges;
		}
		set
		{
			if(_hasTreeVaultChanges == value)
				return;

			this.ExecuteSyncOnJournalQueue(conn => {
				if (conn == null)
					return;

				_hasTreeVaultChanges = value;
			});
			_hasTreeVaultChangesChanged?.BeginInvoke(this, value);
		}
	}

	#endregion // HasTreeVaultChanges

	#region HasChanges

	/// <summary>
	/// The public HasChanges reports the cloud flag; TreeVault has its own HasChanges through the
	/// extension interface.
	/// </summary>
	public bool HasChanges => HasCloudChanges;

	#endregion // HasChanges

	#region ITreeVaultJournal.HasChanges

	bool ITreeVaultJournalExtension.HasChanges => HasTreeVaultChanges;

	#endregion // ITreeVaultJournal.HasChanges

	#region HasChangesChanged

	public event EventHandler<bool> HasChangesChanged
	{
		add { _hasChangesChanged.Event += value; }
		remove { _hasChangesChanged.Event -= value; }
	}

	#endregion // HasChangesChanged

	#region HasTreeVaultChangesChanged

	public event EventHandler<bool> HasTreeVaultChangesChanged
	{
		add { _hasTreeVaultChangesChanged.Event += value; }
		remove { _hasTreeVaultChangesChanged.Event -= value; }
	}

	#endregion // HasTreeVaultChangesChanged

	#region HasChangesFromVersionImpl

	/// <summary>
	/// The version name is first mapped to its internal number; an unknown name maps to 0, so every
	/// row above 0 counts. Example: a version at internal 3 with includeVersionChanges false runs
	/// InternalVersion&gt;3. The method needs _commandCache set by an enclosing Execute call.
	/// </summary>
	private bool HasChangesFromVersionImpl(string version,
		bool includeVersionChanges = false) {
		var bRes = false;

		long internalVersion = 0;
		internalVersion = GetInternalVersionByVersion(version);

		var symbol = (includeVersionChanges) ? ">=" : ">";

		var sqlText = @"SELECT COUNT() FROM Journal WHERE InternalVersion" + symbol + "@startVersion LIMIT 1";
		using var command = _commandCache.GetCommand(sqlText);
		command.Object.Parameters.AddWithValue("startVersion", internalVersion);
		bRes = command.Object.ExecuteScalar().ToInt64() > 0;
		return bRes;
	}

	#endregion // HasChangesFromVersionImpl
}
