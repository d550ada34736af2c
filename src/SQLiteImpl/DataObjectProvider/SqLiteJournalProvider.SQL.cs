/*
 * Low-level Journal commands and scalar helpers. The Execute* methods fill the parameters of the
 * lazy commands built in InitializeCommands and run them on the connection those commands were
 * built for. GetUid and GetId map between a row's OID and UID through the thread's command cache.
 * The ExecuteScalar helpers turn null or DBNull results into a default.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System;
using System.Collections.Generic;
using System.Data;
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

	#region Table operations

	/// <summary>
	/// Time is stamped with the current UTC time. Raw values are serialized as plain JSON, others
	/// through the table's ValuesDataConverter.
	/// </summary>
	private void ExecuteInsert(long id, OperationType operationType, string tableName, string version,
		long internalVersion, IDictionary<string, object> dicValuesData, bool isTheValuesRaw) {
		_insertCommand.Value.Parameters["version"].Value = version;
		_insertCommand.Value.Parameters["internalVersion"].Value = internalVersion;
		_insertCommand.Value.Parameters["Time"].Value = SQLiteDateTimeConverter.ToUnixEpochPreciseTime(DateTime.UtcNow);
		_insertCommand.Value.Parameters["Type"].Value = (int)operationType;
		_insertCommand.Value.Parameters["TableName"].Value = tableName;
		_insertCommand.Value.Parameters["id"].Value = id;
		string valuesDataStr = !isTheValuesRaw ? SerializeDictionary(tableName, dicValuesData) : SerializeDictionary(dicValuesData);
		_insertCommand.Value.Parameters["ValuesData"].Value = valuesDataStr;
		_insertCommand.Value.ExecuteNonQuery();
	}

	/// <summary>
	/// Removes only the Update rows of the object in the version and keeps any Insert row, so a
	/// merged Update can replace the earlier one.
	/// </summary>
	private void ExecuteRemoveOnlyWithUpdateOperation(long id, string version, string tableName) {
		_removeCommandOnlyWithUpdateOperation.Value.Parameters["version"].Value = version;
		_removeCommandOnlyWithUpdateOperation.Value.Parameters["id"].Value = id;
		_removeCommandOnlyWithUpdateOperation.Value.Parameters["tableName"].Value = tableName;
		_removeCommandOnlyWithUpdateOperation.Value.ExecuteNonQuery();
	}

	/// <summary>
	/// Removes every row of the object in the version, whatever its type.
	/// </summary>
	private void ExecuteRemove(long id, string version, string tableName) {
		_removeCommand.Value.Parameters["version"].Value = version;
		_removeCommand.Value.Parameters["id"].Value = id;
		_removeCommand.Value.Parameters["tableName"].Value = tableName;
		_removeCommand.Value.ExecuteNonQuery();
	}

	private void ExecuteUpdate(long id, OperationType operationType, string tableName, string version,
		long internalVersion, IDictionary<string, object> dicValuesData, SQLiteConnection conn, bool isTheValuesRaw) {
		_updateCommand.Value.Parameters["version"].Value = version;
		_updateCommand.Value.Parameters["internalVersion"].Value = internalVersion;
		_updateCommand.Value.Parameters["Type"].Value = operationType;
		_updateCommand.Value.Parameters["tableName"].Value = tableName;
		string valuesDataStr = !isTheValuesRaw ? SerializeDictionary(tableName, dicValuesData) : SerializeDictionary(dicValuesData);
		_updateCommand.Value.Parameters["ValuesData"].Value = valuesDataStr;
		_updateCommand.Value.Parameters["id"].Value = id;
		_updateCommand.Value.ExecuteNonQuery();
	}

	/// <summary>
	/// As an iterator, nothing runs until the result is enumerated, and the shared _selectCommand
	/// parameters are set at that moment.
	/// </summary>
	private IEnumerable<JournalRecord> GetJournalRecord(long id, string version, string tableName) {
		_selectCommand.Value.Parameters["id"].Value = id;
		_selectCommand.Value.Parameters["version"].Value = version;
		_selectCommand.Value.Parameters["tableName"].Value = tableName;
		using var sqlReader = _selectCommand.Value.ExecuteReader(CommandBehavior.SingleRow);
		string[] columnNames = null;
		if (sqlReader.HasRows)
			columnNames = GetColumnNames(sqlReader);
		while (sqlReader.Read())
			yield return ReadJournalChangesRecord(sqlReader, columnNames);
	}

	private Guid? GetUid(string tableName, long objectId, SQLiteConnection conn)
	{
		var sqlText = "SELECT UID FROM " + tableName + " WHERE OID=@objectId";
		using var command = _commandCache.GetCommand(sqlText);
		command.Object.Parameters.AddWithValue("objectId", objectId);

		// A missing UID, or one that is not a GUID string, comes back as Guid.Empty rather than
		// null.
		return Guid.TryParse(command.Object.ExecuteScalar() as string, out var result) is true
			? (Guid?)result
			: Guid.Empty;
	}

	private long? GetId(string tableName, string uid, SQLiteConnection conn)
	{
		var sqlText = "SELECT OID FROM " + tableName + " WHERE UID=@uid";
		using var command = _commandCache.GetCommand(sqlText);
		command.Object.Parameters.AddWithValue("@uid", uid);

		// No matching row gives null.
		return command.Object.ExecuteScalar()?.ToInt64();
	}

	#endregion // Table operations

	#region SQLite Specific

	private void ExecuteNonQuery(string query, SQLiteConnection conn) {
		using (var command = new SQLiteCommand(query, conn))
			command.ExecuteNonQuery();
	}

	/// <summary>
	/// Any result that is not a T, DBNull included, yields defaultValue.
	/// </summary>
	private T ExecuteScalar<T>(SQLiteCommand sqlCommand, T defaultValue = null)
		where T : class {
		T result = (sqlCommand.ExecuteScalar() as T) ?? defaultValue;
		return result;
	}

	/// <summary>
	/// Null and DBNull yield defaultValue. Any other value is unboxed straight to T, so its boxed
	/// type must be exactly T; for example, a boxed Int64 unboxes only as long.
	/// </summary>
	private T ExecuteScalarValue<T>(SQLiteCommand sqlCommand, T defaultValue = default(T))
		where T : struct
	{
		T result = defaultValue;
		var value = sqlCommand.ExecuteScalar();
		if (value != null && value != DBNull.Value)
			result = (T)value;
		return result;
	}

	private T ExecuteScalarValue<T>(string query, SQLiteConnection conn, T defaultValue)
		where T : struct
	{
		using var command = new SQLiteCommand(query, conn);
		return ExecuteScalarValue(command, defaultValue);
	}
	#endregion // SQLite Specific
}
