/*
 * Turns a single Insert, Update, Delete, Create or Drop into Journal rows for one version. Each
 * operation is folded into what that version already holds for the same table and object.
 * Record-level operations look up the object's first or last row through
 * _partiallyRecordInfoReader to decide whether to remove, merge or skip, and then call
 * InsertRecordLevelOperation. Table-level operations write a row with OID 0. ApplyMergedChanges
 * records incoming changes under an existing version and replays them on the data tables in one
 * transaction.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System;
using System.Collections.Generic;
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

	#region Apply Changes

	/// <summary>
	/// Operation types other than Insert, Update and Delete fall through the switch and write
	/// nothing.
	/// </summary>
	private void ApplyAddRecordLevelOperation(string tableName, OperationType operationType,
		long objectId, string version, long internalVersion, IDictionary<string, object> values,
		SQLiteConnection conn, bool isTheValuesRaw = false) {
		switch (operationType) {
			case OperationType.Insert:
				InsertInsertOperation(tableName, operationType, objectId, version, internalVersion, values, conn, isTheValuesRaw);
				break;
			case OperationType.Update:
				InsertUpdateOperation(tableName, operationType, objectId, version, internalVersion, values, conn, isTheValuesRaw);
				break;
			case OperationType.Delete:
				InsertDeleteOperation(tableName, operationType, objectId, version, internalVersion, values, conn, isTheValuesRaw);
				break;
		}
	}

	#endregion // Apply Changes

	#region Added operation

	/// <summary>
	/// An insert is appended without looking at earlier rows for the object.
	/// </summary>
	private void InsertInsertOperation(string tableName, OperationType operationType,
		long id, string version, long internalVersion, IDictionary<string, object> values, SQLiteConnection conn, bool isTheValuesRaw = false) {
		InsertRecordLevelOperation(id, operationType, tableName, version, internalVersion, values,
			false, true, conn, false, isTheValuesRaw);
	}

	/// <summary>
	/// Reads the object's latest row in this version. After an Update, the old Update row is
	/// removed and the old values are merged under the new ones, so keys the new call lacks keep
	/// their earlier values. Example: old {Name:A, Age:1} plus new {Name:B} is stored as {Name:B,
	/// Age:1}. After an Insert, a second row is appended and the Insert row stays. After a Delete,
	/// the update is rejected with ArgumentException.
	/// </summary>
	private void InsertUpdateOperation(string tableName, OperationType operationType,
		long id, string version, long internalVersion, IDictionary<string, object> values, SQLiteConnection conn, bool isTheValuesRaw = false) {
		bool recordExistAlready = false;
		bool itemExist = _partiallyRecordInfoReader.ReadLastRecord(id, version, tableName);
		try {
			if (itemExist) {
				var prevOperationType = _partiallyRecordInfoReader.GetOperationType();
				switch (prevOperationType) {
					case OperationType.Insert:
						break;
					case OperationType.Update:
						recordExistAlready = true;
						operationType = OperationType.Update;

						//#654525 #625201
						values = MergeDictionary(values, _partiallyRecordInfoReader.GetValuesData());
						break;

					case OperationType.Delete:
						throw new ArgumentException("Sended something for deleted record", nameof(operationType));
				}
			}
		}
		finally {
			// The reader must be closed before the next ReadFirstRecord or ReadLastRecord call,
			// since both throw while a read is open.
			_partiallyRecordInfoReader.FinishReading();
		}

		InsertRecordLevelOperation(id, operationType, tableName, version, internalVersion, values,
			recordExistAlready, true, conn, false, isTheValuesRaw);
	}

	/// <summary>
	/// Reads the object's first row in this version. With no row, the Delete is simply appended. If
	/// the first row is an Insert, the object was created within this version, so all its rows are
	/// removed and nothing is written. Otherwise all its rows are replaced by a single Delete.
	/// </summary>
	private void InsertDeleteOperation(string tableName, OperationType operationType, long id, string version,
		long internalVersion, IDictionary<string, object> values, SQLiteConnection conn, bool isTheValuesRaw = false) {
		bool insertNewRecordOperation = true;
		bool removeOldDeleteOperation = false;
		bool itemExist = _partiallyRecordInfoReader.ReadFirstRecord(id, version, tableName);
		try {
			if (itemExist) {
				removeOldDeleteOperation = true;
				if (_partiallyRecordInfoReader.GetOperationType() == OperationType.Insert) {
					insertNewRecordOperation = false;
				}
			}
		}
		finally {
			_partiallyRecordInfoReader.FinishReading();
		}
		InsertRecordLevelOperation(id, operationType, tableName, version, internalVersion, values,
			removeOldDeleteOperation, insertNewRecordOperation, conn, false, isTheValuesRaw);
	}

	/// <summary>
	/// Does nothing when no journal exists. An applyingForVersion that maps to internal version 0
	/// raises ArgumentException. Each change is journaled under that version and then applied to
	/// its data table, and a failure inside the loop rolls the whole transaction back.
	/// </summary>
	public void ApplyMergedChanges(IEnumerable<JournalRecord> changes, string applyingForVersion)
	{
		if (!IsJournalExist()) return;
		if (changes == null)
			throw new ArgumentNullException(nameof(changes));
		try {
			this.ExecuteSync(conn => {
				if (conn == null)
					return;
				var changeVersion = this.GetInternalVersionByVersion(applyingForVersion);
				if (changeVersion == 0)
					throw new ArgumentException($"applyingForVersion: version '{applyingForVersion}' is not found.");
				using (var trnsct = conn.BeginTransaction()) {
					try {
						foreach (var change in changes) {
							AddOperation(change.TableName, change.OperationType, change.Id, change.ValuesData, conn,
								applyingForVersion, changeVersion);
							this.ApplyChanges(change, conn);
						}
						trnsct.Commit();
					}
					catch (Exception) {
						trnsct.Rollback();
					}
				}
			});
		}
		// ExecuteSync wraps every exception, so the ArgumentException arrives as its inner one.
		catch (DataIsNotAvailableException exception) when (exception.InnerException is ArgumentException) {
			// Rethrows the inner ArgumentException with its original stack trace instead of the
			// wrapper.
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(exception.InnerException);
		}
		catch (Exception exception) when (exception is not ArgumentException) {
			throw new DataIsNotAvailableException("", exception);
		}
	}

	/// <summary>
	/// Any other operation type raises ArgumentException whose message is the parameter name.
	/// </summary>
	private void ApplyAddTableLevelOperation(OperationType operationType, string tableName, string version, long internalVersion,
		IDictionary<string, object> dicValuesData, SQLiteConnection conn)
	{
		switch (operationType) {
			case OperationType.Create:
				InsertCreateOperation(operationType, tableName, version, internalVersion, dicValuesData, conn);
				break;
			case OperationType.Drop:
				InsertDropOperation(operationType, tableName, version, internalVersion, dicValuesData, conn);
				break;
			default:
				throw new ArgumentException(nameof(operationType));
		}
	}

	/// <summary>
	/// First checks whether this version created the table, then removes every row of that table in
	/// the version. A table both created and dropped in one version therefore leaves no rows;
	/// otherwise a single Drop row remains. The removal and the insert share one transaction.
	/// </summary>
	private void InsertDropOperation(OperationType operationType, string tableName, string version, long internalVersion,
		IDictionary<string, object> dicValuesData, SQLiteConnection conn) {

		const string sqlText = @"SELECT TableName FROM Journal WHERE Version=@version AND TableName=@tableName AND Type=@type LIMIT 1";
		using var command =  _commandCache.GetCommand(sqlText);
		command.Object.Parameters.AddWithValue("version", version);
		command.Object.Parameters.AddWithValue("tableName", tableName);
		command.Object.Parameters.AddWithValue("type", (int)OperationType.Create);

		var existCreatedTable = (ExecuteScalar<string>(command.Object) != null);

		using (var transaction = conn.BeginTransaction()) {

			const string sqlText1 = @"DELETE From Journal WHERE Version=@version AND TableName=@tableName";
			using var cacheSlot1 = _commandCache.GetCommand(sqlText1);
			cacheSlot1.Object.Parameters.AddWithValue("version", version);
			cacheSlot1.Object.Parameters.AddWithValue("tableName", tableName);
			cacheSlot1.Object.ExecuteNonQuery();
			if (!existCreatedTable) {
				InsertTableLevelOperation(operationType, tableName, version, internalVersion, dicValuesData, conn);
			}
			transaction.Commit();
		}
	}

	/// <summary>
	/// Writes a Create row only when the version has no row for the table yet. If a row exists and
	/// the values carry IfNotExist set to false, the duplicate create raises ArgumentException. If
	/// the key is missing, the duplicate is ignored.
	/// </summary>
	private void InsertCreateOperation(OperationType operationType, string tableName, string version, long internalVersion,
		IDictionary<string, object> dicValuesData, SQLiteConnection conn) {
		const string sqlText = @"SELECT TableName FROM Journal WHERE Version=@version AND TableName=@tableName LIMIT 1";
		using var command = _commandCache.GetCommand(sqlText);
		command.Object.Parameters.AddWithValue("version", version);
		command.Object.Parameters.AddWithValue("tableName", tableName);
		var existCreatedTable = (ExecuteScalar<string>(command.Object) != null);
		if (existCreatedTable) {
			if (dicValuesData.ContainsKey("IfNotExist") && !(bool)dicValuesData["IfNotExist"])
				throw new ArgumentException(nameof(operationType));
		}
		else
			InsertTableLevelOperation(operationType, tableName, version, internalVersion, dicValuesData, conn);
	}

	/// <summary>
	/// Table-level rows store OID 0 and values serialized with the table's converter.
	/// </summary>
	private void InsertTableLevelOperation(OperationType operationType, string tableName, string version, long internalVersion,
		IDictionary<string, object> dicValuesData, SQLiteConnection conn)
	{
		const string sqlText = @"INSERT INTO Journal (Version, InternalVersion, Time, Type, TableName, OID, ValuesData) " +
							   "VALUES (@version, @internalVersion, @Time, @Type, @TableName, @ID, @ValuesData)";
		using var command = _commandCache.GetCommand(sqlText);
		command.Object.Parameters.AddWithValue("version", version);
		command.Object.Parameters.AddWithValue("internalVersion", internalVersion);
		command.Object.Parameters.AddWithValue("Time", SQLiteDateTimeConverter.ToUnixEpochPreciseTime(DateTime.UtcNow));
		command.Object.Parameters.AddWithValue("Type", operationType);
		command.Object.Parameters.AddWithValue("TableName", tableName);
		command.Object.Parameters.AddWithValue("ID", 0);
		var valuesDataStr = SerializeDictionary(tableName, dicValuesData);
		command.Object.Parameters.AddWithValue("ValuesData", valuesDataStr);
		command.Object.ExecuteNonQuery();
	}

	#endregion // Added operation
}
