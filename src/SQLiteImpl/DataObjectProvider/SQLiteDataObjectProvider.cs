using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Lightweight data provider which can represent SQLite table without dependency on specific structure
    /// </summary>
    internal abstract class SQLiteDataObjectProvider : IDataObjectProvider, ISlimDataObjectProvider, ISQLiteDataObjectProvider, ISQLDisposable
    {
        #region Private Fields

        private ISQLiteDatabaseManager _databaseManager;
        /// <summary>
        /// Front buffer: object ID → column name → value for edits not yet written. Guarded by
        /// AcquirePendingChangesObject.
        /// </summary>
        private IDictionary<long, Dictionary<string, object>> _pendingChanges;
        /// <summary>
        /// Back buffer: swapped with the front buffer and written by DoCommitBackBuffer outside the
        /// lock.
        /// </summary>
        private IDictionary<long, Dictionary<string, object>> _pendingChangesBackBuffer;
        /// <summary>
        /// Count of current holders plus waiters for the pending-changes lock.
        /// </summary>
        private int _pendingChangesBusyCounter;
        /// <summary>
        /// Starts unsignalled with a maximum of one; used only to hand the lock to one waiter at a
        /// time.
        /// </summary>
        private Semaphore _pendingChangesSemaphore;
        private IDictionary<string, object> _columnDescription;
        private List<string> _columnNames;
        private IList<SortIndex> _cachedIndexes;
        /// <summary>
        /// Cached highest SyncVersion; null means it has not been read yet.
        /// </summary>
        private long? _maxVersion;
        /// <summary>
        /// Next ID to assign when set; null lets SQLite assign IDs.
        /// </summary>
        protected long? _currentFreeID;
        private bool? _isCurrentTableSupportByJournal;
        /// <summary>
        /// Optional lookup for live objects. When it returns an object, reads return that instance
        /// instead of building a new one.
        /// </summary>
        private Func<long, IDataObject> _cacheDelegate;
        /// <summary>
        /// Milliseconds before a commit that failed with Busy or Locked is retried.
        /// </summary>
        private const int DelayBeforeCommitRepeating = 1000;
        private Task _defferedSavingPendingChangesTask;
        private CancellationTokenSource _defferedSavingPendingChangesCTS;
        private SQLiteParameter[] _insertParams;
        /// <summary>
        /// Only columns requested through GetMaxDateTime appear here.
        /// </summary>
        private Dictionary<string, DateTime?> _maxDateTimes = new Dictionary<string, DateTime?>();
        /// <summary>
        /// Flush threshold counted in objects, not in changed columns.
        /// </summary>
        private int kPendingChangesMaxSize = 256;
        private SQLiteParameter _nullValueParam = new SQLiteParameter() { Value = null };
        private List<SQLiteParameter> _doCommitParamCache = new List<SQLiteParameter>(20);

        #endregion

        #region Public Properties

        /// <summary>
        /// Table name
        /// </summary>
        public abstract string TableName { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="databaseManager">Instance of database manager to use</param>
        public SQLiteDataObjectProvider(ISQLiteDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new NullReferenceException("databaseManager mustn't be equals to null");
            SubscribeDatabaseQueueConnectionEvents();

            _pendingChanges = new Dictionary<long, Dictionary<string, object>>();
            _pendingChangesBackBuffer = new Dictionary<long, Dictionary<string, object>>();
            _pendingChangesSemaphore = new Semaphore(0, 1);
            _cachedIndexes = new List<SortIndex>();

            IsNeedUpdateLatestLocalChanges = false;
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Implements an access to dtabase manager used
        /// </summary>
        protected ISQLiteDatabaseManager DatabaseManager => _databaseManager;

        #endregion

        #region Constraints

        protected virtual void CommitConstraints()
        {
        }

        #endregion // constraints

        #region IDataObjectProvider implementation

        /// <summary>
        /// Implements getter for number of objects stored in table
        /// </summary>
        /// <param name="useLongOperationQueue">Flag indicating whether long operations queue should be used or the main one</param>
        /// <returns>count of objects in table</returns>
        public long GetCount(bool useLongOperationQueue = false)
        {
            long res = 0;
            Action<SQLiteConnection> act = (conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                using (var cmd = new SQLiteCommand("SELECT count() FROM " + TableName, conn))
                {
                    object resData = cmd.ExecuteScalar();
                    if (resData != null && !DBNull.Value.Equals(resData))
                    {
                        res = resData.ToInt64();
                    }
                }
            };
            if(!useLongOperationQueue)
            {
                ExecuteCommandSync(act);
            }
            else
            {
                ExecuteCommandByLongQueueSync(act);
            }
            return res;
        }

        /// <summary>
        /// Implements checking if the table contains any data
        /// </summary>
        /// <returns>true - if there are any data rows in table, false - in otherwise</returns>
        public bool HasItems()
        {
            bool result = false;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }

                // Queued changes are written first so the check sees rows in their current state.
                DoCommitIfRequired(conn, _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager);

                var mySelectQuery = "SELECT * FROM " + TableName + " LIMIT 1";
                using (var cmd = GetSQLiteCommand(_databaseManager.DatabaseQueue, mySelectQuery))
                using (var reader = cmd.Object.ExecuteReader())
                {
                    result = reader.Read();
                }
            });
            return result;
        }

        /// <summary>
        /// Gets object from table by identifier
        /// </summary>
        /// <param name="id">Object identifier</param>
        /// <returns>Data object corresponding to object with given ID</returns>
        public IDataObject GetObject(long id)
        {
            return GetObject(id, null);
        }

        /// <summary>
        /// Gets object from table by identifier
        /// </summary>
        /// <param name="id">Object identifier</param>
        /// <param name="columnNames">Interested column names</param>
        /// <returns>Data object corresponding to object with given ID</returns>
        /// <exception cref="DataIsNotAvailableException">In case if propblems accessing to SQLite database</exception>
        public IDataObject GetObject(long id, params string[] columnNames)
        {
            var cachedIdo = GetCached(id);
            if(cachedIdo != null)
            {
                return cachedIdo;
            }

            IDataObject resData = null;
            Action<SQLiteConnection> act = (conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                var cmdMngr = _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, id, cmdMngr);

                string columnNamesList = null;
                if (columnNames == null || columnNames.Length == 0)
                {
                    columnNamesList = "*";
                }
                else
                {
                    // ID first: a partial read takes the ID from the reader's column 0.
                    columnNamesList = "ID," + string.Join(",", columnNames);
                }
                string selectObject = $"SELECT {columnNamesList} FROM {TableName} WHERE ID=?";
                using (var cmd = GetSQLiteCommand(selectObject))
                {
                    var idFilterParam = new SQLiteParameter();
                    idFilterParam.Value = id;
                    cmd.Object.Parameters.Add(idFilterParam);

                    using (var objReader = cmd.Object.ExecuteReader())
                    {
                        if (objReader.HasRows && objReader.Read())
                        {
                            resData = CreateDataObjectFromSQLReader(objReader, columnNames?.Length > 0);
                        }
                    }
                }
            };
            ExecuteCommandSync(act);
            return resData;
        }

        /// <summary>
        /// Flushes cached changes to actual storage
        /// </summary>
        public void Commit()
        {
            // An unlocked size check: with nothing queued, the queue is never entered.
            if (_pendingChanges.Count == 0)
            {
                return;
            }

            ExecuteCommandSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    var cmdMngr = _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                    DoCommitIfRequired(conn, cmdMngr);
                }
            );
        }

        /// <summary>
        /// Asynchronously flushes changes to storage
        /// </summary>
        /// <returns>Task object that can be used for monitoring of asynchronous Commit process completition</returns>
        public Task CommitWithCompletionAsync()
        {
            if (_pendingChanges.Count == 0)
            {
                return Task.CompletedTask;
            }
            return ExecuteCommandAsync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    var cmdMngr = _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                    // 86400 seconds (one day) as busy timeout, so this flush waits for the lock
                    // instead of failing fast and rescheduling.
                    DoCommitIfRequired(conn, cmdMngr, 86400);
                }
            );
        }

        /// <summary>
        /// Implements getter of last update date
        /// </summary>
        public DateTime LastUpdateDate
        {
            get
            {
                DateTime resData = default;
                ExecuteCommandSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    var cmdMngr = _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                    PrepareBeforeRead(conn, cmdMngr);

                    // Uses UpdateDateColumnTitle, so subclasses can point this at another column.
                    string cmdLastUpdateDate = $"SELECT max({UpdateDateColumnTitle}) FROM {TableName}";
                    using (var cmd = this.GetSQLiteCommand(cmdLastUpdateDate))
                    {
                        object lastUpdateDateResult = cmd.Object.ExecuteScalar();
                        if (!(lastUpdateDateResult is DBNull))
                        {
                            resData = SQLiteDateTimeConverter.FromUnixEpochTime(lastUpdateDateResult.ToInt64());
                        }
                    }
                }
               );
                return resData;
            }
        }

        /// <summary>
        /// Number of sort indexes this provider keeps for its sorted views.
        /// </summary>
        public int NumberOfSortedObjects => _cachedIndexes.Count;

        /// <summary>
        /// Max id in table.In case if table contains AUTOINCREMENT this property will return the last value even if it was deleted from table.
        /// </summary>
        public long MaxID
        {
            get
            {
                long resData = 0;

                ExecuteCommandSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    // Highest existing ID, or 0 for an empty table. Unlike MaxAutoIncrementID, it
                    // goes down after the highest row is deleted.
                    string getMaxIDStr = $"SELECT max(ID) FROM {TableName}";
                    using (var cmd = this.GetSQLiteCommand(getMaxIDStr))
                    {
                        object resFromDbObj = cmd.Object.ExecuteScalar();
                        if (resFromDbObj != null && !DBNull.Value.Equals(resFromDbObj))
                        {
                            resData = resFromDbObj.ToInt64();
                        }
                    }
                }
                );
                return resData;   
            }
        }


        /// <summary>
        /// Indicates AUTOINCREMENT value for ID column
        /// </summary>
        public long MaxAutoIncrementID
        {
            get
            {
                long resData = 0;
                Action<SQLiteConnection> act = (conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    // sqlite_sequence has a row only for AUTOINCREMENT tables that have received
                    // an insert; in every other case 0 is returned.
                    string getAutoincIdStr = $"SELECT seq FROM main.sqlite_sequence WHERE name='{TableName}'";

                    using (var cmd = this.GetSQLiteCommand(getAutoincIdStr))
                    {
                        object resFromDBObj = cmd.Object.ExecuteScalar();
                        if (resFromDBObj != null && !DBNull.Value.Equals(resFromDBObj))
                        {
                            resData = resFromDBObj.ToInt64();
                        }
                    }
                };
                ExecuteCommandSync(act);
                return resData;
            }
            set
            {
                Action<SQLiteConnection> act = (conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    // The UPDATE changes nothing when the table has no sqlite_sequence row, so
                    // this cannot create a sequence.
                    string setAutoincIdStr = $"UPDATE main.sqlite_sequence SET seq = {value} WHERE name = '{TableName}'";

                    using (var cmd = this.GetSQLiteCommand(setAutoincIdStr))
                    {
                        cmd.Object.ExecuteNonQuery();
                    }
                };
                ExecuteCommandSync(act);
            }
        }

        /// <summary>
        /// Creates new empty object in storage
        /// </summary>
        /// <returns>ID of created object</returns>
        /// <exception cref="DataIsNotAvailableException">if new object creation is not possible because of storage is unavailable</exception>
        public long CreateObject()
        {
            long createdObjectId = 0;

            // With no defaults, a bare DEFAULT VALUES insert is used and the journal receives an
            // Insert with an empty dictionary. This path never uses _currentFreeID.
            IDictionary<string, object> defValue = DefaultValues();
            if (defValue == null || defValue.Count == 0)
            {
                ExecuteCommandSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    using (var cmd = this.GetSQLiteCommand("INSERT INTO " + TableName + " DEFAULT VALUES;select last_insert_rowid();"))
                    {
                        var idObj = cmd.Object.ExecuteScalar();
                        if (idObj == null || DBNull.Value.Equals(idObj))
                        {
                            throw new SQLiteException("Couldn't insert row in table: " + TableName);
                        }
                        createdObjectId = idObj.ToInt64();
                        if (IsJournalAllowed())
                        {
                            defValue = new Dictionary<string, object>();
                            AddOperationToJournal(Journal.OperationType.Insert, createdObjectId, defValue);
                        }
                    }
                }
                );
            }
            else
            {
                createdObjectId = CreateObjectWithData_Impl(defValue);
            }

            return createdObjectId;
        }

        /// <summary>
        /// Creates new object with explicitly defined ID
        /// </summary>
        /// <param name="id">ID to use</param>
        public void CreateObjectWithID(long id)
        {
            var operationValues = new Dictionary<string, object>() { { "ID", id } };
            CreateObjectWithData(operationValues);
        }

        /// <summary>
        /// Creates new object from given default values
        /// </summary>
        /// <param name="initialValues">Values to use as default for object creation</param>
        /// <returns>ID of created row</returns>
        /// <exception cref="ArgumentNullException">In case if initialValues parameter == null</exception>
        /// <exception cref="SQLiteException">In case of some problems when creating new object in database</exception>
        public long CreateObjectWithData(IDictionary<string, object> initialValues)
        {
            if (initialValues == null)
            {
                throw new ArgumentNullException("initialValues is equal to null");
            }

            // Caller values override defaults with the same key. Without defaults the caller's
            // dictionary is copied, so the insert does not add ID to it.
            IDictionary<string, object> defVal = DefaultValues();
            if (defVal != null)
            {
                foreach (var item in initialValues)
                {
                    defVal[item.Key] = item.Value;
                }
            }
            else
            {
                defVal = new Dictionary<string, object>(initialValues);
            }
            return CreateObjectWithData_Impl(defVal);
        }


        /// <summary>
        /// Creates new object from given default values and returns it
        /// </summary>
        /// <param name="initialValues">Values to use as default for object creation</param>
        /// <returns>ID of created row</returns>
        /// <exception cref="ArgumentNullException">In case if initialValues parameter == null</exception>
        /// <exception cref="SQLiteException">In case of some problems when creating new object in database</exception>
        public IDataObject CreateAndReturnObjectWithData(IDictionary<string, object> initialValues)
        {
            if (initialValues == null)
            {
                throw new ArgumentNullException("initialValues is equal to null");
            }

            IDictionary<string, object> defVal = FillValues(initialValues);
            long inserededRow = CreateObjectWithData_Impl(defVal);
            defVal["ID"] = inserededRow;
            // Columns not supplied are read back from the new row, so the returned object carries
            // the values the database filled in from column defaults.
            var insertedObject = GetObject(inserededRow);
            foreach (var columnName in ColumnNames)
            {
                if (!defVal.ContainsKey(columnName))
                {
                    defVal[columnName] = insertedObject[columnName];
                }
            }
            var ret = new SQLiteDataObject(defVal, this, false, true, true)
            {
                IsTrackUnsavedChangesEnable = !CreateObjectWithDirectAccessMode
            };
            return ret;
        }

        protected virtual IDictionary<string, object> FillValues(IDictionary<string, object> initialValues)
        {
            IDictionary<string, object> defVal = DefaultValues();
            if (defVal != null)
            {
                foreach (var item in initialValues)
                {
                    defVal[item.Key] = item.Value;
                }
            }
            else
            {
                // Without defaults the caller's own dictionary is returned, so the insert later
                // adds ID to it.
                defVal = initialValues;
            }
            return defVal;
        }

        /// <summary>
        /// Builds a positional INSERT from the dictionary keys. Example: keys A,B,C give "INSERT
        /// INTO T (A,B,C) VALUES (?,?,?);", with "select last_insert_rowid();" appended when
        /// requested. Item2 is the same key collection, and parameters must be bound in its order.
        /// </summary>
        protected virtual Tuple<string, ICollection<string>> GenerateInsertDescription(IDictionary<string, object> initialValues, bool selectLastInsertRowid)
        {
            var columnNames = initialValues.Keys;
            string columnNamesStr = string.Join(",", columnNames);
            // Inserting "?," three times gives "?,?,?,", and the trailing comma is removed next.
            // With no keys the Remove call gets index -1 and throws, so initialValues must not be
            // empty.
            var sb2 = new StringBuilder(2 * columnNames.Count).Insert(0, "?,", columnNames.Count);
            string valuesAsQueryParameters = sb2.Remove(sb2.Length - 1, 1).ToString();
            string insertStatement = null;
            if (selectLastInsertRowid)
            {
                insertStatement = $"INSERT INTO {TableName} ({columnNamesStr}) VALUES ({valuesAsQueryParameters});select last_insert_rowid();";
            }
            else
            {
                insertStatement = $"INSERT INTO {TableName} ({columnNamesStr}) VALUES ({valuesAsQueryParameters});";
            }

            var result = new Tuple<string, ICollection<string>>(insertStatement, columnNames);
            // Created once, sized to the table's column count, and never resized afterwards.
            if (_insertParams == null)
            {
                _insertParams = new SQLiteParameter[ColumnNames.Count];
                for (int count = 0; count < ColumnNames.Count; count++)
                {
                    _insertParams[count] = new SQLiteParameter();
                }
            }

            return result;
        }


        /// <summary>
        /// Creates new object from given default values
        /// </summary>
        /// <param name="initialValues">Values to use as default for object creation</param>
        /// <returns>ID of created row</returns>
        /// <exception cref="ArgumentNullException">In case if initialValues parameter == null</exception>
        /// <exception cref="DataIsNotAvailableException">In case of some problems when creating new object in database</exception>
        protected virtual long CreateObjectWithData_Impl(IDictionary<string, object> initialValues)
        {
            // Insert path. With _currentFreeID set and no explicit ID, the counter supplies the ID
            // and last_insert_rowid is not queried. Otherwise SQLite assigns the ID and the
            // statement returns it. initialValues is modified: ID is added when absent.
            if (initialValues == null)
            {
                throw new ArgumentNullException("initialValues is equal to null");
            }
            CommitConstraints();
            long createdObjectId = 0;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                bool replaceId = initialValues.ContainsKey("ID");
                // An explicit ID in initialValues always wins over the counter and leaves the
                // counter unchanged.
                bool useCachedFreeId = _currentFreeID != null && !replaceId;
                if (useCachedFreeId)
                {
                    createdObjectId = _currentFreeID!.Value;
                    initialValues["ID"] = createdObjectId;
                }
                 
                Tuple<string, ICollection<string>> insertData = GenerateInsertDescription(initialValues, !useCachedFreeId);

                using (var cmd = GetSQLiteCommand(insertData.Item1))
                {
                    int index = 0;

                    // Non-null values take the next reusable parameter from _insertParams, and
                    // every null shares _nullValueParam. The index advances only for non-null
                    // values. Parameters are added in the same key order used to build the
                    // statement, so each ? lines up with its column.
                    foreach (var columnName in insertData.Item2)
                    {
                        object val = null;
                        SQLiteParameter p = null;

                        initialValues.TryGetValue(columnName, out val);

                        if(val != null)
                        {
                            p = _insertParams[index];
                            p.ResetDbType();
                            p.Value = val;
                            index++;
                        }
                        else
                        {
                            p = _nullValueParam;
                        }
                        cmd.Object.Parameters.Add(p);
                    }

                    if(!useCachedFreeId)
                    {
                        var resOrdNumObj = cmd.Object.ExecuteScalar();
                        if(resOrdNumObj == null || DBNull.Value.Equals(resOrdNumObj))
                        {
                            throw new SQLiteException("Couldn't insert row in table: " + TableName);
                        }
                        createdObjectId = resOrdNumObj.ToInt64();
                    }
                    else
                    {
                        // ExecuteNonQuery returns the number of affected rows; -1 is treated as
                        // failure.
                        if (cmd.Object.ExecuteNonQuery() == -1)
                        {
                            throw new SQLiteException("Couldn't insert row in table: " + TableName);
                        }
                        // Advanced only after a successful insert, so an insert that throws leaves
                        // this ID free for the next attempt.
                        _currentFreeID++;
                    }
                   
                }
                // A caller-supplied ID is left as given. Otherwise the assigned ID is written back
                // so the journal entry and the cached maxima see the full row.
                if(!replaceId)
                {
                    initialValues["ID"] = createdObjectId;
                }
                if (IsJournalAllowed())
                {
                    AddOperationToJournal(Journal.OperationType.Insert, createdObjectId, initialValues);
                }
            }
           );
            // Runs after the queue action has returned, so the cached maxima change only when the
            // insert did not throw.
            UpdateLatestDateTimeLocalChanges();
            UpdateMaxDateTime(initialValues);
            UpdateMaxSyncVersion(initialValues);
            return createdObjectId;
        }

        /// <summary>
        /// Gets date, when object was updated last time
        /// </summary>
        /// <returns>Date of the last upadate of any object in table</returns>
        public virtual DateTime GetLatestChangeDate()
        {
            var minUpdateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                var cmdMngr = _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, cmdMngr);

                // Reads the fixed column UpdateDate, not UpdateDateColumnTitle. An empty table
                // keeps the epoch value set above.
                string selectQuery = $"SELECT MAX({"UpdateDate"}) FROM {TableName}";
                using (var cmd = this.GetSQLiteCommand(selectQuery))
                {
                    using (var reader = cmd.Object.ExecuteReader())
                    {
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            minUpdateTime = reader.GetDateTime(0);
                        }
                    }
                }
            });
            return minUpdateTime;
        }

        public bool CreateObjectWithDirectAccessMode { get; set; }

        /// <summary>
        /// Allows to retrieve object identifier baed on its UID
        /// </summary>
        /// <param name="uid">UID of interested object</param>
        /// <returns>Object identifier or -1 if object doesn't exist</returns>
        /// <exception cref="DataIsNotAvailableException">In case of some problems when trying to find an object</exception>
        public long GetObjectIdByUID(string uid)
        {
            // -1 means no row has this UID.
            long res = -1;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                string getRowByIDSelectQueryStr = $"SELECT ID FROM {TableName} WHERE UID=?";
                using (var cmd = this.GetSQLiteCommand((getRowByIDSelectQueryStr)))
                {
                    var uidFilterParam = new SQLiteParameter();
                    uidFilterParam.Value = uid;

                    cmd.Object.Parameters.Add(uidFilterParam);

                    var objId = cmd.Object.ExecuteScalar();
                    if (objId != null && !DBNull.Value.Equals(objId))
                    {
                        res = objId.ToInt64();
                    }
                }
            }
            );
            return res;
        }

        /// <summary>
        /// Removes object from storage
        /// </summary>
        /// <param name="objectID">objectID of object which should be removed</param>
        /// <exception cref="DataIsNotAvailableException">In case if object with given ID could'n be deleted</exception>
        public virtual void RemoveObject(long objectID)
        {
            int rowsDeleted = 1;
            ExecuteCommandSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    var cmdMngr = _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                    // Queued changes are written before the delete, so no UPDATE for this object
                    // stays queued for a row about to disappear.
                    DoCommitIfRequired(conn, cmdMngr);

                    RemoveObjectProtected(objectID);
                }
            );
            if (rowsDeleted <= 0)
            {
                throw new DataIsNotAvailableException(string.Format("Row with {0} doesn't exist", objectID));
            }
            AfterRemoveObject();
        }

        /// <summary>
        /// Removes object from storage
        /// </summary>
        /// <param name="objectID">objectID of object which should be removed</param>
        /// <exception cref="DataIsNotAvailableException">In case if object with given ID could'n be deleted</exception>
        protected virtual void RemoveObjectProtected(long objectID)
        {
            string removeQuery = $"DELETE FROM {TableName} WHERE ID=?";
            using (var cmd = this.GetSQLiteCommand(removeQuery))
            {
                var idFilterParam = new SQLiteParameter();
                idFilterParam.Value = objectID;
                cmd.Object.Parameters.Add(idFilterParam);
                cmd.Object.ExecuteScalar();
            }

            if (IsJournalAllowed())
            {
                AddOperationToJournal(Journal.OperationType.Delete, objectID, null);
            }
        }

        /// <summary>
        /// Removes object from object storage
        /// </summary>
        /// <param name="content">Dictionary of obgect fields, date object with ID consists minimal content to identify object which should be deleted</param>
        /// <exception cref="DataIsNotAvailableException">In case if object data could'n be deleted</exception>
        void ISlimDataObjectProvider.RemoveObject(IDictionary<string, object> content)
        {
            if (content == null)
            {
                throw new NullReferenceException("content parameter is null");
            }
            if (!content.TryGetValue("ID", out object obj))
            {
                throw new KeyNotFoundException("'ID' field is absent");
            }
            ((ISlimDataObjectProvider)this).RemoveObject(obj.ToInt64());
        }

        /// <summary>
        /// Saves given changes in object storage
        /// </summary>
        /// <param name="id">ID of object which should be updated</param>
        /// <param name="changedValues">Changes to save in storage</param>
        /// <exception cref="DataIsNotAvailableException">In case if object data could'n be saved in storage</exception>"
        void ISlimDataObjectProvider.SaveObject(long id, IDictionary<string, object> changedValues)
        {
            if (changedValues == null)
            {
                throw new NullReferenceException("'changedValues' parameter is null");
            }
            // The size check runs outside the lock and uses >, so a flush starts once 257 or more
            // objects are pending. The flush writes every pending object, not only this one.
            if (_pendingChanges.Count > kPendingChangesMaxSize)
            {
                Commit();
            }
            // ID is written into the caller's dictionary. Every pending entry therefore also
            // carries ID, and its UPDATE sets ID=? to the same value it filters on.
            changedValues["ID"] = id;

            try
            {
                AcquirePendingChangesObject();

                // Edits to one object accumulate per column. A later value for a column replaces
                // the earlier one until the next commit.
                if (!_pendingChanges.TryGetValue(id, out var pendingChangInCache))
                {
                    pendingChangInCache = new Dictionary<string, object>();
                    _pendingChanges[id] = pendingChangInCache;
                }

                foreach (var item in changedValues)
                {
                    pendingChangInCache[item.Key] = item.Value;
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DataIsNotAvailableException("", e);
            }
            finally
            {
                ReleasePendingChangesObject();
            }
        }

        /// <summary>
        /// Saves given changes in object storage
        /// </summary>
        /// <param name="currentValues">Current values of object properties</param>
        /// <param name="changedValues">Changes to save in storage</param>
        /// <exception cref="DataIsNotAvailableException">In case if object data could'n be saved in storage</exception>
        void ISlimDataObjectProvider.SaveObject(IDictionary<string, object> currentValues, IDictionary<string, object> changedValues)
        {
            if (currentValues == null)
            {
                throw new NullReferenceException("currentValues parameter is null");
            }
            if (changedValues == null)
            {
                throw new NullReferenceException("changedValues parameter is null");
            }
            if (!currentValues.TryGetValue("ID", out object id))
            {
                throw new KeyNotFoundException("'ID' field is absent");
            }
            ((ISlimDataObjectProvider)this).SaveObject(id.ToInt64(), changedValues);
        }

        /// <summary>
        /// Reads value from storage without retrieving of the whole object
        /// </summary>
        /// <param name="objectID">Descriptor of object record, which should be returned</param>
        /// <param name="columnName">Name of object column which should be retrieved</param>
        /// <returns>Value corresponding to specified object column</returns>
        /// <exception cref="DataIsNotAvailableException">In case if object data could'n be readed from storage</exception>
        object ISlimDataObjectProvider.ReadValue(long objectID, string columnName)
        {
            if (columnName == null)
            {
                throw new NullReferenceException("'columnName' parameter is null");
            }
            object resRecord = null;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                ISQLiteCommandCacheManager cmdMngr = _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
                PrepareBeforeRead(conn, objectID, cmdMngr);

                string readByIDStr = $"SELECT {columnName} FROM {TableName} WHERE ID=?";
                using (var cmd = this.GetSQLiteCommand(readByIDStr))
                {
                    var rowIdParam = new SQLiteParameter();
                    rowIdParam.Value = objectID;
                    cmd.Object.Parameters.Add(rowIdParam);
                    resRecord = cmd.Object.ExecuteScalar();
                }
            }
            );
            // DBNull becomes null. A missing row also yields null from ExecuteScalar, so the two
            // cases cannot be told apart.
            if (resRecord is DBNull)
            {
                return null;
            }
            return resRecord;
        }

        /// <summary>
        /// Returns description of table columns
        /// </summary>
        /// <returns>Description of table columns</returns>
        public IDictionary<string, object> GetColumnsInfo()
        {
            IDictionary<string, object> columnDescription;
            if (_columnDescription == null)
            {
                columnDescription = null;
                ExecuteCommandSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    using (var cmd = new SQLiteCommand($"pragma table_info({TableName})", conn))
                    {
                        using (var rd = cmd.ExecuteReader())
                        {
                            columnDescription = new Dictionary<string, object>();
                            while (rd.Read())
                            {
                                columnDescription[rd.GetString(1)] = rd.GetValue(2);
                            }
                        }
                    }
                });
                _columnDescription = columnDescription;
            }
            return _columnDescription;
        }

        #endregion

        #region ISQLiteDataObjectProvider implementation

        IDatabaseQueue ISQLiteDataObjectProvider.LongOperationQueue => LongOperationQueue;

        IDatabaseQueue ISQLiteDataObjectProvider.MainOperationQueue => MainOperationQueue;

        IDataObject ISQLiteDataObjectProvider.CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, bool wasPartOfDataOfTheDataObjectRequested)
            => CreateDataObjectFromSQLReader(sqlReader, wasPartOfDataOfTheDataObjectRequested);

        IDataObject ISQLiteDataObjectProvider.CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, List<string> requestedColumns,
                                                                            bool useCached)
            => CreateDataObjectFromSQLReader(sqlReader, requestedColumns, useCached);

        /// <summary>
        /// Keeps at most five sort indexes. When a new one is needed and five exist, the first one
        /// created is disposed before the new one is added. A reused index is not moved, so
        /// eviction follows creation order, not last use.
        /// </summary>
        void ISQLiteDataObjectProvider.EnsureExistingIndex(SQLiteConnection conn, IEnumerable<SortDescriptor> sortDescriptions)
        {
            SortIndex index = _cachedIndexes.FirstOrDefault(si => si.SortDescriptors.IsSame(sortDescriptions));
            if (index == null)
            {
                if (_cachedIndexes.Count > 4)
                {
                    _cachedIndexes[0].Dispose(conn);
                    _cachedIndexes.RemoveAt(0);
                }
                _cachedIndexes.Add(SortIndex.Create(conn, TableName, sortDescriptions));
            }
        }

        void ISQLiteDataObjectProvider.StopUsingIndex(SQLiteConnection conn, IEnumerable<SortDescriptor> sortDescriptions)
        {
        }

        #endregion

        /// <summary>
        /// Cancels a scheduled retry, disposes the sort indexes, clears cached maxima and
        /// unsubscribes. It then waits at most 100 ms for the retry task. Errors from cancelling,
        /// waiting and disposing are swallowed. Changes still queued in the buffers are not written
        /// here.
        /// </summary>
        public virtual void Dispose(SQLiteConnection conn)
        {
            try
            {
                _defferedSavingPendingChangesCTS?.Cancel();
            }
            catch (Exception)
            {
            }

            if(_cachedIndexes.Count > 0)
            {
                _cachedIndexes.Dispose(conn);
                _cachedIndexes.Clear();
            }
            _maxDateTimes.Clear();
            UnsubscribeDatabaseQueueConnectionEvents();
            _nullValueParam = null;

            try
            {
                _defferedSavingPendingChangesTask?.Wait(100);
            }
            catch
            {
            }
            try
            {
                _defferedSavingPendingChangesTask?.Dispose();
            }
            catch
            {
            }
            _defferedSavingPendingChangesTask = null;
            try
            {
                _defferedSavingPendingChangesCTS?.Dispose();
            }
            catch
            {
            }
            _defferedSavingPendingChangesCTS = null;
        }

        #region Utility methods

        /// <summary>
        /// Executes specified SQL request on main database queue and executes action on each read result
        /// </summary>
        /// <param name="action">action to execute on each result</param>
        /// <param name="queryText">database request description</param>
        /// <param name="token">Cancellation token</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">If error occured while accessing to database</exception>
        protected void RunQueryWithAction(Action<SQLiteDataReader> action, string queryText, CancellationToken token = default(CancellationToken), params object[] parameters)
        {
            RunQueryWithAction(action, queryText, MainOperationQueue, token, parameters);
        }

        /// <summary>
        /// Executes specified SQL request on specified database queue and executes action on each read result
        /// </summary>
        /// <param name="action">action to execute on each result</param>
        /// <param name="queryText">database request description</param>
        /// <param name="queue">Database queue to use</param>
        /// <param name="token">Cancellation token</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">If error occured while accessing to database</exception>
        protected void RunQueryWithAction(Action<SQLiteDataReader> action, string queryText, IDatabaseQueue queue, CancellationToken token = default(CancellationToken), params object[] parameters)
        {
            if (queryText == null)
            {
                throw new ArgumentNullException("queryText is equal to null");
            }

            ExecuteCommandSync(queue, (conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    using (var cmd = GetSQLiteCommand(queue, queryText))
                    {
                        foreach (var item in parameters)
                        {
                            var selectFilterParam = new SQLiteParameter();
                            selectFilterParam.Value = item;
                            cmd.Object.Parameters.Add(selectFilterParam);
                        }
                        using (var rd = cmd.Object.ExecuteReader())
                        {
                            if (rd.HasRows)
                            {
                                while (rd.Read())
                                {
                                    // Cancellation is checked before each row. The resulting
                                    // OperationCanceledException leaves ExecuteCommandSync
                                    // unwrapped, because that exception type is excluded there.
                                    token.ThrowIfCancellationRequested();
                                    action(rd);
                                }
                            }
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Executes specified SQL request on main database queue and count query results
        /// </summary>
        /// <param name="queryText">database request description</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">If error occured while accessing to database</exception>
        protected long RunCountQueryWithAction(string queryText, params object[] parameters)
        {
            return RunCountQueryWithAction(queryText, MainOperationQueue, parameters);
        }

        /// <summary>
        /// Executes specified SQL request on specified database queue and count query results
        /// </summary>
        /// <param name="queryText">database request description</param>
        /// <param name="queue">Database queue to use</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">If error occured while accessing to database</exception>
        protected long RunCountQueryWithAction(string queryText, IDatabaseQueue queue, params object[] parameters)
        {
            if (queryText == null)
            {
                throw new ArgumentNullException("queryText is equal to null");
            }
            long result = 0;
            ExecuteCommandSync(queue, (conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                var cmdMngr = queue as ISQLiteCommandCacheManager;
                // Queued updates are written first, so a filter on changed columns counts current
                // values.
                DoCommitIfRequired(conn, cmdMngr);

                using (var cmd = GetSQLiteCommand(queue, queryText))
                {
                    foreach (var item in parameters)
                    {
                        var selectFilterParam = new SQLiteParameter();
                        selectFilterParam.Value = item;
                        cmd.Object.Parameters.Add(selectFilterParam);
                    }
                    object resNumModified = cmd.Object.ExecuteScalar();
                    if (resNumModified != null && !DBNull.Value.Equals(resNumModified))
                    {
                        result = resNumModified.ToInt64();
                    }
                }
            }
            );
            return result;
        }

        /// <summary>
        /// Executes specified SQL request and for each result will be executed 
        /// </summary>
        /// <param name="useMainQueue">Flag indicating either main database queue or long one should be used</param>
        /// <param name="previewCallback">callback to execute on preview stage</param>
        /// <param name="action">action to execute on each result</param>
        /// <param name="queryText">database request description</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while executing query</exception>
        protected void RunQueryWithPreviewAction(bool useMainQueue, Func<long, bool> previewCallback, Action<SQLiteDataReader> action, string queryText, params object[] parameters)
        {
            RunQueryWithPreviewAction(previewCallback, action, queryText, useMainQueue ? MainOperationQueue : LongOperationQueue, parameters);
        }

        /// <summary>
        /// Executes specified SQL request and for each result will be executed 
        /// </summary>
        /// <param name="previewCallback">callback to execute on preview stage</param>
        /// <param name="action">action to execute on each result</param>
        /// <param name="queryText">database request description</param>
        /// <param name="queue">Database queue to use</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while executing query</exception>
        protected void RunQueryWithPreviewAction(Func<long, bool> previewCallback, Action<SQLiteDataReader> action, string queryText, IDatabaseQueue queue, params object[] parameters)
        {
            if (queryText == null)
            {
                throw new ArgumentNullException("queryText is equal to null");
            }
            ExecuteCommandSync(queue,
                (conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    var cmdMngr = queue as ISQLiteCommandCacheManager;
                    DoCommitIfRequired(conn, cmdMngr);

                    using (var cmd = GetSQLiteCommand(queue, queryText))
                    {
                        foreach (var item in parameters)
                        {
                            var selectFilterParam = new SQLiteParameter();
                            selectFilterParam.Value = item;
                            cmd.Object.Parameters.Add(selectFilterParam);
                        }
                        using (var rd = cmd.Object.ExecuteReader())
                        {
                            if (rd.HasRows)
                            {
                                // The ID ordinal comes from the table's column order, so the query
                                // must return the table's columns first and in table order (SELECT
                                // * or {TableName}.*). A previewCallback returning true means the
                                // caller handled the row and no data object is built for it.
                                int idColumnOrdinal = ColumnNames.FindIndex(a => a.Equals("ID", StringComparison.OrdinalIgnoreCase));
                                while (rd.Read())
                                {
                                    long objId = rd.GetInt64(idColumnOrdinal);
                                    if (!previewCallback(objId))
                                    {
                                        action(rd);
                                    }
                                }
                            }
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Executes specified SQL request and for each result will be called given function
        /// </summary>
        /// <typeparam name="T">Desired result stype</typeparam>
        /// <param name="func">function to execute on each result</param>
        /// <param name="queryText">database request description</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <returns>List of function execution results</returns>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">If error occured while accessing to database</exception>
        protected IList<T> ProcessQuery<T>(Func<SQLiteDataReader, T> func, string queryText, params object[] parameters)
        {
            List<T> result = null;
            Action<SQLiteDataReader> act = (sqReader) =>
            {
                if (result == null)
                {
                    result = new List<T>();
                }
                var currRes = func(sqReader);
                result.Add(currRes);
            };
            RunQueryWithAction(act, queryText, default, parameters);
            // Never null: an empty result gives an empty list.
            return result ?? new List<T>();
        }

        /// <summary>
        /// Executes specified SQL request on main database queue and for each result will be created corresponding plain data object
        /// </summary>
        /// <param name="queryText">database request description</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <returns>List of plain data object corresponding to reasult of SQL query</returns>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while executing query</exception>
        protected IList<IDataObject> GetObjectsByQuery(string queryText, params object[] parameters)
        {
            return ProcessQuery((sqReader) => CreateDataObjectFromSQLReader(sqReader, false), queryText, parameters);
        }

        /// <summary>
        /// Executes specified SQL request on main database queue and for each result will be retrived ID of object
        /// </summary>
        /// <param name="queryText">database request description</param>
        /// <param name="parameters">Free parameters to use</param>
        /// <returns>List of object identifiers corresponding to reasult of SQL query</returns>
        /// <exception cref="ArgumentNullException">When queryText == null</exception>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while executing query</exception>
        protected IList<long> GetObjectIDsByQuery(string queryText, params object[] parameters)
        {
            return ProcessQuery((sqReader) => sqReader.GetInt64(0), queryText, parameters);
        }

        #endregion // utility methods

        #region selection methods


        /// <summary>
        /// Returns objects from table stored on the disk matching to given filter
        /// </summary>
        /// <param name="whereClause">Filter description</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        /// <returns>List of plain data objects corresponding to given filter</returns>
        public IList<IDataObject> GetObjectsByFilter(string whereClause, params object[] parameters)
        {
            // Writes queued edits first so the filter runs against current values.
            Commit();
            var selectQuery = string.IsNullOrEmpty(whereClause) ? $"SELECT * FROM {TableName}" : $"SELECT * FROM {TableName} WHERE {whereClause}";
            return GetObjectsByQuery(selectQuery, parameters);
        }


        /// <summary>
        /// Returns objects from table stored on the disk matching to give filter
        /// </summary>
        /// <param name="useMainQueue">Flag indicating either main database queue or long one should be used</param>
        /// <param name="previewCallback">callback will be called during reading of the requested to give opportunity to replace standard DataObject creation with customized one</param>
        /// <param name="proccessObjectCallback">callback indicating that object was readed from database</param>
        /// <param name="whereClause">Filter description</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        public void GetObjectsByFilter(bool useMainQueue, Func<long, bool> previewCallback, Action<IDataObject> proccessObjectCallback, string whereClause,
                                       params object[] parameters)
        {
            var selectQuery = string.IsNullOrEmpty(whereClause) ? $"SELECT * FROM {TableName}" : $"SELECT * FROM {TableName} WHERE {whereClause}";
            Action<SQLiteDataReader> action = (sqReader) =>
            {
                var currObj = CreateDataObjectFromSQLReader(sqReader, false);
                proccessObjectCallback(currObj);
            };

            RunQueryWithPreviewAction(useMainQueue, previewCallback, action, selectQuery, parameters);
        }

        /// <summary>
        /// Returns objects from table stored on the disk in range given
        /// </summary>
        /// <param name="useMainQueue">Flag indicating either main database queue or long one should be used</param>
        /// <param name="previewCallback">callback will be called during reading of the requested to give opportunity to replace standard DataObject creation with customized one</param>
        /// <param name="proccessObjectCallback">callback indicating that object was readed from database</param>
        /// <param name="startIndex">Start index of records in table</param>
        /// <param name="count">Count of items to return</param>
        public void GetObjectsRange(bool useMainQueue, Func<long, bool> previewCallback, Action<IDataObject> proccessObjectCallback, long startIndex, long count)
        {
            // SQLite reads LIMIT x, y as offset x, count y. Without ORDER BY, the rows are in
            // whatever order SQLite produces.
            var selectQuery = $"SELECT * FROM {TableName} LIMIT ?, ?";
            Action<SQLiteDataReader> action = (sqReader) =>
            {
                var currObj = CreateDataObjectFromSQLReader(sqReader, false);
                proccessObjectCallback(currObj);
            };

            RunQueryWithPreviewAction(useMainQueue, previewCallback, action, selectQuery, startIndex, count);
        }

        /// <summary>
        /// Returns objects from table stored on the disk in range given
        /// </summary>
        /// <param name="useMainQueue">Flag indicating either main database queue or long one should be used</param>
        /// <param name="previewCallback">callback will be called during reading of the requested to give opportunity to replace standard DataObject creation with customized one</param>
        /// <param name="proccessObjectCallback">callback indicating that object was readed from database</param>
        /// <param name="startIndex">Start index of records in table</param>
        /// <param name="count">Count of items to return</param>
        /// <param name="whereClause">Filter description</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        public void GetObjectsRangeByFilter(bool useMainQueue, Func<long, bool> previewCallback, Action<IDataObject> proccessObjectCallback, long startIndex, long count, string whereClause, params object[] parameters)
        {
            var selectQuery = $"SELECT * FROM {TableName} WHERE {whereClause} LIMIT ?, ?";
            Action<SQLiteDataReader> action = (sqReader) =>
            {
                var currObj = CreateDataObjectFromSQLReader(sqReader, false);
                proccessObjectCallback(currObj);
            };

            // The where-clause placeholders come first and the two LIMIT placeholders last.
            // Example: filter "Sex=?" with parameter 1, start 20 and count 10 gives LIMIT 20, 10,
            // which is matches 21 to 30.
            RunQueryWithPreviewAction(useMainQueue, previewCallback, action, selectQuery, parameters.Concat(new object[] { startIndex, count }).ToArray());
        }

        /// <summary>
        /// Allows to apply given action to each found data object
        /// </summary>
        /// <param name="action">Description of action to appy for each found item</param>
        /// <param name="whereClause">filter clause</param>
        /// <param name="useMainOperationQueue">description of operation to apply</param>
        /// <param name="parameters">optional parameters to avoid SQL-injection</param>
        public void ProcessObjectID(Action<long> action, string whereClause, bool useMainOperationQueue = false, params object[] parameters)
        {
            Commit();
            string selectQuery = string.IsNullOrEmpty(whereClause)
                ? $"SELECT ID FROM {TableName}"
                : $"SELECT ID FROM {TableName} WHERE {whereClause}";

            Action<SQLiteDataReader> resFilter = (sqReader) =>
            {
                action(sqReader.GetInt64(0));
            };
            RunQueryWithAction(resFilter, selectQuery, useMainOperationQueue ? MainOperationQueue : LongOperationQueue, CancellationToken.None, parameters);
        }

        /// <summary>
        /// Returns list of IDs of objects matching to given filter
        /// </summary>
        /// <param name="whereClause">Filter description</param>
        /// <param name="useMainOperationQueue">Flag indicating which operations queue should be used - long one or main one</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        /// <returns>List of IDs of objects</returns>
        public IList<long> GetIdOfObjectsByFilter(string whereClause, bool useMainOperationQueue = false, params object[] parameters)
        {
            Commit();
            IList<long> res = null;

            ProcessObjectID(objId =>
                {
                    if (res == null)
                    {
                        res = new List<long>();
                    }
                    res.Add(objId);
                },
                whereClause,
                useMainOperationQueue,
                parameters);
            // Null rather than an empty list when nothing matches.
            return res;
        }

        /// <summary>
        /// Returns object from table stored on the disk matching to given filter
        /// </summary>
        /// <param name="whereClause">Filter description</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        /// <returns>data object corresponding to the countered object with specified params</returns>
        public IDataObject GetObjectByFilter(string whereClause, params object[] parameters)
        {
            return GetObjectByFilter(MainOperationQueue, whereClause, parameters);
        }

        /// <summary>
        /// Returns object from table stored on the disk matching to given filter
        /// </summary>
        /// <param name="queue">Database queue to use</param>
        /// <param name="whereClause">Filter description</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        /// <returns>data object corresponding to the countered object with specified params</returns>
        protected IDataObject GetObjectByFilter(IDatabaseQueue queue, string whereClause, params object[] parameters)
        {
            Commit();
            IDataObject res = null;
            string selectQuery = null;

            if (string.IsNullOrEmpty(whereClause))
            {
                selectQuery = $"SELECT * FROM {TableName} LIMIT 1";
            }
            else
            {
                selectQuery = $"SELECT * FROM {TableName} WHERE {whereClause} LIMIT 1";
            }

            Action<SQLiteDataReader> resFilter = (sqReader) =>
            {
                var currObj = CreateDataObjectFromSQLReader(sqReader, false);
                res = currObj;
            };
            RunQueryWithAction(resFilter, selectQuery, queue, CancellationToken.None, parameters);
            return res;
        }

        /// <summary>
        /// Returns first object from table stored on the disk matching to given filter
        /// </summary>
        /// <param name="previewCallback">Preview callback.</param>
        /// <param name="proccessObjectCallback">Process object callback.</param>
        /// <param name="whereClause">Filter description</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        public void GetObjectByFilter(Func<long, bool> previewCallback, Action<IDataObject> proccessObjectCallback, string whereClause, params object[] parameters)
        {
            string selectQuery = null;

            if (string.IsNullOrEmpty(whereClause))
            {
                selectQuery = $"SELECT * FROM {TableName} LIMIT 1";
            }
            else
            {
                selectQuery = $"SELECT * FROM {TableName} WHERE {whereClause} LIMIT 1";
            }

            Action<SQLiteDataReader> action = (sqReader) =>
            {
                var currObj = CreateDataObjectFromSQLReader(sqReader, false);
                proccessObjectCallback(currObj);
            };

            RunQueryWithPreviewAction(true, previewCallback, action, selectQuery, parameters);
        }

        /// <summary>
        /// Gets the object ID by filter.
        /// </summary>
        /// <returns>The object ID by filter. If no object then -1.</returns>
        /// <param name="whereClause">Where clause.</param>
        /// <param name="parameters">Parameters.</param>
        public long GetObjectIDByFilter(string whereClause, params object[] parameters)
        {
            Commit();
            long result = -1;

            var mySelectQuery = String.IsNullOrEmpty(whereClause) ? $"SELECT ID FROM {TableName} LIMIT 1" : $"SELECT ID FROM {TableName} WHERE {whereClause} LIMIT 1";

            try
            {
                MainOperationQueue.ExecuteSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    using (var cmd = GetSQLiteCommand(MainOperationQueue, mySelectQuery))
                    {
                        foreach (var item in parameters)
                        {
                            var selectFilterParam = new SQLiteParameter();
                            selectFilterParam.Value = item;
                            cmd.Object.Parameters.Add(selectFilterParam);
                        }
                        var resIdObj = cmd.Object.ExecuteScalar();
                        if (resIdObj != null && ((object)DBNull.Value != resIdObj))
                        {
                            result = resIdObj.ToInt64();
                        }
                    }
                }
            );
            } catch (OutOfMemoryException)
            {
                throw;
            } catch (Exception e)
            {
                throw new DataIsNotAvailableException("", e);
            }
            return result;
        }

        /// <summary>
        /// Returns count of objects in table stored on the disk matching to given filter
        /// </summary>
        /// <param name="whereClause">Filter description</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        public long GetNumberOfObjectsByFilter(string whereClause, params object[] parameters)
        {
            string selectQuery = null;

            if (string.IsNullOrEmpty(whereClause))
            {
                selectQuery = $"SELECT COUNT() FROM {TableName}";
            }
            else
            {
                selectQuery = $"SELECT COUNT() FROM {TableName} WHERE {whereClause}";
            }

            return RunCountQueryWithAction(selectQuery, parameters);
        }

        /// <summary>
        /// Returns objects stored in table which are linked to media file
        /// </summary>
        /// <param name="mediaFileID">ID of media file</param>
        /// <param name="objectLinkTableID">Table ID which is supposed to be used while linkage of object and media file</param>
        /// <returns>List of plain data objects corresponding to given filter</returns>
        public IList<IDataObject> GetObjectsLinkedToMediaFile(long mediaFileID, long objectLinkTableID)
        {
            Commit();
            // Both providers are flushed so the join sees queued edits in either table.
            _databaseManager.MediaLinkProvider.Commit();
            string query = $"SELECT o.* FROM MediaLink ml JOIN {TableName} o ON ml.LinkID = o.ID AND ml.LinkTableID = ? WHERE ml.MediaFileID = ?";
            return GetObjectsByQuery(query, objectLinkTableID, mediaFileID);
        }

        /// <summary>
        /// Returns objects which are linked to media file
        /// </summary>
        /// <param name="mediaFileID">ID of media file</param>
        /// <param name="objectLinkTableID">Table ID which is supposed to be used while linkage of object and media file</param>
        /// <returns>List of plain data objects corresponding to given filter</returns>
        public IList<long> GetObjectsIDLinkedToMediaFile(long mediaFileID, long objectLinkTableID)
        {
            return GetObjectsIDLinkedToMediaFile(mediaFileID, objectLinkTableID, TableName);
        }

        /// <summary>Returns IDs of objects which are linked to media file</summary>
        /// <param name="mediaFileID">ID of media file</param>
        /// <param name="objectLinkTableID">Table ID which is supposed to be used while linkage of object and media file</param>
        /// <param name="objectLinkTableName">Table Name which is supposed to be used while linkage of object and media file</param>
        /// <returns>List of plain data objects corresponding to given filter</returns>
        public IList<long> GetObjectsIDLinkedToMediaFile(long mediaFileID, long objectLinkTableID, string objectLinkTableName)
        {
            Commit();
            _databaseManager.MediaLinkProvider.Commit();
            string query = $"SELECT o.* FROM MediaLink ml JOIN {objectLinkTableName} o ON ml.LinkID = o.ID AND ml.LinkTableID = ? WHERE ml.MediaFileID = ?";
            // GetInt64(0) reads the first column of o.*, so ID must be the first column of
            // objectLinkTableName.
            return GetObjectIDsByQuery(query, objectLinkTableID, mediaFileID);
        }

        /// <summary>
        /// Returns IDs of objects matching to given filter
        /// </summary>
        /// <param name="whereClause">Filter description</param>
        /// <param name="parameters">Optional list of parameters to avoid SQL-injection</param>
        /// <returns>List of object IDs corresponding to specified filters</returns>
        public IList<long> GetObjectsIDsByFilter(string whereClause, params object[] parameters)
        {
            Commit();
            var selectQuery = string.IsNullOrEmpty(whereClause) ? $"SELECT ID FROM {TableName}" : $"SELECT ID FROM {TableName} WHERE {whereClause}";
            return GetObjectIDsByQuery(selectQuery, parameters);
        }

        /// <summary>
        /// Returns objects stored in table which are linked to category
        /// </summary>
        /// <param name="tagID">ID of tag object</param>
        /// <param name="objectLinkTableID">Table ID which is supposed to be used while linkage of object and category</param>
        /// <returns>List of plain data objects corresponding to specified filtering</returns>
        public IList<IDataObject> GetObjectsLinkedToTag(long tagID, long objectLinkTableID)
        {
            Commit();
            _databaseManager.CategoryLinkProvider.Commit();
            string query = $"SELECT o.* FROM TagLink tl JOIN {TableName} o ON tl.LinkID = o.ID AND tl.LinkTableID = ? WHERE tl.TagID = ?";
            return GetObjectsByQuery(query, objectLinkTableID, tagID);
        }

        /// <summary>
        /// Returns whether object exists, stored in table and linked to category
        /// </summary>
        /// <param name="tagID">ID of tag object</param>
        /// <param name="objectLinkTableID">Table ID which is supposed to be used while linkage of object and category</param>
        /// <param name="objectID">ID of object which is supposed to be found</param>
        /// <returns>true - if object was found in list of object linked to given category</returns>
        public bool IsIdPresentAmongObjectsLinkedToTag(long tagID, long objectLinkTableID, long objectID)
        {
            bool result = false;
            Commit();
            _databaseManager.CategoryLinkProvider.Commit();
            var selectQuery = $"SELECT COUNT() FROM TagLink tl JOIN {TableName} o ON tl.LinkID = o.ID AND tl.LinkTableID = ? WHERE tl.TagID = ? AND o.ID = ?";

            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                using (var cmd = GetSQLiteCommand(selectQuery))
                {
                    // Parameter order must follow the placeholders: LinkTableID, then TagID, then
                    // the object ID.
                    var filterParam_0 = new SQLiteParameter();
                    filterParam_0.Value = objectLinkTableID;
                    cmd.Object.Parameters.Add(filterParam_0);

                    filterParam_0 = new SQLiteParameter();
                    filterParam_0.Value = tagID;
                    cmd.Object.Parameters.Add(filterParam_0);

                    filterParam_0 = new SQLiteParameter();
                    filterParam_0.Value = objectID;
                    cmd.Object.Parameters.Add(filterParam_0);
                    using (var objReader = cmd.Object.ExecuteReader())
                    {
                        if (objReader.HasRows)
                        {
                            objReader.Read();
                            result = objReader.GetInt64(0) > 0;
                        }
                    }
                }
            }
            );
            return result;
        }

        /// <summary>
        /// Returns dictionary with default values for creating empty object /override
        /// </summary>
        protected virtual IDictionary<string, object> DefaultValues()
        {
            return null;
        }

        /// <summary>
        /// Name of column which is used to describe object last update date
        /// </summary>
        protected virtual string UpdateDateColumnTitle => "UpdateDate";

        /// <summary>
        /// Creates data object from SQL query reader
        /// </summary>
        /// <param name="sqlReader">interested sql reader</param>
        /// <param name="wasPartOfDataOfTheDataObjectRequested">Flag indicating that data of SQL reader contains only part of all data (to avoid unused data reading)</param>
        /// <param name="useCache">Flag indicating that object retrieve from cache is allowed</param>
        /// <returns>data object</returns>
        public virtual IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, bool wasPartOfDataOfTheDataObjectRequested, bool useCache = true)
        {
            return CreateDataObjectFromSQLReader(sqlReader, wasPartOfDataOfTheDataObjectRequested, ColumnNames, useCache);
        }

        /// <summary>
        /// columnNames must describe the reader's columns by position: the name for ordinal i is
        /// columnNames[i]. A cached object is returned as is unless the reader has extra columns.
        /// With extra columns a new object is built, and values already present in the cached
        /// object take precedence over the reader.
        /// </summary>
        internal virtual IDataObject CreateDataObjectFromSQLReader( SQLiteDataReader sqlReader, 
                                                                    bool wasPartOfDataOfTheDataObjectRequested,
                                                                    List<string> columnNames,
                                                                    bool useCache = true,
                                                                    bool extraColumnsInReader = false,
                                                                    HashSet<int> extraColumnsIndexToIgnore = null)
        {
            int idColumnOrdinal = columnNames.FindIndex(a => a.Equals("ID", StringComparison.OrdinalIgnoreCase));
            // The ID is read before anything else because it keys both the external cache and the
            // pending-changes lookup.
            var idObj = sqlReader.GetValue(idColumnOrdinal);

            IDataObject cachedDataObject = null;
            if(useCache)
            {
                var id = idObj.ToInt64();
                cachedDataObject = GetCached(id);
                if (cachedDataObject != null && !extraColumnsInReader)
                {
                    return cachedDataObject;
                }
            }
            
            var data = new Dictionary<string, object>(columnNames.Count);
            // For a partial read only ID is stored; the other columns are left out rather than set
            // to null.
            if (wasPartOfDataOfTheDataObjectRequested)
            {
                data["ID"] = idObj;
            }
            else
            {
                for (int count = 0; count < sqlReader.FieldCount; count++)
                {
                    // Ignored ordinals are skipped, but the name of every kept ordinal is still
                    // taken from columnNames at that same ordinal.
                    if (extraColumnsInReader && extraColumnsIndexToIgnore?.Contains(count) == true)
                    {
                        continue;
                    }
                    string currKey = columnNames[count];
                    object val = null;

                    if (cachedDataObject == null || !cachedDataObject.TryGetValue(currKey, out val))
                    {
                        // DBNull becomes null in this overload.
                        if (!sqlReader.IsDBNull(count))
                        {
                            val = sqlReader.GetValue(count);
                        }
                    }
                    data[currKey] = val;
                }
            }
            var resData = new SQLiteDataObject(
                      data,
                      this,
                      wasPartOfDataOfTheDataObjectRequested,
                      IsIDAvailable,
                      !IDIsNotUnique);

            resData.IsTrackUnsavedChangesEnable = !CreateObjectWithDirectAccessMode;
            // Queued but unwritten changes for this ID are layered on top, so the object shows
            // values that have not reached the database yet.
            ApplyPendingChangesInDataObject(resData);
            return resData;
        }

        /// <summary>
        /// Reader columns must be in requestedColumns order. DBNull values are stored as DBNull
        /// here, unlike the other overload, which stores null.
        /// </summary>
        public virtual IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlReader, List<string> requestedColumns, bool useCache)
        {
            if (useCache)
            {
                int idColumnOrdinal = requestedColumns.FindIndex(a => a.Equals("ID", StringComparison.OrdinalIgnoreCase));
                // Without an ID among the requested columns the cache cannot be consulted and a
                // new object is always built.
                if (idColumnOrdinal > -1)
                {
                    var idObj = sqlReader.GetValue(idColumnOrdinal);
                    var id = idObj.ToInt64();
                    IDataObject cachedDataObject = GetCached(id);
                    if (cachedDataObject != null)
                    {
                        return cachedDataObject;
                    }
                }
            }

            var data = new Dictionary<string, object>();
            bool idAvailable = false;
            for (int count = 0; count < requestedColumns.Count; count++)
            {
                var currKey = requestedColumns[count];
                data[currKey] = sqlReader.GetValue(count);
                idAvailable |= currKey.Equals("ID", StringComparison.OrdinalIgnoreCase);
            }
            var resData = new SQLiteDataObject(data, this, true, idAvailable, !IDIsNotUnique);
            resData.IsTrackUnsavedChangesEnable = !CreateObjectWithDirectAccessMode;
            ApplyPendingChangesInDataObject(resData);
            return resData;
        }

        protected long GetLastInsertRowId(SQLiteConnection conn)
        {
            string lastInsertedIdStr = "select last_insert_rowid()";
            using (var cmd = this.GetSQLiteCommand(lastInsertedIdStr))
            {
                long lastInsertedId = 0;
                var res = cmd.Object.ExecuteScalar();

                if (res != null && !DBNull.Value.Equals(res))
                {
                    lastInsertedId = res.ToInt64();
                }
                return lastInsertedId;
            }
        }

        /// <summary>
        /// Checks if there are cached changes and saves them to data base immideatly if so
        /// </summary>
        /// <param name="conn">Database connection.</param>
        protected void DoCommitIfRequired(SQLiteConnection conn)
        {
            if (conn == null)
            {
                return;
            }
            var cmdMngr = _databaseManager.DatabaseQueue as ISQLiteCommandCacheManager;
            DoCommitIfRequired(conn, cmdMngr);
        }

        /// <summary>
        /// Checks if there are cached changes and saves them to data base immideatly if so
        /// </summary>
        /// <param name="conn">Database connection.</param>
        protected void DoCommitIfRequired(SQLiteConnection conn, ISQLiteCommandCacheManager cmdMngr, int waitingTimeout = 0)
        {
            // Double buffering. Only the references are swapped under the lock, which leaves an
            // empty front buffer. Writers can keep queueing edits while the swapped-out changes
            // are written to the database outside the lock.
            AcquirePendingChangesObject();
            bool pendingChangesNotEmpty = _pendingChanges.Count > 0;
            if (pendingChangesNotEmpty)
            {
                // A swap, not a copy. The back buffer is empty here (cleared after every write or
                // merged back on failure), so the new front buffer starts empty.
                var tmp = _pendingChanges;
                _pendingChanges = _pendingChangesBackBuffer;
                _pendingChangesBackBuffer = tmp;
            }
            ReleasePendingChangesObject();
            if (pendingChangesNotEmpty)
            {
                DoCommitBackBuffer(conn, cmdMngr, waitingTimeout);
            }
        }

        /// <summary>
        /// Writes every back-buffer entry in one transaction: one UPDATE per object, that object's
        /// change commands, the cached maxima, and one journal Update entry per object. On Busy or
        /// Locked the transaction is abandoned, the entries are merged back into the front buffer,
        /// and one retry is scheduled DelayBeforeCommitRepeating milliseconds later.
        /// </summary>
        private void DoCommitBackBuffer(SQLiteConnection conn, ISQLiteCommandCacheManager cmdMngr, int waitingTimeout = 0)
        {
            // Ten reusable parameters are created on first use. CommitItem adds more when an
            // object has more changed columns.
            if (_doCommitParamCache.Count == 0)
            {
                for(int count = 0; count < 10;count++)
                {
                    _doCommitParamCache.Add(new SQLiteParameter());
                }
            }
            bool needRepeat = false;
            bool needNotUpdateLatestLocalChanges = true;
            int defaultTimeoutBackup = conn.DefaultTimeout;
            // DefaultTimeout is the busy wait in seconds. The default of 0 makes a locked database
            // fail at once with Busy or Locked, so the write is deferred instead of holding the
            // queue. The async commit passes 86400 (one day) to wait instead. The previous value
            // is restored in finally whatever happens.
            conn.DefaultTimeout = waitingTimeout;
            try
            {
                using (var tr = conn.BeginTransaction())
                {
                    foreach (var item in _pendingChangesBackBuffer)
                    {
                        CommitItem(conn, cmdMngr, item.Key, item.Value);
                        _databaseManager.ChangeCommandProvider.CommitCommandsForObject((int)TableDefinitions.TableIndexByName(TableName).GetValueOrDefault(), item.Key, true);
                    }
                    // The cached maxima are raised inside the transaction block, before tr.Commit
                    // has confirmed the write.
                    UpdateMaxDateTime(_pendingChangesBackBuffer);
                    UpdateMaxSyncVersion(_pendingChangesBackBuffer);

                    if (IsJournalAllowed())
                    {
                        foreach (var item in _pendingChangesBackBuffer)
                        {
                            AddOperationToJournal(Journal.OperationType.Update, item.Key, item.Value);
                        }
                    }
                    tr.Commit();
                    _databaseManager.ChangeCommandProvider.TransactionCommit();
                }
            }
            catch (SQLiteException sqliteExc) when (sqliteExc.ResultCode == SQLiteErrorCode.Busy
                                                    || sqliteExc.ResultCode == SQLiteErrorCode.Locked)
            {
                needRepeat = true;
                _databaseManager.ChangeCommandProvider.TransactionRollback();
            }
            finally
            {
                conn.DefaultTimeout = defaultTimeoutBackup;
                if (!needRepeat)
                {
                    foreach (var item in _pendingChangesBackBuffer)
                    {
                        _databaseManager.ChangeCommandProvider.DeleteCommandsForObject((int)TableDefinitions.TableIndexByName(TableName).GetValueOrDefault(), item.Key);
                    }
                    // Despite its name, a true result here is what triggers
                    // UpdateLatestDateTimeLocalChanges below. The value is taken before Clear,
                    // because the check needs the entries that were just written.
                    needNotUpdateLatestLocalChanges = IsNeedUpdateLatestLocalChangesForChanges(_pendingChangesBackBuffer);
                    _pendingChangesBackBuffer.Clear();
                }
                else
                {
                    // Puts the unwritten entries back so the scheduled retry writes them again.
                    ReturnBackBackbuffer();
                }
            }
            if(!needRepeat)
            {
                if(needNotUpdateLatestLocalChanges)
                {
                    UpdateLatestDateTimeLocalChanges();
                }
                // Once a write succeeds, a scheduled retry has nothing left to do. Cancelling its
                // token stops the delay, and dropping both references lets the next failure
                // schedule a fresh retry.
                if(_defferedSavingPendingChangesTask != null)
                {
                    _defferedSavingPendingChangesCTS.Cancel();
                    _defferedSavingPendingChangesCTS = null;
                    _defferedSavingPendingChangesTask = null;
                }
            }
            else if(_defferedSavingPendingChangesTask == null)
            {
                // A cancelled source cannot be reused, so a new one is made; a live source is
                // kept.
                if(_defferedSavingPendingChangesCTS == null || _defferedSavingPendingChangesCTS.IsCancellationRequested)
                {
                    _defferedSavingPendingChangesCTS = new CancellationTokenSource();
                }
                
                // At most one retry is outstanding. A failure while
                // _defferedSavingPendingChangesTask is set schedules nothing new. The continuation
                // is registered with the same token, so cancelling before the delay ends also
                // stops the continuation from running.
                _defferedSavingPendingChangesTask = Task.Delay(DelayBeforeCommitRepeating, _defferedSavingPendingChangesCTS.Token).ContinueWith(t =>
                {
                    if (!t.IsCanceled)
                    {
                        // Checked again because Dispose or a successful commit may have cancelled
                        // or nulled the source while the delay was running.
                        if(_defferedSavingPendingChangesCTS?.IsCancellationRequested == false)
                        {
                            _databaseManager.DatabaseQueue.ExecuteSync(connInternal =>
                            {
                                // The task reference is cleared on the queue before Commit runs,
                                // so a Busy failure inside this Commit can schedule the next
                                // retry.
                                _defferedSavingPendingChangesTask = null;
                                if (_defferedSavingPendingChangesCTS?.IsCancellationRequested == false)
                                {
                                    Commit();
                                }
                            });
                        }

                    }
                }, _defferedSavingPendingChangesCTS.Token);
            }
        }

        /// <summary>
        /// Commits specified object's changes
        /// </summary>
        /// <param name="conn">Database connection</param>
        /// <param name="itemId">Interested object's idenfier</param>
        /// <param name="itemValues">Interested object cached changes</param>
        protected void CommitItem(SQLiteConnection conn, ISQLiteCommandCacheManager cmdMngr, long itemId, Dictionary<string, object> itemValues)
        {
            Dictionary<string, object>.KeyCollection columns = itemValues.Keys;
            bool noNeedComma = true;
            StringBuilder fieldsForUpdate = columns.Aggregate(new StringBuilder(), (dst, src) =>
            {
                if (noNeedComma)
                    noNeedComma = false;
                else
                    dst.Append(',');
                dst.Append(src).Append("=?");
                return dst;
            });
            // Example: changes {Name, Age} give "UPDATE T SET Name=?,Age=? WHERE ID=?". The SET
            // parameters follow key order, and the ID parameter is always added last.
            string cmdForUpdate = $"UPDATE {TableName} SET {fieldsForUpdate} WHERE ID=?";
            using (var cmd = cmdMngr.GetCommand(cmdForUpdate))
            {
                int paramsIndex = 0;
                foreach (var column in columns)
                {
                    SQLiteParameter p = null;
                    if (paramsIndex < _doCommitParamCache.Count)
                    {
                        p = _doCommitParamCache[paramsIndex];
                        p.ResetDbType();
                    }
                    else
                    {
                        p = new SQLiteParameter();
                        _doCommitParamCache.Add(p);
                    }
                    paramsIndex++;
                    p.Value = itemValues[column];

                    cmd.Object.Parameters.Add(p);
                }
                SQLiteParameter pid = null;
                if(paramsIndex < _doCommitParamCache.Count)
                {
                    pid = _doCommitParamCache[paramsIndex];
                    pid.ResetDbType();
                }
                else
                {
                    pid = new SQLiteParameter();
                    _doCommitParamCache.Add(pid);
                }
                pid.Value = itemId;
                
                cmd.Object.Parameters.Add(pid);

                cmd.Object.ExecuteNonQuery();
            }
        }

        private void UpdateMaxDateTime(IDictionary<long, Dictionary<string, object>> pendingChanges)
        {
            foreach (string columnName in _maxDateTimes.Keys.ToList())
            {
                // Only DateTime values can raise the maximum; a null set on the column is skipped.
                var newValues = pendingChanges.Values.Where(x => x.ContainsKey(columnName) && x[columnName] is DateTime).Select(x => x[columnName]).ToList();

                if (newValues.Any())
                {
                    var newMaxUpdDateTime = newValues.Max(x => (DateTime)x);
                    var currentMaxUpdDateTime = _maxDateTimes[columnName];

                    // Lifted comparison: a null cached entry, left for GetMaxDateTime to read
                    // again, is never raised.
                    if (newMaxUpdDateTime > currentMaxUpdDateTime)
                    {
                        _maxDateTimes[columnName] = newMaxUpdDateTime;
                    }
                }
            }
        }

        private void UpdateMaxDateTime(IDictionary<string, object> values)
        {
            foreach (string columnName in _maxDateTimes.Keys.ToList())
            {
                if (values.ContainsKey(columnName) && values[columnName] is DateTime)
                {
                    DateTime newUpdDateTime = (DateTime)values[columnName];
                    var currentMaxUpdDateTime = _maxDateTimes[columnName];
                    if (newUpdDateTime > currentMaxUpdDateTime)
                    {
                        _maxDateTimes[columnName] = newUpdDateTime;
                    }
                }
                else if (!values.ContainsKey(columnName))
                {
                    // The column default gave the value, which is unknown here: read it again.
                    _maxDateTimes[columnName] = null;
                }
            }
        }

        /// <summary>
        /// A removal leaves no row to read a date from, so the removal time is recorded as the
        /// newest UpdateDateColumnTitle value. The entry is added if it is not tracked yet.
        /// </summary>
        private void UpdateMaxDateTime(DateTime dateDelete)
        {
            if (_maxDateTimes.ContainsKey(UpdateDateColumnTitle))
            {
                DateTime newUpdDateTime = dateDelete;
                var currentMaxUpdDateTime = _maxDateTimes[UpdateDateColumnTitle];
                if (newUpdDateTime > currentMaxUpdDateTime)
                {
                    _maxDateTimes[UpdateDateColumnTitle] = newUpdDateTime;
                }
            }
            else
            {
                _maxDateTimes[UpdateDateColumnTitle] = dateDelete;
            }
        }

        private void FillSQLiteCommandWithParameters(IDictionary<string, object> values2Update, SQLiteCommand cmd2Execute, out IList<string> columns2Update, out IList<string> valuesOfColumns)
        {
            columns2Update = new List<string>(values2Update.Count);
            valuesOfColumns = new List<string>(values2Update.Count);
            int valCounter = 0;
            foreach (var item in values2Update)
            {
                var columnValuePlaceholder = string.Format($"@value{++valCounter}");
                columns2Update.Add(item.Key);
                valuesOfColumns.Add(columnValuePlaceholder);
                cmd2Execute.Parameters.AddWithValue(columnValuePlaceholder, item.Value);
            }
        }

        private static void FillSQLiteCommandWithParameters(IDictionary<string, object> values2Update, out IList<string> columns2Update, out IList<string> valuesOfColumns, out IDictionary<string, object> commandParameters2Add)
        {
            columns2Update = new List<string>(values2Update.Count);
            valuesOfColumns = new List<string>(values2Update.Count);
            commandParameters2Add = new Dictionary<string, object>();

            int valCounter = 0;
            foreach (var item in values2Update)
            {
                var columnValuePlaceholder = string.Format($"@value{++valCounter}");
                columns2Update.Add(item.Key);
                valuesOfColumns.Add(columnValuePlaceholder);
                commandParameters2Add[columnValuePlaceholder] = item.Value;
            }
        }

        private static void GenerateColumnValueStringsByDictionary(IDictionary<string, object> values2Update, out IList<string> columns, out string valuesClause)
        {
            columns = values2Update.Keys.ToList();
            // Unlike GenerateInsertDescription, an empty dictionary is tolerated here and yields
            // an empty clause. Example: two keys give "?, ?, " with only the final space removed,
            // leaving "?, ?,".
            var sb = new StringBuilder(2 * columns.Count).Insert(0, "?, ", columns.Count);
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }
            valuesClause = sb.ToString();
        }

        /// <summary>
        /// Executes given action on database queue and returns after action completition
        /// </summary>
        /// <param name="action">Action to perform</param>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while accessing to database</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ExecuteCommandSync(Action<SQLiteConnection> action)
        {
            ExecuteCommandSync(action, "");
        }

        /// <summary>
        /// Executes given action on database queue and returns after action completition
        /// </summary>
        /// <param name="action">Action to perform</param>
        /// <param name="exceptionDescription">Exception description if it will occur</param>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while accessing to database</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ExecuteCommandSync(Action<SQLiteConnection> action, string exceptionDescription)
        {
            try
            {
                _databaseManager.DatabaseQueue.ExecuteSync(action);
            }
            catch (Exception e) when (e is not OutOfMemoryException &&
                                      e is not OperationCanceledException)
            {
                throw new DataIsNotAvailableException(exceptionDescription, e);
            }
        }

        /// <summary>
        /// Executes given action on database queue and returns after action completition
        /// </summary>
        /// <param name="action">Action to perform</param>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while accessing to database</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected async Task ExecuteCommandAsync(Action<SQLiteConnection> action)
        {
            try
            {
                await _databaseManager.DatabaseQueue.ExecuteAsync(action);
            }
            catch (Exception e) when (e is not OutOfMemoryException &&
                                      e is not OperationCanceledException)
            {
                throw new DataIsNotAvailableException("", e);
            }
        }

        /// <summary>
        /// Executes given action on long operations database queue and returns after action completition
        /// </summary>
        /// <param name="action">Action to perform</param>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while accessing to database</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ExecuteCommandByLongQueueSync(Action<SQLiteConnection> action)
        {
            ExecuteCommandByLongQueueSync(action, "");
        }

        /// <summary>
        /// Executes given action on long operations database queue and returns after action completition
        /// </summary>
        /// <param name="action">Action to perform</param>
        /// <param name="exceptionDescription">Exception description if it will occur</param>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while accessing to database</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ExecuteCommandByLongQueueSync(Action<SQLiteConnection> action, string exceptionDescription)
        {
            try
            {
                LongOperationQueue.ExecuteSync(action);
            }
            catch (Exception e) when (e is not OutOfMemoryException &&
                                      e is not OperationCanceledException)
            {
                throw new DataIsNotAvailableException(exceptionDescription, e);
            }
        }

        /// <summary>
        /// Executes given action on specified database queue and returns after action completition
        /// </summary>
        /// <param name="action">Action to perform</param>
        /// <param name="queue">Database queue to use</param>
        /// <exception cref="DataIsNotAvailableException">In case if some problems occured while accessing to database</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void ExecuteCommandSync(IDatabaseQueue queue, Action<SQLiteConnection> action)
        {
            try
            {
                queue.ExecuteSync(action);
            }
            catch (Exception e) when (e is not OutOfMemoryException &&
                                      e is not OperationCanceledException)
            {
                throw new DataIsNotAvailableException("", e);
            }
        }

        /// <summary>
        /// Gets commands cache
        /// </summary>
        /// <param name="cmdText">Type of SQLite command which will be created</param>
        /// <returns>SQLiteCommand from cache</returns>
        protected ICacheSlot<SQLiteCommand> GetSQLiteCommand(string cmdText)
        {
            return (_databaseManager.DatabaseQueue as ISQLiteCommandCache).GetCommand(cmdText);
        }

        /// <summary>
        /// Gets commands cache
        /// </summary>
        /// <param name="queue">Database queue</param>
        /// <param name="cmdText">Type of SQLite command which will be created</param>
        /// <returns>SQLiteCommand from cache</returns>
        protected static ICacheSlot<SQLiteCommand> GetSQLiteCommand(IDatabaseQueue queue, string cmdText)
        {
            return (queue as ISQLiteCommandCache).GetCommand(cmdText);
        }

        #endregion // utility methods

        #region Database commands execution support

        /// <summary>
        /// Database queue to be used for long database operations
        /// </summary>
        protected IDatabaseQueue LongOperationQueue => _databaseManager.LongOperationsDatabaseQueue;

        /// <summary>
        /// Database queue to be used for main database operations
        /// </summary>
        protected IDatabaseQueue MainOperationQueue => _databaseManager.DatabaseQueue;

        /// <summary>
        /// Database queue to be used for long database operations which doesn't need synchronous access
        /// </summary>
        protected IDatabaseQueue AsyncOperationQueue => _databaseManager.AsyncPurposeDatabaseQueue;

        #endregion // Database commands execution support

        #region Sync support

        /// <summary>
        /// Indicates whether the processing table has field for syncronization management
        /// </summary>
        protected virtual bool HasSyncVersionColumn => true;

        /// <summary>
        /// Implements logic which should be called in case of database shema modification
        /// </summary>
        internal void DatabaseSchemaChanged()
        {
            _databaseManager.DatabaseSchemaChanged();
        }

        /// <summary>
        /// Implements retrieving of object before applying changes
        /// </summary>
        /// <param name="originalObj">Data object interesting us</param>
        /// <returns>Obj before applying changes or null if the original object doesn't contain changes</returns>
        public IReadonlyDataObject GetObjectBeforeChanges(IDataObject originalObj)
        {
            var obj = originalObj as SQLiteDataObject;
            if (obj == null)
            {
                return null;
            }
            return obj.GetObjectBeforeChanges();
        }

        /// <summary>
        /// Implements getting max syncronization version of the table
        /// </summary>
        /// <returns>Max syncronization version</returns>
        public long GetMaxSyncVersion()
        {
            // Tables without sync version column are not synchronized, so return 0
            if(!HasSyncVersionColumn)
            {
                return 0;
            }

            // The cached value is kept until a connection reopen clears it; writes through this
            // provider raise it.
            if (_maxVersion.HasValue)
            {
                return _maxVersion.Value;
            }

            long maxVersion = 0;

            ExecuteCommandByLongQueueSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                // Queued changes count together with the table's maximum.
                TryGetMaxSyncVersionFromPendingChanges(out maxVersion);

                var selectQuery = "SELECT MAX(SyncVersion) FROM " + TableName;

                using (var cmd = GetSQLiteCommand(LongOperationQueue, selectQuery))
                {
                    var objResult = cmd.Object.ExecuteScalar();
                    if (objResult is DBNull)
                    {
                        return;
                    }
                    maxVersion = Math.Max(maxVersion, objResult.ToInt64());
                }
            });
            _maxVersion = maxVersion;
            return maxVersion;
        }

        /// <summary>
        /// Implements getting max date time value among object of thetable
        /// </summary>
        /// <param name="columnName">Name of column which is used to mark items</param>
        /// <returns>Max date among object of thetable</returns>
        public DateTime GetMaxDateTime(string columnName)
        {
            // Only columns requested here are tracked. The UpdateMaxDateTime overloads raise
            // entries already in _maxDateTimes and never add new ones, except the removal overload
            // for UpdateDateColumnTitle.
            if(_maxDateTimes.TryGetValue(columnName, out var cachedMaxDateTime) && cachedMaxDateTime.HasValue)
            {
                return cachedMaxDateTime.Value;
            }

            // Empty tables report the Unix epoch in UTC, and that value is cached like any other.
            var maxUpdateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            ExecuteCommandByLongQueueSync((conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                // Queued values count together with the table's maximum.
                TryGetMaxDateTimeFromPendingChanges(columnName, out maxUpdateTime);

                var selectQuery = $"SELECT MAX({columnName}) FROM {TableName}";

                using (var cmd = GetSQLiteCommand(LongOperationQueue, selectQuery))
                {
                    using (var reader = cmd.Object.ExecuteReader())
                    {
                        if (reader.Read() && !reader.IsDBNull(0) && reader.GetDateTime(0) > maxUpdateTime)
                        {
                            maxUpdateTime = reader.GetDateTime(0);
                        }
                    }
                }
            });
            _maxDateTimes[columnName] = maxUpdateTime;
            return maxUpdateTime;
        }

        /// <summary>
        /// Asynchronously returns sorted data provider based on the main one
        /// </summary>
        /// <param name="sortDescriptions">Description of sorting properties</param>
        /// <returns>Sorted data provider based on the main one with supporting of copying of sorted table to the new file</returns>
        public Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<SortDescriptor> sortDescriptions)
        {
            if (sortDescriptions == null)
            {
                throw new ArgumentNullException(nameof(sortDescriptions));
            }
            var sortedDataProv = new SQLiteSortedDataProvider(this, sortDescriptions, _databaseManager.AsyncPurposeDatabaseQueue);
            return sortedDataProv.Sort().ContinueWith(t =>
                {
                    if(t.Status == TaskStatus.Faulted)
                    {
                        // Rethrows the inner exception so callers see the original failure rather
                        // than an AggregateException.
                        throw t.Exception.InnerException;
                    }
                    return (IUpdatableSortedDataProvider)sortedDataProv;
                }
            );
        }

        /// <summary>
        /// Asynchronously returns sorted data provider based on the main one
        /// </summary>
        /// <param name="sortDescriptions">Description of sorting properties</param>
        /// <param name="whereClause">filter clause</param>
        /// <param name="parameters">optional parameters to avoid SQL-injection</param>
        /// <returns>Sorted data provider based on the main one with supporting of copying of sorted table to the new file</returns>
        public Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<SortDescriptor> sortDescriptions, string whereClause, params object[] parameters)
        {
            if (sortDescriptions == null)
            {
                throw new ArgumentNullException(nameof(sortDescriptions));
            }
            // The WHERE keyword is always emitted, so whereClause must not be empty here, unlike
            // the filter methods that drop the clause.
            string selectQuery = $"SELECT * FROM {TableName} WHERE {whereClause}";
            var sortedDataProv = new SQLiteSortedWithSelectionDataProvider(selectQuery, this, sortDescriptions, _databaseManager.AsyncPurposeDatabaseQueue, null, parameters);
            return sortedDataProv.Sort().ContinueWith(t =>
                {
                    if(t.Status == TaskStatus.Faulted)
                    {
                        throw t.Exception.InnerException;
                    }
                    return (IUpdatableSortedDataProvider)sortedDataProv;
                }
            );
        }

        /// <summary>
        /// Asynchronously returns sorted data provider based on the main one
        /// </summary>
        /// <param name="sortDescriptions">Description of sorting properties</param>
        /// <param name="whereClause">filter clause</param>
        /// <param name="groupByClause">GROUP BY clause</param>
        /// <param name="parameters">optional parameters to avoid SQL-injection</param>
        /// <param name="joinedTables">Description of joined tables</param>
        /// <returns>Sorted data provider based on the main one with supporting of copying of sorted table to the new file</returns>
        public Task<IUpdatableSortedDataProvider> GetSorted(IEnumerable<JoinedTableDescription> joinedTables, IEnumerable<SortDescriptor> sortDescriptions, string whereClause, string groupByClause, params object[] parameters)
        {
            if (sortDescriptions == null)
            {
                throw new ArgumentNullException(nameof(sortDescriptions));
            }
            // Each description yields (columns, clause). Example: ("P.Name", "JOIN P ON ...") and
            // ("", "LEFT JOIN Q ON ...") give ",P.Name" and "JOIN P ON ... LEFT JOIN Q ON ...".
            // The leading comma attaches the extra columns to {TableName}.*.
            var (joinedTablesColumns, joinedTablesClauses) = joinedTables.Select(item => item.GetStatements()).
                                                    Aggregate((new StringBuilder(), new StringBuilder()),
                                                              (accum, item) =>
                                                              {
                                                                  if (!String.IsNullOrWhiteSpace(item.Item1))
                                                                  {
                                                                      accum.Item1.Append(',');
                                                                      accum.Item1.Append(item.Item1);
                                                                  }
                                                                  if (accum.Item2.Length > 0)
                                                                  {
                                                                      accum.Item2.Append(' ');
                                                                  }
                                                                  accum.Item2.Append(item.Item2);
                                                                  return accum;
                                                              },
                                                              accum => (accum.Item1.ToString(), accum.Item2.ToString()));
            if(!String.IsNullOrWhiteSpace(groupByClause))
            {
                groupByClause = "GROUP BY " + groupByClause;
            }
            // As above, WHERE is always present, so whereClause must be non-empty. GROUP BY is
            // added only when groupByClause has text.
            string selectQuery = $"SELECT {TableName}.* {joinedTablesColumns} FROM {TableName} {joinedTablesClauses} WHERE {whereClause} {groupByClause}";
            var sortedDataProv = new SQLiteSortedWithSelectionDataProvider(selectQuery, this, sortDescriptions, _databaseManager.AsyncPurposeDatabaseQueue, null, parameters);
            return sortedDataProv.Sort().ContinueWith(t =>
                                                      {
                                                          if(t.Status == TaskStatus.Faulted)
                                                          {
                                                              throw t.Exception.InnerException;
                                                          }
                                                          return (IUpdatableSortedDataProvider)sortedDataProv;
                                                      }
                                                     );
        }

        public IEnumerable<IDataObject> EnumerateAllObjects(bool useLongOperationQueue = false, IList<string> columnsToRead = null)
        {
            return new MementoObjectsEnumerable(this, useLongOperationQueue, columnsToRead);
        }

        public void FilterAndProcess(Action<IDataObject> action, string whereClause, params object[] parameters)
        {
            Commit();
            string selectQuery = null;

            if (string.IsNullOrEmpty(whereClause))
            {
                selectQuery = $"SELECT * FROM {TableName}";
            }
            else
            {
                selectQuery = $"SELECT * FROM {TableName} WHERE {whereClause}";
            }

            Action<SQLiteDataReader> resFilter = (sqReader) =>
            {
                var currObj = CreateDataObjectFromSQLReader(sqReader, false);
                action(currObj);
            };
            RunQueryWithAction(resFilter, selectQuery, CancellationToken.None, parameters);
        }
        #endregion Sync support

        /// <summary>
        /// Columns in table
        /// </summary>
        protected List<string> ColumnNames
        {
            get
            {
                if (_columnNames == null)
                {
                    ExecuteCommandSync((conn) =>
                    {
                        if (conn == null)
                        {
                            return;
                        }
                        using (var cmd = new SQLiteCommand($"pragma table_info({TableName})", conn))
                        {
                            using (var rd = cmd.ExecuteReader())
                            {
                                if (!rd.HasRows)
                                {
                                    return;
                                }
                                var columnsInfo = new List<Tuple<int, string>>();
                                int cidOrdinal = -1;
                                int nameOrdinal = -1;
                                while (rd.Read())
                                {
                                    // The cid and name ordinals are resolved by name on the first
                                    // row. If either is missing, reading stops and nothing is
                                    // cached.
                                    if (cidOrdinal == -1 && nameOrdinal == -1)
                                    {
                                        for (int count = 0; count < rd.FieldCount && (cidOrdinal == -1 || nameOrdinal == -1); count++)
                                        {
                                            if (cidOrdinal == -1 && rd.GetName(count).Equals("cid", StringComparison.OrdinalIgnoreCase))
                                            {
                                                cidOrdinal = count;
                                            }
                                            else if (nameOrdinal == -1 && rd.GetName(count).Equals("name", StringComparison.OrdinalIgnoreCase))
                                            {
                                                nameOrdinal = count;
                                            }
                                        }
                                        if (cidOrdinal == -1 || nameOrdinal == -1)
                                        {
                                            break;
                                        }
                                    }
                                    columnsInfo.Add(new Tuple<int, string>(rd.GetInt32(cidOrdinal), rd.GetString(nameOrdinal)));
                                }
                                if (columnsInfo.Count > 0)
                                {
                                    _columnNames = columnsInfo.OrderBy(columnInfo => columnInfo.Item1).Select(columnInfo => columnInfo.Item2).ToList();
                                }
                            }
                        }
                    });
                }
                return _columnNames;
            }
        }

        #region Helpers

        // These helpers are intended to simplify supporting of both
        // DBs with explicit ID creation and generic SQLiteDataObjectProvider - without explicitly created IDs

        /// <summary>
        /// Whether GetObject methods will get object ID or not
        /// </summary>
        public virtual bool IsIDAvailable => true;

        /// <summary>
        /// Whether GetObject method will get unique object ID or not.
        /// UID is the part of SQLiteDataObjectProvider object but not SQLiteDataObject
        /// </summary>
        public virtual bool IDIsNotUnique => false;

        /// <summary>
        /// Whether database contains object with given ID
        /// </summary>
        /// <param name="id">ID of interested object</param>
        /// <returns>Whether database contains object with given ID or not</returns>
        public bool ContainsObject(long id)
        {
            bool result = false;
            ExecuteCommandSync((conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    string mySelectQuery = $"SELECT ID FROM {TableName} WHERE ID = ? LIMIT 1";
                    using (var cmd = this.GetSQLiteCommand(mySelectQuery))
                    {
                        cmd.Object.CommandText = mySelectQuery;
                        var parameter = new SQLiteParameter();
                        parameter.Value = id;
                        cmd.Object.Parameters.Add(parameter);

                        using (var rd = cmd.Object.ExecuteReader())
                        {
                            result = rd.HasRows;
                        }
                    }
                }
            );
            return result;
        }

        /// <summary>
        /// Whether provider should update latest local changes before submit changes
        /// </summary>
        protected virtual bool IsNeedUpdateLatestLocalChanges { get; }

        /// <summary>
        /// Whether local changes for given changes should be updated
        /// </summary>
        /// <param name="changes">Changes for check</param>
        /// <returns>True if for give changes we need to update latest local changes and false in otherwise</returns>
        protected virtual bool IsNeedUpdateLatestLocalChangesForChanges(IDictionary<long, Dictionary<string, object>> changes)
        {
            return true;
        }

        /// <summary>
        /// Reads that span the table write everything pending first.
        /// </summary>
        protected void PrepareBeforeRead(SQLiteConnection conn, ISQLiteCommandCacheManager cmdMngr)
        {
            DoCommitIfRequired(conn, cmdMngr);
        }

        /// <summary>
        /// Before a single-object read, a flush happens only when that object has pending changes,
        /// so the read sees them. When it does, the whole front buffer is swapped and written, not
        /// just that object's entry.
        /// </summary>
        protected void PrepareBeforeRead(SQLiteConnection conn, long redObjectId, ISQLiteCommandCacheManager cmdMngr)
        {
            AcquirePendingChangesObject();
            bool containsPendingChanges = _pendingChanges.ContainsKey(redObjectId);
            if (containsPendingChanges)
            {
                var tmp = _pendingChanges;
                _pendingChanges = _pendingChangesBackBuffer;
                _pendingChangesBackBuffer = tmp;
            }
            ReleasePendingChangesObject();
            if (containsPendingChanges)
            {
                DoCommitBackBuffer(conn, cmdMngr);
            }
        }

        /// <summary>
        /// Merges back-buffer entries that failed to write into the front buffer, then empties the
        /// back buffer. Front-buffer values were queued after the swap and win. Only columns
        /// missing there are taken from the back buffer. Example: back {Name=A, Age=5} and front
        /// {Name=B} give front {Name=B, Age=5}.
        /// </summary>
        protected void ReturnBackBackbuffer()
        {
            AcquirePendingChangesObject();
            foreach (var item in _pendingChangesBackBuffer)
            {
                if (_pendingChanges.TryGetValue(item.Key, out Dictionary<string, object> origVal))
                {
                    foreach (var origValItem in item.Value)
                    {
                        if (!origVal.ContainsKey(origValItem.Key))
                        {
                            origVal[origValItem.Key] = origValItem.Value;
                        }
                    }
                }
                else
                {
                    _pendingChanges[item.Key] = item.Value;
                }
            }
            _pendingChangesBackBuffer.Clear();
            ReleasePendingChangesObject();
        }
        #endregion

        public virtual void UseCustomObjectIDManagment()
        {
            // Example: highest ID 41 means the next insert without an explicit ID gets 42, then
            // 43. The counter lives only in memory, so rows inserted without it can take an ID the
            // counter will hand out later.
            _currentFreeID = MaxID + 1;
        }

        public virtual void CreateTableCopy(SQLiteConnection conn, string destTableName, bool isTemporary = true)
        {
            string cmdStr = null;
            try
            {
                cmdStr = conn.GetCreationStatementWithoutConstraints(TableName);
            }
            catch (Exception)
            {
            }
            if (cmdStr != null)
            {
                // Example: "CREATE TABLE Person (...)" becomes "CREATE TEMPORARY  TABLE Person
                // (...)". The offset index + 6 lands just past "create".
                int index = cmdStr.IndexOf("create", StringComparison.OrdinalIgnoreCase);
                if(index == -1) 
                {
                    throw new DataIsNotAvailableException("create statement is incorrect at 'create'");
                }
                if(isTemporary)
                {
                    cmdStr = cmdStr.Insert(index + 6, " TEMPORARY ");
                }
                // The first occurrence of TableName in the statement is replaced by destTableName,
                // so the table name must be the first place that text appears.
                index = cmdStr.IndexOf(TableName, StringComparison.OrdinalIgnoreCase);
                if(index == -1) 
                {
                    throw new DataIsNotAvailableException($"create statement is incorrect at {TableName}");
                }
                cmdStr = cmdStr.Remove(index, TableName.Length);
                cmdStr = cmdStr.Insert(index, destTableName);
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = cmdStr;
                    cmd.ExecuteNonQuery();
                
                    // SELECT * depends on matching column order, which holds because the copy is
                    // created from the same statement.
                    cmd.CommandText = $"INSERT INTO {destTableName} SELECT * FROM {TableName}";
                    cmd.ExecuteNonQuery();
                }
            }
            else
            {
                // Fallback when the creation statement cannot be read. CREATE ... AS SELECT copies
                // column names and data but no constraints or keys.
                using (var cmd = new SQLiteCommand(conn))
                {
                    string isTemporaryStr = isTemporary ? "TEMPORARY" : "";
                    cmd.CommandText = $"CREATE {isTemporaryStr} TABLE {destTableName}  AS SELECT * FROM {TableName}";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private void SubscribeDatabaseQueueConnectionEvents()
        {
            if (_databaseManager?.DatabaseQueue != null)
            {
                WeakEventManagerHelper.AddHandler<IDatabaseQueue, EventArgs>(_databaseManager.DatabaseQueue, "ConnectionReopened", new EventHandler<EventArgs>(DatabaseQueue_ConnectionReopened));
            }
        }

        private void UnsubscribeDatabaseQueueConnectionEvents()
        {

            if (_databaseManager?.DatabaseQueue != null)
            {
                WeakEventManagerHelper.RemoveHandler<IDatabaseQueue, EventArgs>(_databaseManager.DatabaseQueue, "ConnectionReopened", new EventHandler<EventArgs>(DatabaseQueue_ConnectionReopened));
            }

        }

        /// <summary>
        /// Processess database queue reopening
        /// </summary>
        private void DatabaseQueue_ConnectionReopened(object sender, EventArgs e)
        {      
            _maxDateTimes.Clear();
            _maxVersion = null;
        }

        protected bool IsTableExists()
        {
            return IsTableExists(TableName);
        }

        protected bool IsTableExists(string tableName)
        {
            bool isTableExists = false;
            ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    var queryTablesCount = "SELECT COUNT(name) FROM sqlite_master WHERE type = 'table' AND name = ? LIMIT 1";
                    using (var cmd = this.GetSQLiteCommand(queryTablesCount))
                    {
                        var tableNameParam = new SQLiteParameter();
                        tableNameParam.Value = tableName;
                        cmd.Object.Parameters.Add(tableNameParam);

                        var countObj = cmd.Object.ExecuteScalar();
                        isTableExists = countObj != null && !DBNull.Value.Equals(countObj) && countObj.ToInt64() > 0;
                    }
                },
                "Failed to check is table exists."
            );
            return isTableExists;
        }

        protected bool IsTempTableExists()
        {
            return IsTempTableExists(TableName);
        }

        protected bool IsTempTableExists(string tableName)
        {
            bool isTempTableExists = false;
            ExecuteCommandSync(conn =>
                {
                    if (conn == null)
                    {
                        return;
                    }
                    var queryTablesCount = "SELECT COUNT(name) FROM sqlite_temp_master WHERE type = 'table' " +
                                           "AND name = ? LIMIT 1";
                    using (var cmd = this.GetSQLiteCommand(queryTablesCount))
                    {
                        var tableNameParam = new SQLiteParameter();
                        tableNameParam.Value = tableName;
                        cmd.Object.Parameters.Add(tableNameParam);

                        var countObj = cmd.Object.ExecuteScalar();
                        isTempTableExists = countObj != null && !DBNull.Value.Equals(countObj) && countObj.ToInt64() > 0;
                    }
                },
                "Failed to check is temporary table exists."
            );
            return isTempTableExists;
        }

        /// <summary>
        /// Journal existence is checked on every call. Table support is cached only for this
        /// provider's own table; other names are asked each time.
        /// </summary>
        protected bool IsJournalAllowed(string tablename = null)
        {
            bool journalAllowed = _databaseManager.JournalProvider != null && _databaseManager.JournalProvider.IsJournalExist();
            if(journalAllowed)
            {
                if(tablename == null)
                {
                    if(!_isCurrentTableSupportByJournal.HasValue)
                    {
                        _isCurrentTableSupportByJournal = _databaseManager.JournalProvider.IsTableSupported(TableName);
                    }
                    journalAllowed = _isCurrentTableSupportByJournal.Value;
                }
                else
                {
                    journalAllowed = _databaseManager.JournalProvider.IsTableSupported(tablename);
                }
            }
            return journalAllowed;
        }

        protected void AddOperationToJournal(Journal.OperationType operationType, long id, IDictionary<string, object> initialValues = null)
        {
            AddOperationToJournal(TableName, operationType, id, initialValues);
        }

        protected virtual void AddOperationToJournal(string tableName, Journal.OperationType operationType, long id, IDictionary<string, object> initialValues = null)
        {
            _databaseManager.JournalProvider.AddOperation(tableName, operationType, id, initialValues);
        }

        protected void AddTableOperationToJournal(string tableName, Journal.OperationType operationType, IDictionary<string, object> initialValues = null)
        {
            _databaseManager.JournalProvider.AddOperation(tableName, operationType, 0, initialValues);
        }

        /// <summary>
        /// Runs after the row is gone: records the local change time, bumps the update-date maximum
        /// to now, and sets the sync maximum from the settings provider.
        /// </summary>
        protected void AfterRemoveObject()
        {
            UpdateLatestDateTimeLocalChanges();
            UpdateMaxDateTime(DateTimeProvider.Instance.CurrentUTC);
            UpdateMaxSyncVersion(((ISettingsProvider)DatabaseManager.SettingsProvider).GetSyncVersion());
        }

        private void UpdateLatestDateTimeLocalChanges()
        {
            if (IsNeedUpdateLatestLocalChanges)
            {
                DatabaseManager.SettingsProvider.SetValue("LatestSyncUpdate", DateTimeProvider.Instance.CurrentUTC.ToFileTimeUtc().ToString());
            }
        }

        private void UpdateMaxSyncVersion(IDictionary<long, Dictionary<string, object>> pendingChanges)
        {
            if (!HasSyncVersionColumn)
            {
                return;
            }

            foreach (var change in pendingChanges.Values)
            {
                UpdateMaxSyncVersion(change);
            }
        }
        
        private void UpdateMaxSyncVersion(IDictionary<string, object> values)
        {
            if (!HasSyncVersionColumn)
            {
                return;
            }

            if (values.TryGetValue("SyncVersion", out object syncVersion))
            {
                long sVer = syncVersion.ToInt64();
                // A long? compared with null is false, so an unread maximum stays unread.
                if (sVer > _maxVersion)
                {
                    _maxVersion = sVer;
                }
            }
        }

        private void UpdateMaxSyncVersion(long syncVersion)
        {
            if (!HasSyncVersionColumn)
            {
                return;
            }

            // Raises only: after a delete, the version taken from settings never lowers the
            // cached one.
            if (syncVersion > _maxVersion)
            {
                _maxVersion = syncVersion;
            }
        }

        /// <summary>
        /// Lightweight lock over both pending-change buffers. The counter counts holders plus
        /// waiters. The first caller (counter 0 → 1) enters without touching the semaphore. Any
        /// caller that lifts the counter above 1 blocks on the semaphore until a releasing holder
        /// signals it. Every acquire must be matched by exactly one ReleasePendingChangesObject, or
        /// later callers wait indefinitely. The same caller must not acquire twice before
        /// releasing: the second call would wait on the semaphore with no other holder left to
        /// release it.
        /// </summary>
        private void AcquirePendingChangesObject()
        {
            if (Interlocked.Increment(ref _pendingChangesBusyCounter) > 1)
            {
                DatabaseQueue.WaitForSingleObject(_pendingChangesSemaphore.SafeWaitHandle, int.MaxValue);
            }
        }

        private void ReleasePendingChangesObject()
        {
            // A count still above zero after the decrement means at least one caller is waiting or
            // about to wait, so exactly one is let through. Example: one holder and two waiters
            // make 3. Release gives 2 and wakes one waiter. Its release gives 1 and wakes the
            // last. That release gives 0 and signals nothing.
            if (Interlocked.Decrement(ref _pendingChangesBusyCounter) > 0)
            {
                _pendingChangesSemaphore.Release();
            }
        }

        private int GetPendingChangesCount()
        {
            AcquirePendingChangesObject();
            int pendingChangesCount = _pendingChanges.Count;
            ReleasePendingChangesObject();
            return pendingChangesCount;
        }

        /// <summary>
        /// Entries without SyncVersion count as 0. Returns true only when some pending entry has a
        /// version above 0.
        /// </summary>
        private bool TryGetMaxSyncVersionFromPendingChanges(out long maxSyncVer)
        {
            long SelectSyncVersionInPendingChanges(Dictionary<string, object> change)
            {
                if (change.TryGetValue("SyncVersion", out object syncVersion))
                {
                    return syncVersion.ToInt64();
                }
                return 0;
            }

            maxSyncVer = 0;
            AcquirePendingChangesObject();
            try
            {
                if (_pendingChanges.Count > 0)
                {
                    maxSyncVer = _pendingChanges.Values.Select(SelectSyncVersionInPendingChanges).Max();
                }
                return maxSyncVer > 0;
            }
            finally
            {
                ReleasePendingChangesObject();
            }
        }

        /// <summary>
        /// Dates are compared through ToBinary, which packs the Kind into the top bits together
        /// with the ticks. Only DateTimeKind.Utc values later than the epoch can exceed the floor.
        /// Unspecified values carry no kind bits and Local values are negative, so both compare
        /// below it.
        /// </summary>
        private bool TryGetMaxDateTimeFromPendingChanges(string columnName, out DateTime maxDateTime)
        {
            maxDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var minDateTimeTicks = maxDateTime.ToBinary();
            long SelectDateInPendingChanges(Dictionary<string, object> change)
            {
                if (change.TryGetValue(columnName, out object dateTime) && dateTime is DateTime dt)
                {
                    return dt.ToBinary();
                }
                return minDateTimeTicks;
            }

            AcquirePendingChangesObject();
            try
            {
                var dateTicks = minDateTimeTicks;
                if (_pendingChanges.Count > 0)
                {
                    dateTicks = _pendingChanges.Values.Select(SelectDateInPendingChanges).Max();
                    maxDateTime = DateTime.FromBinary(dateTicks);
                }
                // True only when a pending value beat the epoch floor; on false the out value is
                // the epoch.
                return dateTicks > minDateTimeTicks;
            }
            finally
            {
                ReleasePendingChangesObject();
            }
        }

        /// <summary>
        /// Returns objects from table stored on the disk with given identifiers
        /// </summary>
        /// <param name="ids">Identifiers of interested objects</param>
        /// <returns>List of plain data objects with given identifiers</returns>
        public IList<IDataObject> GetObjectsByIds(IList<long> ids)
        {
            var resData = new List<IDataObject>();
            if (ids == null || ids.Count == 0)
            {
                return resData;
            }

            Action<SQLiteConnection> act = (conn) =>
                {
                    if (conn == null)
                    {
                        return;
                    }

                    string tableTmpName = null;
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        // Fewer than 100 IDs are inlined into an IN clause; they are longs, so no
                        // quoting is involved. Larger lists go through a temporary table joined on
                        // ID. Result order is whatever the database returns, not the order of ids,
                        // and IDs with no row are simply absent.
                        if (ids.Count < 100)
                        {
                            var idsStr = String.Join(",", ids);
                            cmd.CommandText = "SELECT * FROM " + TableName + " where ID in (" + idsStr + ")";
                        }
                        else
                        {
                            // The GUID in the name keeps concurrent calls from sharing a temporary
                            // table.
                            tableTmpName = $"SQLiteDataObjectProvider_{Guid.NewGuid():N}";
                            SQLiteHelpers.WriteListIntoTemporaryTable(conn, ids, tableTmpName);
                            cmd.CommandText = $"SELECT {TableName}.* FROM {TableName} INNER JOIN {tableTmpName} ON {TableName}.ID = {tableTmpName}.ID";
                        }

                        try
                        {
                            using (var rd = cmd.ExecuteReader())
                            {
                                while (rd.Read())
                                {
                                    IDataObject dataObject = CreateDataObjectFromSQLReader(rd, false);
                                    resData.Add(dataObject);
                                }
                            }
                        }
                        finally
                        {
                            // The temporary table is dropped even when reading throws.
                            if (tableTmpName != null)
                            {
                                cmd.CommandText = "DROP TABLE " + tableTmpName;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                };
            ExecuteCommandSync(act);

            return resData;
        }

        #region External cache support

        public void SetExternalCacheDelegate(Func<long, IDataObject> cacheDelegate)
        {
            _cacheDelegate = cacheDelegate;
        }

        private IDataObject GetCached(long id)
        {
            return _cacheDelegate?.Invoke(id);
        }

        private ISQLiteDataObject ApplyPendingChangesInDataObject(ISQLiteDataObject dataObject)
        {
            AcquirePendingChangesObject();
            if(_pendingChanges.TryGetValue(dataObject.ID, out Dictionary<string, object> currentChanges))
            {
                dataObject.ApplyChangesPendingForSave(currentChanges);
            }
            ReleasePendingChangesObject();
            return dataObject;
        }
        #endregion // External cache support

        protected void DropTableIfExists(string tableName)
        {
            string dropTableCommand = "DROP TABLE IF EXISTS [" + tableName + "]";
            using (var cmd = this.GetSQLiteCommand(dropTableCommand))
            {
                cmd.Object.ExecuteNonQuery();
            }
        }

        public void DeleteData(string whereFilter, params object[] parameters)
        {
            ExecuteCommandSync((conn) =>
                               {
                                   if (conn == null)
                                   {
                                       return;
                                   }

                                   // IDs are collected before the DELETE because the journal needs
                                   // one Delete entry per removed row, and they cannot be read
                                   // afterwards.
                                   IList<long> ids = null;
                                   if (IsJournalAllowed())
                                   {
                                       if (string.IsNullOrEmpty(whereFilter))
                                       {
                                           ids = GetObjectIDsByQuery($"SELECT ID FROM {TableName}");
                                       }
                                       else
                                       {
                                           ids = GetIdOfObjectsByFilter(whereFilter, true, parameters);
                                       }
                                   }

                                   var sql = new StringBuilder($"DELETE FROM {TableName}");
                                   if(!string.IsNullOrEmpty(whereFilter))
                                   {
                                       sql.Append(" WHERE " + whereFilter);
                                   }
                                   using(var cmd = this.GetSQLiteCommand(sql.ToString()))
                                   {
                                       // Parameters are bound only together with a filter; without
                                       // one they are ignored.
                                       if(!string.IsNullOrEmpty(whereFilter) && parameters != null)
                                       {
                                        foreach(var item in parameters)
                                        {
                                            var selectFilterParam = new SQLiteParameter();
                                            selectFilterParam.Value = item;
                                            cmd.Object.Parameters.Add(selectFilterParam);
                                        }
                                       }
                                        cmd.Object.ExecuteScalar();
                                    }

                                   if(IsJournalAllowed() && ids != null)
                                   {
                                       foreach(var item in ids)
                                       {
                                           AddOperationToJournal(Journal.OperationType.Delete, item, null);
                                       }
                                   }

                               });
        }
    }
}
