/*
 * Keeps the provider's prepared commands and private command cache in step with the connection of
 * the shared database queue. Handlers for temporary close, reopen and schema change are registered
 * as weak event handlers. A close disposes the cached commands and releases the private cache. A
 * reopen rebuilds the commands and re-creates the temp tracking triggers if this instance had
 * them. A schema change rebuilds the commands in place.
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

partial class SqLiteJournalProvider {

	private void SubscribeDatabaseQueueConnectionEvents()
	{
		WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(_databaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);
		WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(_databaseQueue, "ConnectionReopened", DatabaseQueue_ConnectionReopened);
		WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(_databaseQueue, "OnDatabaseSchemaChanged", DatabaseQueue_OnDatabaseSchemaChanged);
	}

	private void UnsubscribeDatabaseQueueConnectionEvents()
	{
		WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(_databaseQueue, "ConnectionTemporaryClosed", DatabaseQueue_ConnectionTemporaryClosed);
		WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(_databaseQueue, "ConnectionReopened", DatabaseQueue_ConnectionReopened);
	}

	protected virtual void DatabaseQueue_ConnectionTemporaryClosed(object sender, EventArgs e)
	{
		DisposeCommands();

		// ReleaseRef gives back this instance's reference. Nulling the field makes
		// GetExecuteSyncCmdCache create a fresh private cache on the next ExecuteSync.
		if (_privateCommandCache != null)
		{
			_privateCommandCache.ReleaseRef();
			_privateCommandCache = null;
		}
	}

	/// <summary>
	/// The temp triggers went with the closed connection, so those this instance had are made again.
	/// </summary>
	protected virtual void DatabaseQueue_ConnectionReopened(object sender, EventArgs e)
	{
		InitializeCommands();
		// Clearing the list before the call is what lets CreateTrackingTempTriggers run again,
		// because it returns at once while the list is set.
		if (_triggersToDelete != null) {
			_triggersToDelete = null;
			ExecuteSync(conn => {
				if (conn != null)
					CreateTrackingTempTriggers(conn);
			});
		}
	}

	protected virtual void DatabaseQueue_OnDatabaseSchemaChanged(object sender, EventArgs e)
	{
		DisposeCommands();
		InitializeCommands();
	}
}
