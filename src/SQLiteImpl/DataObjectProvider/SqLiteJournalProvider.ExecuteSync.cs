/*
 * Routes the provider's database work through a database queue and attaches a per-thread command
 * cache for as long as each call runs. ExecuteSync and ExecuteAsync use the main queue with this
 * instance's private cache. ExecuteSyncOnJournalQueue uses JournalQueue and treats that queue as
 * the cache. A thread-static depth counter lets these calls nest, and any failure other than
 * OutOfMemoryException surfaces as DataIsNotAvailableException. It also holds the lazily built
 * Journal commands, the cached version values, and helpers that read the current version and purge
 * records that are already merged.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Data.Common;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Shared;
using FTM.Shared.CloudSerialization;
using FTM.Shared.Disposables;
using FTM.Data.DF.Utils;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.Cloud;

partial class SqLiteJournalProvider {
	#region Fields

	private IDatabaseQueue _journalDatabaseQueue;
	/// <summary>
	/// Holds the journal queue while DisableUsingParallelAccessingToJournalTable has nulled the
	/// live field, so that JournalQueue falls back to the main queue until the handle is disposed.
	/// </summary>
	private IDatabaseQueue _journalDatabaseQueueBackedUp;

	#endregion // Fields

	#region Cached statments

	/// <summary>
	/// Each command is built on first use against the connection that InitializeCommands saw.
	/// DisposeCommands disposes only those that were actually created.
	/// </summary>
	private Lazy<SQLiteCommand> _insertCommand;
	private Lazy<SQLiteCommand> _updateCommand;
	private Lazy<SQLiteCommand> _removeCommand;
	private Lazy<SQLiteCommand> _selectCommand;
	private Lazy<SQLiteCommand> _removeCommandOnlyWithUpdateOperation;
	#endregion // Cached statments

	#region Versions specific

	/// <summary>
	/// Cached copies of the single Versions row. They are null until read, and null again after the
	/// journal is dropped or the row is refilled.
	/// </summary>
	private long? _internalVersion;
	private string _currentVersion;

	#endregion // Versions specific

	#region Partial infomrmation about the latest and first record in the journal

	private JournalPartiallyRecordInfoReader _partiallyRecordInfoReader;
	#endregion // Partial infomrmation about the latest and first record in the journal

    #region CommandCache

    /// <summary>
    /// Creates this instance's private cache from the main queue on first use and reuses it until a
    /// connection close or Dispose releases it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
	private ISQLiteCommandCache GetExecuteSyncCmdCache()
	{
		if (_privateCommandCache == null)
			_privateCommandCache = ((ISQLiteCommandCacheManager)_databaseQueue).CreatePrivateCache();
		return _privateCommandCache;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private ISQLiteCommandCache GetJournalQueueCmdCahce()
	{
		// The as-cast yields null when the journal queue does not implement ISQLiteCommandCache.
		return JournalQueue as ISQLiteCommandCache;
	}

	#endregion

	#region ExecuteSync

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void ExecuteSync(Action<SQLiteConnection> action) {
		try {
			_databaseQueue.ExecuteSync(conn => {
				// With no connection the action is skipped and the call returns normally, so
				// callers' result variables keep their initial values.
				if (conn == null) {
					return;
				}
				_commandCache = GetExecuteSyncCmdCache();
				// The counter tracks nesting on this thread, and only the outermost exit clears
				// _commandCache. Example: the outer call sets it to 1 and an inner call to 2. The
				// inner exit brings it back to 1 and keeps the cache; the outer exit reaches 0 and
				// clears it.
				_calledExecuterCounter++;
				try {
					action.Invoke(conn);
				}
				finally
				{
					_calledExecuterCounter--;
					if (_calledExecuterCounter <= 0)
						_commandCache = null;				
				}
			});
		}
		catch (Exception e) when (e is not OutOfMemoryException) {
			throw new DataIsNotAvailableException("", e);
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private async Task ExecuteAsync(Action<SQLiteConnection> action)
	{
		try {
			await _databaseQueue.ExecuteAsync(conn => {
				if (conn == null) {
					return;
				}
				_commandCache = GetExecuteSyncCmdCache();
				_calledExecuterCounter++;
				try
				{
					action.Invoke(conn);
				}
				finally
				{
					_calledExecuterCounter--;
					if (_calledExecuterCounter <= 0)
						_commandCache = null;
				}
			});
		}
		catch (Exception e) when (e is not OutOfMemoryException) {
			throw new DataIsNotAvailableException("", e);
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void ExecuteSyncOnJournalQueue(Action<SQLiteConnection> action) {
		try {
			JournalQueue.ExecuteSync(conn => {
				if (conn == null) {
					return;
				}
				_commandCache = GetJournalQueueCmdCahce();
				_calledExecuterCounter++;
				try
				{
					action.Invoke(conn);
				}
				finally
				{
					_calledExecuterCounter--;
					if (_calledExecuterCounter <= 0)
						_commandCache = null;
				}
			});
		}
		catch (Exception e) when (e is not OutOfMemoryException) {
			throw new DataIsNotAvailableException("", e);
		}
	}

	#endregion // ExecuteSync

	#region CleanUploadedRecordsAsync

	/// <summary>
	/// Deletes Journal rows up to the smaller of the internal versions merged to the cloud and to
	/// TreeVault. When only one target has a merged version, that one is used, and with neither
	/// nothing is deleted. Example: cloud at 5 and TreeVault at 8 delete rows with InternalVersion
	/// &lt;= 5. Cloud at 5 with no TreeVault version also deletes &lt;= 5.
	/// </summary>
	private Task CleanUploadedRecordsAsync() {
		return ExecuteAsync(conn => {
			if (conn == null)
				return;

			long? cloudVersionInt = null;
			var cloudVersion = VersionMergedToCloud;
			if (!string.IsNullOrWhiteSpace(cloudVersion)) {
				cloudVersionInt = GetInternalVersionByVersion(cloudVersion);
			}
			long? tveVersionInt = null;
			var tveVersion = ((ITreeVaultJournalExtension)this).VersionMergedToTreeVault;
			if (!string.IsNullOrWhiteSpace(tveVersion)) {
				tveVersionInt = GetInternalVersionByVersion(tveVersion);
			}
			long? iv = cloudVersionInt < tveVersionInt && cloudVersionInt != null && tveVersionInt != null
				? cloudVersionInt
				: (tveVersionInt ?? cloudVersionInt);
			if (iv is not null) {
				using (var command = new SQLiteCommand("DELETE FROM Journal WHERE InternalVersion <= @iv", conn)) {
					command.Parameters.AddWithValue("@iv", iv.Value);
					command.ExecuteScalar();
				}
			}
		});
	}

	#endregion // CleanUploadedRecordsAsync
	#region GetCurrentJournalVersion

	/// <summary>
	/// Reads Versions.Version once and caches it. An empty table caches an empty string. The method
	/// uses _commandCache, so it must run inside one of the Execute methods.
	/// </summary>
	private string GetCurrentJournalVersion()
	{
		if (_currentVersion is null) {
			const string sqlText = @"SELECT Version FROM Versions";
			using var command = _commandCache.GetCommand(sqlText);
			_currentVersion = ExecuteScalar(command.Object, string.Empty);
		}
		return _currentVersion;
	}

	/// <summary>
	/// Reads the Versions row only when either cached value is missing. If there is no row, the
	/// caches stay as they were and the internal version comes back as 0 through GetValueOrDefault.
	/// </summary>
	private (long internalVersion, string journalVersion) GetInternalAndCurrentJournalVersions()
	{
		if (_currentVersion is null || _internalVersion is null)
		{
			long? iv = null;
			string jv = null;
			var sqlText = $"SELECT InternalVersion, Version FROM Versions";
			using var command = _commandCache.GetCommand(sqlText);
			using var reader = command.Object.ExecuteReader();
			if (reader.Read()) {
				iv = reader.GetValue(0).ToInt64();
				jv = reader.GetString(1);
			}
			lock (_versionsLockObject) {
				if (iv != null) {
					_internalVersion = iv;
					_currentVersion = jv;
				}
			}
		}
		lock (_versionsLockObject) {
			return (_internalVersion.GetValueOrDefault(), _currentVersion);
		}
	}
	#endregion // GetCurrentJournalVersion

}
