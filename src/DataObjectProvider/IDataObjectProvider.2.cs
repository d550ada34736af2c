using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Common contract for record providers: reading by ID or filter, creating objects, sorting and
    /// committing.
    /// </summary>
    public interface IDataObjectProvider
    {
        /// <summary>
        /// useLongOperationQueue defaults to false.
        /// </summary>
        long GetCount(bool useLongOperationQueue = false);
        bool HasItems();
        int NumberOfSortedObjects { get; }
        IDataObject GetObject(long id);
        IDataObject GetObject(long id, params string[] columnNames);
        long CreateObject();
        void Commit();
		Task CommitWithCompletionAsync();
        DateTime LastUpdateDate { get; }
        /// <summary>
        /// see MaxAutoIncrementID
        /// </summary>
        long MaxID { get; }
        /// <summary>
        /// Maximum ID that have been generated as autoincrement
        /// </summary>
        long MaxAutoIncrementID { get; set; }
        /// <summary>
        /// Creates the object with a caller-chosen ID rather than an autoincrement one.
        /// </summary>
        void CreateObjectWithID(long id);
        long CreateObjectWithData(IDictionary<string, object> initialValues);
        IDataObject CreateAndReturnObjectWithData(IDictionary<string, object> initialValues);
        IList<IDataObject> GetObjectsByFilter(string whereClause, params object[] parameters);
        IList<long> GetObjectsIDsByFilter(string whereClause, params object[] parameters);
        /// <summary>
        /// Takes two callbacks: previewCallback receives a long ID and returns bool, and
        /// proccessObjectCallback receives the IDataObject.
        /// </summary>
        void GetObjectsByFilter(bool useMainQueue, Func<long, bool> previewCallback, Action<IDataObject> proccessObjectCallback, string whereClause, params object[] parameters);
        /// <summary>
        /// startIndex and count select the range, and useMainQueue picks the queue.
        /// </summary>
        void GetObjectsRange(bool useMainQueue, Func<long, bool> previewCallback, Action<IDataObject> proccessObjectCallback, long startIndex, long count);
        IDataObject GetObjectByFilter(string whereClause, params object[] parameters);
        void GetObjectByFilter(Func<long, bool> previewCallback, Action<IDataObject> proccessObjectCallback, string whereClause, params object[] parameters);

        /// <summary>
        /// Returns object ID according to filters, performing optomized DB query in case
        /// if filter contains UID or does not use OR
        /// </summary>
        long GetObjectIDByFilter(string whereClause, params object[] parameters);

        /// <summary>
        /// Returns object ID according to filters, performing optomized DB query in case
        /// if filter contains UID or does not use OR
        /// </summary>
        void ProcessObjectID(Action<long> action, string whereClause, bool useMainOperationQueue = false, params object[] parameters);

        /// <summary>
        /// Returns all object IDs according to filters, performing optomized DB query 
        /// </summary>
        IList<long> GetIdOfObjectsByFilter(string whereClause, bool useMainOperationQueue = false, params object[] parameters);

        /// <summary>
        /// Get the number of all object IDs according to filters, performing optomized DB query 
        /// </summary>
        long GetNumberOfObjectsByFilter(string whereClause, params object[] parameters);

        /// <summary>
        /// Returns a read-only view of the object as it was before its pending changes.
        /// </summary>
        IReadonlyDataObject GetObjectBeforeChanges(IDataObject originalObj);
        IList<IDataObject> GetObjectsLinkedToMediaFile(long mediaFileID, long objectLinkTableID);
        IList<long> GetObjectsIDLinkedToMediaFile(long mediaFileID, long objectLinkTableID);
        IList<long> GetObjectsIDLinkedToMediaFile(long mediaFileID, long objectLinkTableID, string objectLinkTableName);
        void GetObjectsRangeByFilter(bool useMainQueue, Func<long, bool> previewCallback, Action<IDataObject> proccessObjectCallback, long startIndex, long count, string whereClause, params object[] parameters);
        IList<IDataObject> GetObjectsLinkedToTag(long tagID, long objectLinkTableID);
        /// <summary>
        /// метод намного быстрее чем  GetObjectsLinkedToTag(...).Where(...) так-как выполняется без создания объектов
        /// </summary>
        bool IsIdPresentAmongObjectsLinkedToTag(long tagID, long objectLinkTableID, long objectID);

		/// <summary>
		/// Takes the column by name and returns a DateTime.
		/// </summary>
		DateTime GetMaxDateTime(string columnName);

		long GetMaxSyncVersion();

        DateTime GetLatestChangeDate();
        
        /// <summary>
        /// Sorting is asynchronous. The later overloads add a filter, then joined tables and a
        /// GROUP BY clause.
        /// </summary>
        Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<SortDescriptor> sortDescriptions);
        Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<SortDescriptor> sortDescriptions, string whereClause, params object[] parameters);
        Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<JoinedTableDescription> joinedTables, IEnumerable<SortDescriptor> sortDescriptions, string whereClause, string groupByClause, params object[] parameters);
        /// <summary>
        /// columnsToRead defaults to null, and useLongOperationQueue defaults to false.
        /// </summary>
        IEnumerable<IDataObject> EnumerateAllObjects(bool useLongOperationQueue = false, IList<string> columnsToRead = null);

        void FilterAndProcess(Action<IDataObject> action, string whereClause, params object[] parameters);

        /// <summary>
        /// Returns whether object with specified id present in database
        /// </summary>
        bool ContainsObject(long id);

        /// <summary>
        /// true - means, that ID of the new object will be set immediately to DB. Use only in very specific cases
        /// when direct access to DB is needed before Commit
        /// LIMITATION: any calling of <see cref="CreateObject"/> will rewrite DB if entry with calculated ID will present
        /// </summary>
        bool CreateObjectWithDirectAccessMode { get; set; }

		/// <summary>
        /// Возвращает id объекта по его UID
        /// </summary>
		long GetObjectIdByUID(string uid);

        /// <summary>
        /// Возвращает список объектов указанных id.
        /// Метод не реализован для всех провайдеров
        /// </summary>
        IList<IDataObject> GetObjectsByIds(IList<long> ids);
        
		//Creates a data object if it's ID is found in the current cache, or null is requested ID is missing in cache.
        void SetExternalCacheDelegate(Func<long, IDataObject> cacheDelegate);
    }
}
