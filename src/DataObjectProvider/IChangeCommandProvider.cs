/*
 * Stored change commands: counting, creating one for a table and target object from initial
 * values, enumerating, listing those of one macro command, and removing deleted ones with a limit
 * and cancellation.
 */
using FTM.Data.DF.DataObjects;
using FTM.Shared.Commands;
using System.Collections.Generic;
using System.Threading;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IChangeCommandProvider: IDetailedMicroCommandInfoProvider
	{
		long GetCount();
		IDataObject CreateAndReturnObjectWithData(int tableId, long targetObjectId, IDictionary<string, object> initialValues, bool forceImmediate = false);
		IEnumerable<IDataObject> EnumerateAllObjects(bool useLongOperationQueue = false, IList<string> columnsToRead = null);

		IList<IDataObject> GetCommandsForMacroCommand(long macroCommandId);

		bool RemoveDeleted(int? limit, CancellationToken ct);
	}
}
