/*
 * Public entry points that create or drop the temp tracking triggers on the main queue's
 * connection. Both log before checking for a connection and do nothing without one.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider;

using System.Data.Common;
using System.Data.SQLite;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Shared;
using FTM.Shared.CloudSerialization;
using FTM.Shared.Disposables;
using FTM.Data.DF.Utils;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.Cloud;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions;

partial class SqLiteJournalProvider {

	#region TrackingForDeletedTable Implementation
	public void CreateTrackingForDeletedTableTriggers() {
		this.ExecuteSync(conn => {
			WriteToLog("SqLiteJournalProvider: CreateTrackingForDeletedTableTriggers");
			if (conn == null)
				return;

			CreateTrackingTempTriggers(conn);
		});
	}

	public void DropTrackingForDeletedTableTriggers() {
		this.ExecuteSync(conn => {
			WriteToLog("SqLiteJournalProvider: DropTrackingForDeletedTableTriggers");
			if (conn == null)
				return;

			DeleteTrackingTempTriggers(conn);
		});
	}
	#endregion // TrackingForDeletedTable implementation
}
