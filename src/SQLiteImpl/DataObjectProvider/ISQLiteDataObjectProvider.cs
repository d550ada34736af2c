using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// This is internal and SQL-disposable, and it builds data objects from a SQLiteDataReader.
    /// </summary>
    internal interface ISQLiteDataObjectProvider : ISQLDisposable
    {
        /// <summary>
        /// Two overloads: one flags partial data, and the other names requestedColumns and can
        /// reuse cached objects.
        /// </summary>
        IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, bool wasPartOfDataOfTheDataObjectRequested);
        IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader,List<string> requestedColumns, bool useCached);
        /// <summary>
        /// Exposes both the long-operation queue and the main queue, so work can run on either.
        /// </summary>
        IDatabaseQueue LongOperationQueue { get; }
        IDatabaseQueue MainOperationQueue { get; }

        /// <summary>
        /// Ensures that an Index for the given sort descriptions exists in the database.
        /// </summary>
        /// <param name="conn">Connection to SQLite DB to work with Index of the DataObject-derived TABLE</param>
        /// <param name="sortDescriptions">Sort description for the index</param>
        void EnsureExistingIndex(SQLiteConnection conn, IEnumerable<SortDescriptor> sortDescriptions);
        /// <summary>
        /// Stops using the Index for the given sort descriptions.
        /// </summary>
        /// <param name="conn">Connection to SQLite DB to work with Index of the DataObject-derived TABLE</param>
        /// <param name="sortDescriptions">Sort description for the index</param>
        void StopUsingIndex(SQLiteConnection conn, IEnumerable<SortDescriptor> sortDescriptions);

        /// <summary>
        /// (See ITblNames) Names like person etc
        /// </summary>
        string TableName { get; }

        /// <summary>
        /// Returns the column definitions as a name-keyed dictionary.
        /// </summary>
        IDictionary<string, object> GetColumnsInfo();

        /// <summary>
        /// isTemporary defaults to true, so the copy is temporary unless false is passed.
        /// </summary>
        void CreateTableCopy(SQLiteConnection conn, string destTableName, bool isTemporary = true);
    }
}
