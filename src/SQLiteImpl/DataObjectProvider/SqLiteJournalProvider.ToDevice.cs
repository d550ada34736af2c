/*
 * Reads journal changes for callers, as dictionaries or as JournalRecord objects, and replays
 * changes on the data tables. The "and start new" methods close the current version by starting a
 * new one on the journal queue, and retry while SQLite reports busy. They then read from the
 * requested version up to, but not including, the new one. All reads go through
 * GetChangesFromVersionImpl, which pages large ranges with a temporary index on Time. The
 * executer-based JournalRecord reads also pass through AnalyzeChanges.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Threading;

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

	#region Journal read

	/// <summary>
	/// Runs on the journal queue. It returns null when the queue hands out no connection.
	/// </summary>
	public List<Dictionary<string, object>> ChangesFromVersion(string version, bool includeVersionChanges = false) {
		List<Dictionary<string, object>> result = null;
		ExecuteSyncOnJournalQueue(conn => {
			if (conn == null)
				return;
			result = GetChangesFromVersion(conn, version, null, includeVersionChanges);
		});
		return result;
	}

	/// <summary>
	/// Returns the version current on entry, the version current afterwards, and the changes from
	/// version up to the new one. With no rows after version, no new version starts, start and stop
	/// are equal, and changes stays null. Example: current V2 at internal 2 with rows after version
	/// starts V3 at internal 3. The changes then cover internal numbers above that of version and
	/// below 3.
	/// </summary>
	public (string currentVersionStart, string currentVersionStop, List<Dictionary<string, object>> changes)
		ChangesFromVersionAndStartNew(string version, bool includeVersionChanges = false,
			string nextCurrentVersion = null) {
		WriteToLog("SqLiteJournalProvider: ChangesFromVersionAndStartNew START");

		List<Dictionary<string, object>> changes = null;
		string internalVersionStart = null;
		string internalVersionStop = null;

		var repeatOnBusy = false;
		// Only an SQLite Busy error wrapped by ExecuteSyncOnJournalQueue makes the step run again;
		// any other failure propagates.
		do {
			try {
				ExecuteSyncOnJournalQueue(conn => {
					if (conn == null)
						return;

					var versions = GetInternalAndCurrentJournalVersions();
					WriteToLog($"SqLiteJournalProvider: ExecuteSyncOnJournalQueue  START versions.journalVersion-{versions.journalVersion},  versions.internalVersion-{versions.internalVersion}");
					internalVersionStart = versions.journalVersion;

					var hasChanges = HasChangesFromVersionImpl(version, includeVersionChanges);
					if (hasChanges) {
						// A supplied nextCurrentVersion becomes the new version name; otherwise a
						// fresh GUID string is used.
						if (nextCurrentVersion == null)
							nextCurrentVersion = GuidToCrossPlatformString(Guid.NewGuid());
						internalVersionStop = nextCurrentVersion;
						StartNewJournalVersion(conn, nextCurrentVersion);
					}
					else {
						internalVersionStop = internalVersionStart;
					}

					WriteToLog("SqLiteJournalProvider: ExecuteSyncOnJournalQueue FINISH");
				});

				repeatOnBusy = false;
			} catch (DataIsNotAvailableException ex)
				when (ex.InnerException is SQLiteException exceptionSqliteEx &&
				      exceptionSqliteEx.ResultCode == SQLiteErrorCode.Busy) {
				repeatOnBusy = true;
			}
		} while (repeatOnBusy);

		// Changes are read only when a new version was started; the comparison ignores case, as
		// the Version columns are NOCASE. A null start version (no connection) skips the read.
		if(internalVersionStart?.Equals(internalVersionStop, StringComparison.OrdinalIgnoreCase) is false) {
			WriteToLog("SqLiteJournalProvider: ExecuteSync Before");
			// Makes one round trip through the main queue before the changes are read on the
			// journal queue.
			ExecuteSync(conn => { });
			WriteToLog("SqLiteJournalProvider: ExecuteSync After");
			ExecuteSyncOnJournalQueue(conn => {
				// toVersion is the new version, so the read stops just below its internal number,
				// and rows added to it meanwhile are left out.
				changes = GetChangesFromVersion(conn, version, null, includeVersionChanges,
					internalVersionStop); //#654481
			});
			WriteToLog("SqLiteJournalProvider: GetChangesFromVersion");
		}
		WriteToLog("SqLiteJournalProvider: ChangesFromVersionAndStartNew FINISH");

		return (internalVersionStart, internalVersionStop, changes);
	}

	/// <summary>
	/// Returns false when no connection is handed out.
	/// </summary>
	public bool HasChangesFromVersion(string version, bool includeVersionChanges = false)
	{
		var bRes = false;
		ExecuteSyncOnJournalQueue(conn => {
			if (conn == null)
				return;

			bRes = HasChangesFromVersionImpl(version, includeVersionChanges);
		});
		return bRes;

	}

	/// <summary>
	/// Includes the rows of the current version itself. It returns an empty list rather than null
	/// when there is no journal or connection.
	/// </summary>
	public List<Dictionary<string, object>> CurrentChanges() {
		List<Dictionary<string, object>> result = null;
		if (CurrentJournalVersion != null)
			ExecuteSync(conn => {
				if (conn == null)
					return;

				result = GetChangesFromVersion(conn, CurrentJournalVersion, null, true);
			});
		return result ?? new List<Dictionary<string, object>>();
	}

	public List<JournalRecord> CurrentChangesItems() {
		if (CurrentJournalVersion == null) return new List<JournalRecord>();
		// Passing ExecuteSync as the executer runs the read on the main queue, and the result is
		// filtered through AnalyzeChanges.
		return GetChangeRecordsFromVersion(ExecuteSync, CurrentJournalVersion, null, true);
	}

	public List<JournalRecord> ChangesItemsFromVersion(string version,
		bool includeVersionChanges = false) {
		return GetChangeRecordsFromVersion(ExecuteSync, version, null, includeVersionChanges);
	}

	/// <summary>
	/// Same flow as ChangesFromVersionAndStartNew, yielding JournalRecord objects read without
	/// AnalyzeChanges.
	/// </summary>
	public (string currentVersionStart, string currentVersionStop, List<JournalRecord> changes)
		ChangesItemsFromVersionAndStartNew(string version, bool includeVersionChanges = false,
			string nextCurrentVersion = null) {

		WriteToLog("SqLiteJournalProvider: ChangesItemsFromVersionAndStartNew START");

		List<JournalRecord> changes = null;
		string internalVersionStart = null;
		string internalVersionStop = null;

		var repeatOnBusy = false;
		do {
			try {
				ExecuteSyncOnJournalQueue(conn => {
					if (conn == null)
						return;
					var versions = GetInternalAndCurrentJournalVersions();

					WriteToLog($"SqLiteJournalProvider: ExecuteSyncOnJournalQueue ExecuteSyncOnJournalQueue  START  versions.journalVersion-{versions.journalVersion},  versions.internalVersion-{versions.internalVersion}");
					internalVersionStart = versions.journalVersion;

					var hasChanges = HasChangesFromVersionImpl(version, includeVersionChanges);
					if (hasChanges) {
						if (nextCurrentVersion == null)
							nextCurrentVersion = GuidToCrossPlatformString(Guid.NewGuid());
						internalVersionStop = nextCurrentVersion;
						StartNewJournalVersion(conn, nextCurrentVersion);
					}
					else
						internalVersionStop = internalVersionStart;
					WriteToLog("SqLiteJournalProvider: ExecuteSyncOnJournalQueue ExecuteSyncOnJournalQueue  START FINISH");
				});
				repeatOnBusy = false;
			} catch (DataIsNotAvailableException ex)
				when (ex.InnerException is SQLiteException exceptionSqliteEx &&
				      exceptionSqliteEx.ResultCode == SQLiteErrorCode.Busy) {
				repeatOnBusy = true;
			}
		} while (repeatOnBusy);
		if (internalVersionStart?.Equals(internalVersionStop, StringComparison.OrdinalIgnoreCase) is false)
		{
			WriteToLog("SqLiteJournalProvider: ExecuteSync Before");
			ExecuteSync(conn => { });
			WriteToLog("SqLiteJournalProvider: ExecuteSync After");
			ExecuteSyncOnJournalQueue(conn => {
				changes = GetChangeRecordsFromVersion(conn, version, null, includeVersionChanges,
						internalVersionStop);
			});
			WriteToLog("SqLiteJournalProvider: GetChangeRecordsFromVersion");
		}
		WriteToLog("SqLiteJournalProvider: ChangesItemsFromVersionAndStartNew FINISH");
		return (internalVersionStart, internalVersionStop, changes);
	}
	#endregion // Journal read

	#region Get changes logic

	private List<Dictionary<string, object>> GetChangesFromVersion(SQLiteConnection conn, string version,
		string changesTableName = null, bool includeChangesInVersion = false, string toVersion = null) {
		return GetChangesFromVersionImpl<Dictionary<string, object>>(ReadJournalRecord, conn, version,
			changesTableName, includeChangesInVersion, toVersion);
	}

	/// <summary>
	/// Runs the read through the given executer and then keeps what AnalyzeChanges passes. If the
	/// executer never calls back, changesObjects stays null and the result is an empty list.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private List<JournalRecord> GetChangeRecordsFromVersion(
		Action<Action<SQLiteConnection>> executer,
		string version, string changesTableName = null,
		bool includeChangesInVersion = false, string toVersion = null) {
		List<JournalRecord> changesObjects = null;
		executer(conn => { changesObjects = GetChangeRecordsFromVersion(conn, version, changesTableName, includeChangesInVersion, toVersion); } );

		return AnalyzeChanges(changesObjects).ToList();
	}

	private List<JournalRecord> GetChangeRecordsFromVersion(SQLiteConnection conn, string version,
		string changesTableName = null,
		bool includeChangesInVersion = false, string toVersion = null) {
		return GetChangesFromVersionImpl<JournalRecord>(ReadJournalChangesRecord, conn, version, changesTableName,
			includeChangesInVersion, toVersion);
	}

	/// <summary>
	/// Maps the version names to internal numbers and checks whether the range reaches
	/// JournalPaginationThreshold rows. If so, it creates a temporary index on Time and reads pages
	/// of JournalPaginationPageSize, pausing 250 ms between pages; otherwise a single unbounded
	/// query runs. The index is dropped in finally. Example: 120,000 matching rows are read at
	/// offsets 0, 20000 and so on up to 100000. Since that last page is full, one more empty page
	/// is read before the loop ends.
	/// </summary>
	private List<T> GetChangesFromVersionImpl<T>(Func<IDataReader, IList<string>, T> changeReader, SQLiteConnection conn, string version,
		string changesTableName = null, bool includeChangesInVersion = false, string toVersion = null) {
		List<T> changesObjects = new List<T>();
		long startVersionInternal = GetInternalVersionByVersion(version);
		long? endNotIncludedInternalVersion = null;
		if (toVersion != null)
			endNotIncludedInternalVersion = GetInternalVersionByVersion(toVersion);

		var usePagination = IsPaginatingRequired(startVersionInternal, conn, changesTableName, includeChangesInVersion, endNotIncludedInternalVersion);

		var indexName = default(string);
		if (usePagination)
			indexName = CreateIndexForChangesReading(conn);
		try {
			var hasMoreRecords = false;
			long? overallIndex = usePagination ? 0 : null;
			long? limit = usePagination ? JournalPaginationPageSize : null;
			// Column names come from the first page that has rows and are reused for the later
			// pages.
			var cachedColumnNames = new List<string>();
			do {
				hasMoreRecords = GetPageOfChangeRecordsFromVersion(changesObjects, changeReader, conn, startVersionInternal,
					changesTableName, includeChangesInVersion, endNotIncludedInternalVersion, ref overallIndex, limit, cachedColumnNames);
				if (usePagination && hasMoreRecords)
					Thread.Sleep(250);
			} while (hasMoreRecords);
		}
		finally {
			DropIndex(conn, indexName);
		}
		return changesObjects;
	}

	/// <summary>
	/// Appends each row through changeReader and advances overallIndex by the number read. It
	/// reports more rows only when a page came back full; without a limit it reports false.
	/// </summary>
	private bool GetPageOfChangeRecordsFromVersion<T>(IList<T> changesObjects, Func<IDataReader, IList<string>, T> changeReader,
		SQLiteConnection conn, long startInternalVersion,
		string changesTableName, bool includeChangesInVersion, long? endNotIncludedInternalVersion,
		ref long? overallIndex, long? limit, List<string> cachedColumnNames) {
		using (var command = GetChangesFromVersionCommand(startInternalVersion, conn, changesTableName,
			includeChangesInVersion, endNotIncludedInternalVersion, overallIndex, limit)) {
			using (var sqlReader = command.ExecuteReader()) {
				if (sqlReader.HasRows && cachedColumnNames.Count == 0)
					cachedColumnNames.AddRange(GetColumnNames(sqlReader));
				int recordsCount = 0;
				while (sqlReader.Read()) {
					changesObjects.Add(changeReader(sqlReader, cachedColumnNames));
					++recordsCount;
				}
				if (overallIndex != null)
					overallIndex += recordsCount;
				return limit != null && limit != 0 && recordsCount >= limit;
			}
		}
	}

	private string CreateIndexForChangesReading(SQLiteConnection conn) {

		// A new GUID in the name gives each call its own index.
		var indexName = "JTIDX_" + Guid.NewGuid().ToString("N");
		using (var command = new SQLiteCommand("CREATE INDEX " + indexName + " ON Journal (Time)", conn)) {
			command.ExecuteNonQuery();
		}
		return indexName;
	}

	private void DropIndex(SQLiteConnection conn, string indexName) {
		if (indexName is null)
			return;

		// Errors while dropping are ignored, so this finally step cannot replace an exception
		// already in flight.
		try {
			using var command = new SQLiteCommand("DROP INDEX IF EXISTS " + indexName, conn);
			command.ExecuteNonQuery();
		}
		catch {
		}
	}
	/// <summary>
	/// Builds the filter shared by the count and page queries. The start bound is exclusive unless
	/// includeChangesInVersion is set, the end bound is always exclusive, and the table filter is
	/// optional. Only parameter names are appended, so the callers add the matching parameters.
	/// </summary>
	private void AddGetChangesFromVersionWhereCondition(StringBuilder queryString, string changesTableName = null, 
		bool includeChangesInVersion = false, long? endNotIncludedInternalVersion = null) {
		var symbol = (includeChangesInVersion) ? ">=" : ">";
		queryString.Append("InternalVersion" + symbol + "@startVersion");
		if (endNotIncludedInternalVersion != null)
			queryString.Append(" AND InternalVersion<@endNotIncludedInternalVersion");

		if (changesTableName != null)
			queryString.Append(" AND TableName=@changesTableName");
	}

	/// <summary>
	/// Rows are ordered by RowId, so consecutive pages continue where the previous one stopped.
	/// With an offset, the "LIMIT offset,count" form is used, and a null limit becomes 0 there. The
	/// caller owns and disposes the returned command.
	/// </summary>
	private SQLiteCommand GetChangesFromVersionCommand(long startinternalVersion,
		SQLiteConnection connection, string changesTableName = null,
		bool includeChangesInVersion = false, long? endNotIncludedInternalVersion = null
		, long? offset = null, long? limit = null) {
		StringBuilder queryString = new StringBuilder();
		queryString.Append($"SELECT * FROM Journal WHERE ");
		AddGetChangesFromVersionWhereCondition(queryString, changesTableName, includeChangesInVersion, endNotIncludedInternalVersion);
		queryString.Append(" ORDER BY RowId ASC");

		if (offset != null) {
			if (limit == null)
				limit = 0;
			queryString.Append($" LIMIT {offset},{limit}");
		}
		else if (limit != null)
			queryString.Append($" LIMIT {limit}");

		var command = new SQLiteCommand(queryString.ToString(), connection);

		command.Parameters.AddWithValue("startVersion", startinternalVersion);
		if (endNotIncludedInternalVersion != null)
			command.Parameters.AddWithValue("endNotIncludedInternalVersion", endNotIncludedInternalVersion.Value);
		if (changesTableName != null)
			command.Parameters.AddWithValue("changesTableName", changesTableName);
		return command;
	}

	/// <summary>
	/// The LIMITed subquery stops counting at JournalPaginationThreshold, so a count equal to the
	/// threshold means the range holds at least that many rows.
	/// </summary>
	private bool IsPaginatingRequired(long startinternalVersion,
		SQLiteConnection conn, string changesTableName = null, bool includeChangesInVersion = false,
		long? endNotIncludedInternalVersion = null) {
		StringBuilder queryString = new StringBuilder();
		queryString.Append($"SELECT COUNT() FROM (SELECT RowId FROM Journal WHERE ");
		AddGetChangesFromVersionWhereCondition(queryString, changesTableName, includeChangesInVersion, endNotIncludedInternalVersion);
		queryString.Append($" LIMIT {JournalPaginationThreshold})");
		using var command = _commandCache.GetCommand(queryString.ToString());
		command.Object.Parameters.AddWithValue("startVersion", startinternalVersion);
		if (endNotIncludedInternalVersion != null)
			command.Object.Parameters.AddWithValue("endNotIncludedInternalVersion", endNotIncludedInternalVersion.Value);
		if (changesTableName != null)
			command.Object.Parameters.AddWithValue("changesTableName", changesTableName);
		return command.Object.ExecuteScalar().ToInt64() == JournalPaginationThreshold;
	}

	private void ApplyChanges(JournalRecord change,
		SQLiteConnection connection) {
		switch (change.OperationType) {
			case OperationType.Insert:
				var insertValues = change.ValuesData.ToList();
				using (var command = new SQLiteCommand(
						   $"INSERT OR REPLACE INTO {QuoteIdentifier(change.TableName)} ({string.Join(",", insertValues.Select(x => QuoteIdentifier(x.Key)))}) VALUES ({string.Join(",", insertValues.Select((x, i) => "@p" + i))})",
						   connection)) {
					for (int i = 0; i < insertValues.Count; i++) {
						command.Parameters.AddWithValue("p" + i, insertValues[i].Value);
					}

					command.ExecuteNonQuery();
				}
				break;
			case OperationType.Update:
				var valuesData = change.ValuesData.Where(x => String.Compare(x.Key, "id", StringComparison.InvariantCultureIgnoreCase) != 0).ToList();
				using (var command =
					new SQLiteCommand(
						$"UPDATE {QuoteIdentifier(change.TableName)} SET {string.Join(",", valuesData.Select((x, i) => QuoteIdentifier(x.Key) + "=@p" + i))} WHERE OID=@id",
						connection)) {
					command.Parameters.AddWithValue("id", change.Id);
					for (int i = 0; i < valuesData.Count; i++) {
						command.Parameters.AddWithValue("p" + i, valuesData[i].Value);
					}

					command.ExecuteNonQuery();
				}
				break;
			case OperationType.Delete:
				using (var command =
					new SQLiteCommand($"DELETE FROM {QuoteIdentifier(change.TableName)} WHERE OID=@id", connection)) {
					command.Parameters.AddWithValue("id", change.Id);
					command.ExecuteNonQuery();
				}
				break;
		}
	}

	/// <summary>
	/// Wraps the name in double quotes and doubles any inner quote, so a"b becomes "a""b".
	/// </summary>
	private static string QuoteIdentifier(string name) {
		if (name == null)
			throw new ArgumentNullException(nameof(name));
		return "\"" + name.Replace("\"", "\"\"") + "\"";
	}

	/// <summary>
	/// Builds a column-to-value map for one row. Type becomes an OperationType, and ValuesData is
	/// parsed with the row's table name, which is looked up by column index if TableName has not
	/// been met yet. Other columns are copied as read.
	/// </summary>
	private Dictionary<string, object> ReadJournalRecord(IDataReader sqlReader, IList<string> columnNames) {
		var dict = new Dictionary<string, object>();
		string tableName = null;
		for (int i = 0; i < sqlReader.FieldCount; i++) {
			switch (columnNames[i]) {
				case nameof(JournalRecord.TableName):
					dict[columnNames[i]] = sqlReader.GetValue(i);
					tableName = dict[columnNames[i]] as string;
					break;
				case "Type":
					dict[columnNames[i]] = (OperationType)sqlReader.GetValue(i).ToInt32();
					break;
				case nameof(JournalRecord.ValuesData):
					if (tableName == null) {
						int index = columnNames.IndexOf(nameof(JournalRecord.TableName));
						if (index >= 0) {
							tableName = sqlReader.GetValue(index) as string;
						}
					}
					dict[columnNames[i]] = GetDictionaryFromJson(sqlReader, i, tableName);
					break;
				default:
					dict[columnNames[i]] = sqlReader.GetValue(i);
					break;
			}
		}
		return dict;
	}

	/// <summary>
	/// Lazily yields every table name in sqlite_master. The command and reader stay open until
	/// enumeration finishes or is abandoned.
	/// </summary>
	protected IEnumerable<string> EnumerateTableList(SQLiteConnection connection) {
		using var cmd = new SQLiteCommand(@"SELECT name FROM sqlite_master WHERE type = 'table'", connection);
		using var reader = cmd.ExecuteReader();

		while (reader.Read())
			yield return reader.GetString(0);
	}

	/// <summary>
	/// Reads record to JournalDetail
	/// </summary>
	/// <param name="reader">Data reader</param>
	/// <param name="columnNames">Column names list</param>
	/// <returns>JournalDetail record</returns>
	private JournalRecord ReadJournalChangesRecord(IDataReader reader, IList<string> columnNames) {

		JournalRecord change = new JournalRecord();
		// Unlisted columns are ignored. ValuesData is deserialized as soon as its column is
		// reached, using the TableName read so far, which relies on TableName preceding ValuesData
		// as in the Journal column order.
		for (int i = 0; i < reader.FieldCount; i++) {
			var columnName = columnNames[i];
			string jsonValuesData = null;
			switch (columnName) {
				case nameof(JournalRecord.Version):
					change.Version = reader.GetString(i);
					break;
				case nameof(JournalRecord.InternalVersion):
					change.InternalVersion = reader.GetInt32(i);
					break;
				case nameof(JournalRecord.Time):
					change.Time = SQLiteDateTimeConverter.FromUnixEpochPreciseTime(reader.GetDouble(i));
					break;
				case "Type":
					change.OperationType = (OperationType)reader.GetInt32(i);
					break;
				case nameof(JournalRecord.TableName):
					change.TableName = reader.GetString(i);
					break;
				case "OID":
					change.Id = reader.GetInt64(i);
					break;
				case nameof(JournalRecord.ValuesData):
					// A NULL ValuesData is passed on as an empty string.
					jsonValuesData = reader.IsDBNull(i) ? string.Empty : reader.GetString(i);
					break;
			}

			if (jsonValuesData != null) {
				change.ValuesData = DeserializeDictionary(change.TableName, jsonValuesData);
			}
		}
		return change;
	}

	private Dictionary<string, object> GetDictionaryFromJson(IDataReader reader, int fieldNumber, string tableName) {
		// A NULL column is passed to DeserializeDictionary as an empty string, and the result is
		// copied into a new dictionary.
		var jsonValuesData = reader.IsDBNull(fieldNumber) ? string.Empty : reader.GetString(fieldNumber);
		return DeserializeDictionary(tableName, jsonValuesData).ToDictionary(x => x.Key, x => x.Value);
	}
	#endregion // ToDevice
}
