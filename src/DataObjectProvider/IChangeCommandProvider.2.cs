/*
 * Declares database access for micro commands, extending IDetailedMicroCommandInfoProvider with
 * counting, creation with initial values, enumeration, lookup by macro command and removal of
 * deleted records.
 */
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;
using FTM.Shared.Commands;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// IChangeCommandProvider
    /// Интерфейс доступа к СУБД для Микрокоманд
    /// </summary>
    public interface IChangeCommandProvider : IDetailedMicroCommandInfoProvider
    {
        long GetCount();
        /// <summary>
        /// forceImmediate defaults to false, so a caller must pass true explicitly to request it.
        /// </summary>
        IDataObject CreateAndReturnObjectWithData(int tableId, long targetObjectId, IDictionary<string, object> initialValues, bool forceImmediate = false);
        IEnumerable<IDataObject> EnumerateAllObjects(bool useLongOperationQueue = false, IList<string> columnsToRead = null);
        IList<IDataObject> GetCommandsForMacroCommand(long macroCommandId);
        bool RemoveDeleted();
    }
}
