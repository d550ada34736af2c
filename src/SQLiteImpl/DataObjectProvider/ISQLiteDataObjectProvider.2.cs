using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared.Log;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
  /// <summary>
  /// The base contract for SQLite providers: building objects from reader rows, managing indexes,
  /// and copying tables.
  /// </summary>
  interface ISQLiteDataObjectProvider : ISQLDisposable
  {
    /// <summary>
    /// This function is called when someone requests data object with
    /// specific set of columns to read.
    /// This function opens a provider's data reader with required set of columns,
    /// enumerates over all rows and calls CreateDataObjectFromSQLReader for
    /// each row.
    /// 
    /// Every provider has to implement this function. Sample implementation
    /// may look like this:
    /// 
    ///  public IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, bool wasPartOfDataOfTheDataObjectRequested)
    ///  {
    ///    return new Media(sqlReader, wasPartOfDataOfTheDataObjectRequested);
    ///  }
    ///  
    ///  or
    ///  
    ///  public IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, bool wasPartOfDataOfTheDataObjectRequested)
    ///  {
    ///    return new DataObject(0L, true);
    ///  }
    ///  depending of the requested by revceivers class.
    ///  
    /// </summary>
    IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, bool wasPartOfDataOfTheDataObjectRequested);

    /// <summary>
    /// This function is needed by base. Base implementation of ReadFirst call this function and
    /// passes list of columns needed for DataObject. Provider after creation should read
    /// the same columns from DB - and fill up passed DataObject appropriately.
    /// </summary>
    IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, List<string> columnsToRead);

    /// <summary>
    /// Long operations run on their own queue so they do not hold up the main queue.
    /// </summary>
    IDatabaseQueue LongOperationQueue { get; }
    IDatabaseQueue MainOperationQueue { get; }

    /// <summary>
    /// Makes sure an index exists that matches the sort order; pair each call with StopUsingIndex
    /// using the same descriptors.
    /// </summary>
    void EnsureExistingIndex(SQLiteConnection conn, IEnumerable<SortDescriptor> sortDescriptions);

    /// <summary>
    /// Pass the same sort descriptors that were given to EnsureExistingIndex.
    /// </summary>
    void StopUsingIndex(SQLiteConnection conn, IEnumerable<SortDescriptor> sortDescriptions);

    string TableName { get; }

    /// <summary>
    /// Maps each column name to its column information.
    /// </summary>
    IDictionary<string, object> GetColumnsInfo();

    /// <summary>
    /// isTemporary is true by default, so the copy lasts only as long as the connection unless
    /// false is passed.
    /// </summary>
    void CreateTableCopy(SQLiteConnection conn, string destTableName, bool isTemporary = true);
  }
}
