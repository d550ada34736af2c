/*
 * Manages the temp triggers on Deleted, Deleted_Detail and, when possible, PersonPrivacy, which
 * call the bound add-operation SQL function. Creation and removal are paired through
 * _triggersToDelete. Removal drops exactly the recorded names and then clears the list, so a later
 * creation runs again.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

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

partial class SqLiteJournalProvider {

	#region Triggers over deleted and deleted_detail table

	/// <summary>
	/// Creates the temp triggers on Deleted and Deleted_Detail once per connection. The helper
	/// returns the create SQL and three trigger names, which are kept for dropping later.
	/// PersonPrivacy is optional: if it fails, its names are not recorded.
	/// </summary>
	private void CreateTrackingTempTriggers(SQLiteConnection conn) {
		if (_triggersToDelete != null)
			return;
		WriteToLog("SqLiteJournalProvider: CreateTrackingTempTriggers");
		var triggerCmds = SQLiteHelpers.CreateTrackingTempTriggersForTable(conn, "Deleted", _addOperationCustomFuncName, "Changes", true);
		using (var command = new SQLiteCommand(triggerCmds.Item1, conn))
			command.ExecuteNonQuery();
		// The list is assigned only after the Deleted triggers were created, so a failure there
		// leaves it null and a later call tries again.
		_triggersToDelete = new List<string>();
		_triggersToDelete.Add(triggerCmds.Item2);
		_triggersToDelete.Add(triggerCmds.Item3);
		_triggersToDelete.Add(triggerCmds.Item4);

		triggerCmds = SQLiteHelpers.CreateTrackingTempTriggersForTable(conn, "Deleted_Detail", _addOperationCustomFuncName, "Changes", true);
		using (var command = new SQLiteCommand(triggerCmds.Item1, conn))
			command.ExecuteNonQuery();
		_triggersToDelete.Add(triggerCmds.Item2);
		_triggersToDelete.Add(triggerCmds.Item3);
		_triggersToDelete.Add(triggerCmds.Item4);

		try {
			triggerCmds = SQLiteHelpers.CreateTrackingTempTriggersForTable(conn, "PersonPrivacy", _addOperationCustomFuncName, "Changes", true);
			using (var command = new SQLiteCommand(triggerCmds.Item1, conn))
				command.ExecuteNonQuery();
			_triggersToDelete.Add(triggerCmds.Item2);
			_triggersToDelete.Add(triggerCmds.Item3);
			_triggersToDelete.Add(triggerCmds.Item4);
		}
		catch {
			//In the case, when PersonPrivacy is virtual view
		}
	}

	private void DeleteTrackingTempTriggers(SQLiteConnection conn) {
		if (_triggersToDelete == null)
			return;
		WriteToLog("SqLiteJournalProvider: DeleteTrackingTempTriggers");
		// One command is reused with new text for each trigger. IF EXISTS keeps triggers that are
		// already gone, such as those lost with a closed connection, from raising an error.
		using (var command = conn.CreateCommand()) {
			foreach (var triggerName in _triggersToDelete) {
				command.CommandText = "DROP TRIGGER IF EXISTS " + triggerName;
				command.ExecuteNonQuery();
			}
		}
		// Clearing the list lets CreateTrackingTempTriggers build the triggers again.
		_triggersToDelete = null;
	}
	#endregion // Triggers over deleted and deleted_detail table
}
