/*
 * Public helpers around the journal. They provide a per-thread switch that stops
 * InsertRecordLevelOperation from opening its own transactions, and creation of cloud-related
 * tables. They also read the stored Journal time, offer a switch that sends journal-queue work to
 * the main queue, and search Setting records for a renamed file path. Every database step goes
 * through ExecuteSync or ExecuteSyncOnJournalQueue.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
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

	#region DisableInternalTransactionsCreation

	/// <summary>
	/// Thread-static, so the switch affects only the calling thread. Disposing the returned handle
	/// sets it to false, not to any earlier value.
	/// </summary>
	[ThreadStatic]
	private static bool _doNotOpenTransactionForSeveralCommands = false;

	public IDisposable DisableInternalTransactionsCreation() {
		_doNotOpenTransactionForSeveralCommands = true;
		return Disposable.Create(() => _doNotOpenTransactionForSeveralCommands = false);
	}

	#endregion // DisableInternalTransactionsCreation

	#region EnsureCloudRelatedTablesAreCreated

	/// <summary>
	/// PersonPrivacy is always created. Each of the other four tables is created only when
	/// tablesRecordCount is null or lists that table with a count above zero, so a zero or missing
	/// entry skips it.
	/// </summary>
	public void EnsureCloudRelatedTablesAreCreated(IDictionary<string, long> tablesRecordCount = null) {
		ExecuteSync(conn => {
			if (conn == null)
				return;

			SQLitePersonPrivacyProvider.CreateTable(conn);

			bool ShouldCreateTable(string tableName) {
				return tablesRecordCount == null || tablesRecordCount.TryGetValue(tableName, out var recCount) && recCount > 0;
			}

			if (ShouldCreateTable(SQLiteContactProvider.sTableName))
				SQLiteContactProvider.CreateTable(conn);

			if (ShouldCreateTable(SQLiteContactDetailProvider.sTableName))
				SQLiteContactDetailProvider.CreateTable(conn);

			if (ShouldCreateTable(SQLiteAWNodeProvider.sTableName))
				SQLiteAWNodeProvider.CreateTable(conn);

			if (ShouldCreateTable(SQLiteAWNodeMediaProvider.sTableName))
				SQLiteAWNodeMediaProvider.CreateTable(conn);
		});
	}
	#endregion // EnsureCloudRelatedTablesAreCreated

	public DateTime GetOldestRecordDate() {
		var result = DateTime.UtcNow;
		ExecuteSync(conn => {
			if (conn == null)
				return;
			// ExecuteScalar takes the Time of the first row the query yields. The value is
			// converted back from the stored epoch form, and an empty journal or a NULL Time
			// leaves the current UTC time.
			using (var command = new SQLiteCommand("SELECT Time FROM Journal ", conn)) {
				var res = command.ExecuteScalar();
				if (res != null && !System.DBNull.Value.Equals(res))
					result = SQLiteDateTimeConverter.FromUnixEpochPreciseTime((double)res);
			}
		});
		return result;
	}

	public string GuidToServerString(Guid guid) => GuidToCrossPlatformString(guid);

	#region DisableUsingParallelAccessingToJournalTable

	/// <summary>
	/// The swap runs on the journal queue and the restore on the main queue. While the handle is
	/// live, JournalQueue resolves to the main queue.
	/// </summary>
	public IDisposable DisableUsingParallelAccessingToJournalTable()
	{
		ExecuteSyncOnJournalQueue(conn => {
			if (conn == null)
				return;
			_journalDatabaseQueueBackedUp = _journalDatabaseQueue;
			_journalDatabaseQueue = null;
		});
		return Disposable.Create(() =>
		{
			ExecuteSync(conn => {
				if (conn == null)
					return;
				_journalDatabaseQueue = _journalDatabaseQueueBackedUp;
				_journalDatabaseQueueBackedUp = null;
			});
		});
	}

	#endregion // DisableUsingParallelAccessingToJournalTable

	/// <summary>
	/// Searches the rows after the version merged to the cloud.
	/// </summary>
	public bool DoesJournalContainRenameFile(string renamedFile, long renamedFileSettingsId) {
		return DoesJournalContainRenameFile(renamedFile, renamedFileSettingsId, VersionMergedToCloud);
	}
	/// <summary>
	/// Every row of the setting is compared with renamedFile until one matches.
	/// </summary>
	public bool DoesJournalContainRenameFile(string renamedFile, long renamedFileSettingsId, string fromVersion, bool includeVersionChanges = false) {
		var bRes = false;
		this.ExecuteSync(conn => {
			if (conn == null)
				return;
			// Only Setting rows with this OID and an internal version above fromVersion, or from
			// it with includeVersionChanges, are read. The number is written into the SQL text,
			// while the id is bound as a parameter.
			long internalVersion = GetInternalVersionByVersion(fromVersion);
			var symbol = (includeVersionChanges) ? ">=" : ">";

			using var command = new SQLiteCommand(conn) {
				CommandText =
					$"SELECT {nameof(JournalRecord.ValuesData)} FROM {JournalTableName} WHERE {nameof(JournalRecord.InternalVersion)} {symbol} {internalVersion} AND " +
					$"  {nameof(JournalRecord.TableName)} = 'Setting' AND OID = @settingsId"
			};
			command.Parameters.AddWithValue("settingsId", renamedFileSettingsId);
			using var reader = command.ExecuteReader();
			while (!bRes && reader.Read()) {
				var jsonValuesData = reader.GetString(0);
				if (!string.IsNullOrEmpty(jsonValuesData)) {
					var valuesData = DeserializeDictionary("Setting", jsonValuesData);
					// IsFilePathesEqual returns a nullable result; null counts as no match.
					bRes = FileUtils.IsFilePathesEqual(renamedFile, valuesData.GetValueOrDefault("StringValue") as string).GetValueOrDefault();
				}
			}
		});
		return bRes;
	}
}
