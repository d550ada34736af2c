using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjectProvider.Journal;
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Adds table-level operation logging, trigger management and scoped switches on top of
    /// IJournalProvider.
    /// </summary>
    public interface ISQLiteJournalProvider : IJournalProvider
    {
        /// <summary>
        /// Adding information about changes
        /// </summary>
        /// <param name="tableName"> name of the table (this parameter is optional)</param>
        /// <param name="operationType">Type of the operation to be loged</param>
        /// <param name="objectId">object id</param>
        /// <param name="values">deiction of object name and its value</param>
        void AddOperation(string tableName, OperationType operationType, long objectId, IDictionary<string, object> values);

        /// <summary>
        /// Same arguments as AddOperation, but the values are recorded raw.
        /// </summary>
        void AddOperationWithRawValues(string tableName, OperationType operationType, long objectId, IDictionary<string, object> values);

        /// <summary>
        /// Check this before logging operations for a table.
        /// </summary>
        bool IsTableSupported(string tableName);

        void CopyChangesFromDBTrackedChanges();

        bool DoesJournalContainRenameFile(string renamedFile, long renamedFileSettingsId, string fromVersion, bool includeVersionChanges = false);


        /// <summary>
        /// The triggers are created and dropped as a pair.
        /// </summary>
        void CreateTrackingForDeletedTableTriggers();
        void DropTrackingForDeletedTableTriggers();

        /// <summary>
        /// Each returns an IDisposable. Hold it in a using block for the span that needs the
        /// setting.
        /// </summary>
        IDisposable DisableInternalTransactionsCreation();
        IDisposable DisableUsingParallelAccessingToJournalTable();
    }
}
