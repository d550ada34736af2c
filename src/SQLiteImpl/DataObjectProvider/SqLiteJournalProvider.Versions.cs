/*
 * Writes the single Versions row and keeps the cached version values in line with it under
 * _versionsLockObject. FillDefaultVersion replaces the row wholesale. StartNewJournalVersion
 * renames the current version and raises its internal number by one.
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

	#region Versions support

	/// <summary>
	/// Guards _internalVersion and _currentVersion so that readers see both values from the same
	/// update.
	/// </summary>
	private object _versionsLockObject;

	/// <summary>
	/// Deletes and reinserts the row. Arguments left out fall back to internal version 1, NULL
	/// GUIDs, and empty merged versions and fork id, and columns missing from the INSERT take their
	/// table defaults. The caches are cleared between the delete and the insert, and set
	/// afterwards.
	/// </summary>
	private void FillDefaultVersion(SQLiteConnection conn, string startVersion, 
		long internalVersion = 1, Guid? syncId = null, Guid? cloudSyncId = null,
		Guid? treeVaultSyncId = null, string versionMergedToCloud = "", 
		string versionMergedToTreeVault = "", string treeVaultForkID = "") {
		
		WriteToLog("SqLiteJournalProvider: FillDefaultVersion startVersion-" + startVersion + ", internalVersion-" + internalVersion
			+ ", syncId-" + syncId + ", cloudSyncId-" + cloudSyncId
			+ ", treeVaultSyncId-" + treeVaultSyncId + ", versionMergedToCloud-" + versionMergedToCloud
			+ ", versionMergedToTreeVault-" + versionMergedToTreeVault + ", treeVaultForkID-" + treeVaultForkID);
			
		using (var command = new SQLiteCommand(conn)) {
			command.CommandText = "DELETE FROM Versions";
			command.ExecuteNonQuery();
			//#681769
			lock (_versionsLockObject) {
				_internalVersion = null;
				_currentVersion = null;
			}
			command.CommandText = "INSERT INTO Versions (Version, InternalVersion, SyncID, CloudSyncID, TreeVaultSyncID, " +
					"VersionMergedToCloud, VersionMergedToTreeVault, TreeVaultForkID) " +
					"VALUES (@version, @internalVersion, @syncId, @cloudSyncId, @treeVaultSyncId, " +
					"@cloudversion, @treeVaultVersion, @treeVaultForkId)";
			command.Parameters.AddWithValue("version", startVersion);
			command.Parameters.AddWithValue("internalVersion", internalVersion);
			command.Parameters.AddWithValue("syncId", GuidToCrossPlatformString(syncId));
			command.Parameters.AddWithValue("cloudSyncId", GuidToCrossPlatformString(cloudSyncId));
			command.Parameters.AddWithValue("treeVaultSyncId", GuidToCrossPlatformString(treeVaultSyncId));
			command.Parameters.AddWithValue("cloudversion", versionMergedToCloud);
			command.Parameters.AddWithValue("treeVaultVersion", versionMergedToTreeVault);
			command.Parameters.AddWithValue("treeVaultForkId", treeVaultForkID);
			command.ExecuteNonQuery();
		}
		//#681769
		lock (_versionsLockObject) {
			_internalVersion = internalVersion; //move 0 to 1
			_currentVersion = startVersion;
		}
	}

	/// <summary>
	/// Reads the current internal number from the cache or the row and writes the new name with
	/// that number plus one. It then updates the caches and marks the new version as having no
	/// changes. Example: V2 at 4 becomes nextCurrentVersion at 5. Existing Journal rows keep their
	/// old version and number.
	/// </summary>
	private void StartNewJournalVersion(SQLiteConnection conn, string nextCurrentVersion) {
		if (nextCurrentVersion == null)
			throw new ArgumentNullException(nameof(nextCurrentVersion));
		var internalVersion = GetInternalAndCurrentJournalVersions().internalVersion;//#598587
		WriteToLog($"SqLiteJournalProvider: StartNewJournalVersion nextCurrentVersion-{nextCurrentVersion}, internalVersion-{internalVersion}");
		using (var command = new SQLiteCommand($"UPDATE {VersionsTableName} SET Version=@version, InternalVersion=@internalVersion", conn)) {
			command.Parameters.AddWithValue("version", nextCurrentVersion);
			command.Parameters.AddWithValue("internalVersion", internalVersion + 1);
			command.ExecuteNonQuery(); //#598587
		}
		
		lock (_versionsLockObject) {
			_internalVersion = internalVersion + 1;
			_currentVersion = nextCurrentVersion;
		}
		_hasCurrentVersionChanges = false;
	}

	#endregion // Versions support

}
