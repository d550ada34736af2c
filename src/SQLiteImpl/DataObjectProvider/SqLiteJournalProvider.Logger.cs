/*
 * Provides WriteToLog, which the provider's methods call with trace text; its body is empty, so
 * those messages go nowhere.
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

partial class SqLiteJournalProvider {

	#region WriteToLog

	private void WriteToLog(string text) {
    }

	#endregion // WriteToLog
}
