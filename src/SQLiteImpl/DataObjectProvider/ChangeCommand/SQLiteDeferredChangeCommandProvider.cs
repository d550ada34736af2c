/*
 * Keeps update change commands in an in-memory list instead of writing them at once, and passes
 * all other work to an inner SQLiteChangeCommandProvider. A command whose OldValues and NewValues
 * both differ from "{}" is held as a deferred item until ProcessCommandsForObject writes or drops
 * it for its table and target object. Reads such as GetCount, EnumerateAllObjects and
 * GetCommandsForMacroCommand merge stored rows with deferred ones, while SaveObject and
 * RemoveObject taking a content dictionary edit only deferred items. When a write happens inside a
 * transaction that may fail, the new row id is parked on the item, and TransactionCommit or
 * TransactionRollback must follow to finish or undo the hand-off. Every access to the deferred
 * list locks on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared;
using FTM.Shared.CloudSerialization;
using FTM.Shared.Commands;
using Newtonsoft.Json;
using SQLiteConnection = System.Data.SQLite.SQLiteConnection;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.ChangeCommand
{
    /// <summary>
    /// ChangeCommand provider with diferred INSERT operations for change commands
    /// </summary>
    public class SQLiteDeferredChangeCommandProvider: ISQLiteDeferredChangeCommandProvider, ISlimDataObjectProvider, ISQLDisposable
    {
        private readonly ISQLiteDatabaseManager _databaseManager;
        private readonly SQLiteChangeCommandProvider _changeCommandProvider;

        /// <summary>
        /// Deferred update commands in creation order. The list object is also the lock for every
        /// read and write of it. Items leave it only when written, discarded, or removed by a
        /// table, object or content match.
        /// </summary>
        private readonly List<DeferrableUpdateCreationsItem> _deferrableUpdateCreations;

        /// <summary>
        /// Shared converter that GetTargetObject uses to parse values JSON. Its TableName is set
        /// per call, so it is only used under a lock on itself.
        /// </summary>
        private readonly ValuesDataConverter _valuesDataConverter;

        public const string ProviderTableName = "ChangeCommand";

        public SQLiteDeferredChangeCommandProvider(ISQLiteDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;
            _changeCommandProvider = new SQLiteChangeCommandProvider(databaseManager);

            _deferrableUpdateCreations = new List<DeferrableUpdateCreationsItem>();

            _valuesDataConverter = new ValuesDataConverter((string)null);
        }

        #region ISQLiteChangeCommandProvider implementation

        public void UseCustomObjectIDManagment()
        {
            _changeCommandProvider.UseCustomObjectIDManagment();
        }

        #endregion

        #region ISQLJournalProvider overrides 

        public long GetCount()
        {
            // The total is the stored row count plus the number of items still held in the
            // deferred list.
            return _changeCommandProvider.GetCount(false) + _deferrableUpdateCreations.Count();
        }

        /// <summary>
        /// Create diferred instance that will be created in table after Commit operation called
        /// </summary>
        public IDataObject CreateAndReturnObjectWithData(int tableId, long targetObject, IDictionary<string, object> initialValues, bool forceImmediate = false)
        {
            object oldValues, newValues;
            initialValues.TryGetValue("OldValues", out oldValues);
            initialValues.TryGetValue("NewValues", out newValues);

            // A missing key leaves the value null, and null differs from "{}", so a dictionary
            // without these keys also counts as an update; a non-string value makes the cast
            // throw. Commands with a "{}" side, or with forceImmediate set, are written at once.
            if ((string)oldValues != "{}" && (string)newValues != "{}" && !(forceImmediate)) //update commands check
            {
                // The item copies initialValues and is keyed by tableId and targetObject, which a
                // later ProcessCommandsForObject call must pass to write it.
                var objectCommand = new DeferrableUpdateCreationsItem(tableId, targetObject, initialValues, null);

                // The returned object has no row id yet; ProcessCommandsForObject or
                // TransactionCommit gives it one through SetID once the row is inserted.
                objectCommand.cachedSQLObject = new SQLiteDataObject(objectCommand.content, this, false, false, true) {IsTrackUnsavedChangesEnable = !_changeCommandProvider.CreateObjectWithDirectAccessMode};

                lock (_deferrableUpdateCreations)
                {
                    _deferrableUpdateCreations.Add(objectCommand);
                }

                return objectCommand.cachedSQLObject;
            }

            // Immediate path: the row is inserted now, and its id is placed in a copy of
            // initialValues so the caller's dictionary stays unchanged.
            var id = _changeCommandProvider.CreateObjectWithData(initialValues);

            var newObject = new SQLiteDataObject(new Dictionary<string, object>(initialValues) {["ID"] = id}, this, false, true, true);
            newObject.IsTrackUnsavedChangesEnable = !_changeCommandProvider.CreateObjectWithDirectAccessMode;

            return newObject;
        }

        public IEnumerable<IDataObject> EnumerateAllObjects(bool useLongOperationQueue = false, IList<string> columnsToRead = null)
        {
            // This is an iterator method, so nothing is read until enumeration starts. Stored rows
            // are wrapped fresh, with change tracking turned on.
            var enumerator = _changeCommandProvider.EnumerateAllObjects(useLongOperationQueue, columnsToRead)
                                                   .Select(dataObject => new SQLiteDataObject(dataObject.AsDictionary(), this, false, true, true) {IsTrackUnsavedChangesEnable = true});

            // Stored rows come first and deferred commands follow. The deferred part is copied
            // under the lock and returned after the lock is released.
            foreach (var item in enumerator)
                yield return item;

            List<IDataObject> deferredItems;
            lock (_deferrableUpdateCreations)
            {
                // A deferred item without a cached object gets one here and keeps it, so later
                // reads and the eventual SetID reach the same instance. Items added or removed
                // after this copy are not seen by the current enumeration.
                IEnumerable<IDataObject> deferredEnumerator = _deferrableUpdateCreations.Select(item => 
                                                                                                    item.cachedSQLObject
                                                                                                        ?? (item.cachedSQLObject
                                                                                                            = new SQLiteDataObject(item.content, this, false, false, true) {IsTrackUnsavedChangesEnable = true}));
                deferredItems = deferredEnumerator.ToList();
            }

            foreach (var item in deferredItems)
                yield return item;
        }

        public IList<IDataObject> GetCommandsForMacroCommand(long macroCommandId)
        {
            List<IDataObject> commandList = new List<IDataObject>();

            // Stored commands of the macro are found by the ChangeMacroCommandID column and are
            // wrapped as new objects on each call.
            var commands = _changeCommandProvider.GetObjectsByFilter("ChangeMacroCommandID=?", macroCommandId);
            foreach (var item in commands)
            {
                commandList.Add(new SQLiteDataObject(item.AsDictionary(), this, false, true, true));
            }

            // This loop reads the deferred list under its lock.
            lock (_deferrableUpdateCreations)
            {
                foreach (var item in _deferrableUpdateCreations)
                {
                    // Deferred items are matched on the same column in their content; an item
                    // whose content lacks this key makes the dictionary indexer throw.
                    if (item.content["ChangeMacroCommandID"].ToInt64() == macroCommandId)
                    {
                        commandList.Add(item.cachedSQLObject ?? (item.cachedSQLObject = new SQLiteDataObject(item.content, this, false, false, true)));
                    }
                }
            }

            foreach (var item in commandList) item.IsTrackUnsavedChangesEnable = true;

            // Stored and deferred commands are merged into one sequence by OrderNumber. For
            // example, stored 1 and 3 with deferred 2 come back as 1, 2, 3, and OrderBy keeps
            // insertion order for equal numbers.
            commandList = commandList.OrderBy(a => a["OrderNumber"].ToInt32()).ToList();
            return commandList;
        }

        public bool RemoveDeleted(int? limit, System.Threading.CancellationToken ct)
        {
            return _changeCommandProvider.RemoveDeleted(limit, ct);
        }

        #endregion

        #region ISlimDataObjectProvider Members

        public IDictionary<string, object> GetColumnsInfo()
        {
            return _changeCommandProvider.GetColumnsInfo();
        }

        public object ReadValue(long objectID, string columnName)
        {
            return ((ISlimDataObjectProvider)_changeCommandProvider).ReadValue(objectID, columnName);
        }

        public void RemoveObject(long objectID)
        {
            // Works on stored rows only; the deferred list is not touched.
            var commandObject = _changeCommandProvider.GetObject(objectID);
            var commandContent= commandObject.AsDictionary();

            var targetObjectMaybe = GetTargetObject(commandContent, _valuesDataConverter);
            // Without a target ID in NewValues or OldValues, the row is not deleted.
            if(!targetObjectMaybe.HasValue)
                return;

            object oldValues;
            commandContent.TryGetValue("OldValues", out oldValues);

            object newValues;
            commandContent.TryGetValue("NewValues", out newValues);

            object tableIndexObj;
            commandContent.TryGetValue("TableID", out tableIndexObj);
            var tableId = tableIndexObj.ToInt32();

            object orderNumberObj;
            commandContent.TryGetValue("OrderNumber", out orderNumberObj);
            var orderNumber= orderNumberObj.ToInt32();

            object macroCommandIdObj;
            commandContent.TryGetValue("ChangeMacroCommandID", out macroCommandIdObj);
            var macroCommandId=macroCommandIdObj.ToInt64();

            _changeCommandProvider.RemoveObject(objectID);

            // Deleting the command with OrderNumber 1 also removes its whole macro command through
            // RemoveMacroCommand.
            if (orderNumber == 1)
            {
                RemoveMacroCommand(macroCommandId);
            }
        }

        void RemoveMacroCommand(long macroCommandId)
        {
            // Loads the macro command through the database manager's ChangeMacroCommandProvider
            // and removes it; deferred items are left as they are.
            var macroCommand = _databaseManager.ChangeMacroCommandProvider.GetObject(macroCommandId);
            macroCommand.Remove();
        }

        /// <summary>
        /// Drops every deferred item for the given table and target object, whatever its content.
        /// </summary>
        void RemoveFromDeferrableUpdateCreations(int tableId, long objectId, long commandId)
        {
            lock (_deferrableUpdateCreations)
            {
                List<int> toRemove = null;
                for (var index = 0; index < _deferrableUpdateCreations.Count; index++)
                {
                    var item = _deferrableUpdateCreations[index];
                    if (item.tableId == tableId
                        && item.objectId == objectId)
                    {
                        if (toRemove == null)
                            toRemove = new List<int>();

                        toRemove.Add(index);
                    }
                }

                if (toRemove != null)
                {
                    toRemove.Sort();
                    // Indices are removed from the highest down, so each removal leaves the
                    // positions still to be removed unchanged.
                    for (var i = toRemove.Count - 1; i >= 0; i--)
                        _deferrableUpdateCreations.RemoveAt(toRemove[i]);
                }
            }
        }

        /// <summary>
        /// Finds a command's target object id by deserializing its NewValues JSON, or its OldValues
        /// JSON when NewValues is "{}", and reading the ID field. If both sides are "{}" or there
        /// is no ID field, the result is null. For example, NewValues "{}" with OldValues {"ID":42}
        /// yields 42.
        /// </summary>
        long? GetTargetObject(IDictionary<string, object> commandContent, ValuesDataConverter valuesDataConverter)
        {
            object oldValues;
            commandContent.TryGetValue("OldValues", out oldValues);

            object newValues;
            commandContent.TryGetValue("NewValues", out newValues);

            object tableIndexObj;
            commandContent.TryGetValue("TableID", out tableIndexObj);
            
            // TableID selects the table name that the converter is given before deserializing.
            var tableName = TableDefinitions.TableNameByIndex((TableIndexes)tableIndexObj.ToInt32());

            long? objectMaybe = null;

            var valuesString = (string)newValues != "{}" ? (string)newValues : (string)oldValues; 
            if (valuesString != "{}")
            {
                Dictionary<string, object> fieldList;
                // Setting the shared converter's TableName and deserializing happen as one step,
                // so two threads cannot pair one command's table name with another command's JSON.
                lock (valuesDataConverter)
                {
                    valuesDataConverter.TableName = tableName;
                    fieldList = JsonConvert.DeserializeObject<Dictionary<string, object>>(valuesString, valuesDataConverter);
                }

                if (fieldList != null && fieldList.ContainsKey("ID"))
                    objectMaybe= fieldList["ID"].ToInt64();
            }

            return objectMaybe;
        }

        /// <summary>
        /// Removes a deferred update command that matches this content; stored rows are not deleted
        /// here. Content without a target ID, or a command that is not an update, leaves everything
        /// unchanged.
        /// </summary>
        public void RemoveObject(IDictionary<string, object> content)
        {
            object oldValues;
            content.TryGetValue("OldValues", out oldValues);

            object newValues;
            content.TryGetValue("NewValues", out newValues);

            object tableIndexObj;
            content.TryGetValue("TableID", out tableIndexObj);

            object orderNumberObj;
            content.TryGetValue("OrderNumber", out orderNumberObj);

            object macroCommandIdObj;
            content.TryGetValue("ChangeMacroCommandID", out macroCommandIdObj);

            var tableId =tableIndexObj.ToInt32();
            var orderNumber= orderNumberObj.ToInt32();
            var macroCommandId=macroCommandIdObj.ToInt64();

            var targetObjectId = GetTargetObject(content, _valuesDataConverter);
            if(!targetObjectId.HasValue)
                return;

            if ((string)oldValues != "{}" && (string)newValues != "{}") //update commands check
            {
                lock (_deferrableUpdateCreations)
                {
                    // Only the first item with the same table, target object and equal content is
                    // removed, so of two identical deferred commands one goes per call.
                    var defferedRecordIndex = _deferrableUpdateCreations.FindIndex(item =>
                            item.tableId == tableId
                            && item.objectId == targetObjectId.Value
                            && content.ContentEquals(item.content));

                    if (defferedRecordIndex >= 0)
                    {
                        _deferrableUpdateCreations.RemoveAt(defferedRecordIndex);
                    }

                    // The macro command is removed for OrderNumber 1 whether or not a deferred
                    // item matched.
                    if (orderNumber == 1)
                    {
                        RemoveMacroCommand(macroCommandId);
                    }
                }
            }
        }

        /// <summary>
        /// Edits a deferred command found by its original content, replacing its content with
        /// originalValues combined with changedValues. If no deferred item matches, the edit is
        /// dropped; stored rows are not updated by this overload.
        /// </summary>
        public void SaveObject(IDictionary<string, object> originalValues, IDictionary<string, object> changedValues)
        {
            object innerOldValues;
            originalValues.TryGetValue("OldValues", out innerOldValues);

            object innerNewValues;
            originalValues.TryGetValue("NewValues", out innerNewValues);

            object tableIndexInOriginal;
            originalValues.TryGetValue("TableID", out tableIndexInOriginal);
            var tableId= tableIndexInOriginal.ToInt32();

            var targetObjectId = GetTargetObject(originalValues, _valuesDataConverter);
            if(!targetObjectId.HasValue)
                return;

            lock (_deferrableUpdateCreations)
            {
                var commandToUpdateIndex = _deferrableUpdateCreations.FindIndex(item =>
                        {
                            return item.tableId == tableId
                                   && item.objectId == targetObjectId.Value
                                   && originalValues.ContentEquals(item.content);
                        });

                if (commandToUpdateIndex >= 0)
                {
                    var commandToUpdate = _deferrableUpdateCreations[commandToUpdateIndex];
                    
                    var combinedDictionary = new Dictionary<string, object>(originalValues);
                    combinedDictionary.Combine(changedValues);
                    // Only the item's content changes and its cachedSQLObject stays the same
                    // instance. Later content matches must supply the combined values.
                    commandToUpdate.content= combinedDictionary;
                }
            }
        }

        /// <summary>
        /// Edits a stored row by id through the inner provider; deferred items are not searched.
        /// </summary>
        public void SaveObject(long id, IDictionary<string, object> changedValues)
        {
            ((ISlimDataObjectProvider) _changeCommandProvider).SaveObject(id, changedValues);
        }

        #endregion

        #region internal SQLiteChangeCommandProvider calls

        public void CopyChangesFromDBTrackedChanges(long macroCommandId)
        {
            _changeCommandProvider.CopyChangesFromDBTrackedChanges(macroCommandId);
        }

        #endregion
        /// <summary>
        /// Writes the deferred commands of one target object outside a failable transaction, so the
        /// items leave the list and their objects get ids at once.
        /// </summary>
        public void CommitCommandsForObject(int tableIndex, long objectId)
        {
            CommitCommandsForObject(tableIndex, objectId, expectedTransactionFail: false);
        }

        public void CommitCommandsForObject(int tableIndex, long objectId, bool expectedTransactionFail)
        {
            ProcessCommandsForObject(tableIndex, objectId, shouldCreateObject: true, expectedTransactionFail: expectedTransactionFail);
        }

        /// <summary>
        /// Discards the deferred commands of one target object without writing any row.
        /// </summary>
        public void DeleteCommandsForObject(int tableIndex, long objectId)
        {
            ProcessCommandsForObject(tableIndex, objectId, shouldCreateObject: false);
        }

        /// <summary>
        /// Handles each deferred item for the given table and object whose preCommitContentId is
        /// negative, meaning it has not already been written in a pending transaction.
        /// </summary>
        public void ProcessCommandsForObject(int tableIndex, long objectId, bool shouldCreateObject, bool expectedTransactionFail = false)
        {
            lock (_deferrableUpdateCreations)
            {
                List<int> toRemove = new List<int>();

                for (var index = 0; index < _deferrableUpdateCreations.Count; index++)
                {
                    var item = _deferrableUpdateCreations[index];
                    if (item.tableId == tableIndex
                        && item.objectId == objectId
                        && item.preCommitContentId < 0) // its dirty to complet insert to SQLite DB by CommitAfterCompletingTransaction function
                    {
                        if (shouldCreateObject)
                        {
                            var contentId = _changeCommandProvider.CreateObjectWithData(item.content);

                            if (expectedTransactionFail)
                            {
                                // The row id is parked on the item and the item stays listed.
                                // TransactionCommit can then hand out the id, or
                                // TransactionRollback can reset it, and until one of them runs,
                                // later calls skip the item.
                                item.preCommitContentId = contentId;
                            }
                            else
                            {
                                // Outside a pending transaction, the id goes straight to the
                                // cached object, if one was ever created.
                                item.cachedSQLObject?.SetID(contentId);
                            }
                        }

                        toRemove.Add(index);
                    }
                }

                if (!expectedTransactionFail)
                {
                    // Removal runs from the last collected index down. For example, indices 1 and
                    // 3 are removed as 3 then 1, so index 1 still points at the right item.
                    for (var i = toRemove.Count - 1; i >= 0; i--)
                        _deferrableUpdateCreations.RemoveAt(toRemove[i]);
                }
            }
        }

        /// <summary>
        /// Completes the hand-off started with expectedTransactionFail: each parked id goes to the
        /// item's cached object, and the item leaves the list because its row now exists.
        /// </summary>
        public void TransactionCommit()
        {
            lock (_deferrableUpdateCreations)
            {
                List<int> toRemove = new List<int>();

                for (var index = 0; index < _deferrableUpdateCreations.Count; index++)
                {
                    var item = _deferrableUpdateCreations[index];
                    if (item.preCommitContentId >= 0)
                    {
                        item.cachedSQLObject?.SetID(item.preCommitContentId);
                        toRemove.Add(index);
                    }
                }

                for (var i = toRemove.Count - 1; i >= 0; i--)
                    _deferrableUpdateCreations.RemoveAt(toRemove[i]);
            }
        }

        /// <summary>
        /// Resets parked ids to -1, so the items count as unwritten again and the next
        /// ProcessCommandsForObject for their object inserts them anew.
        /// </summary>
        public void TransactionRollback()
        {
            lock (_deferrableUpdateCreations)
            {
            foreach (var item in _deferrableUpdateCreations)
                {
                    if (item.preCommitContentId >= 0)
                        item.preCommitContentId = -1;
                }
            }
        }

        public void Dispose(SQLiteConnection conn)
        {
            _changeCommandProvider.Dispose(conn);
        }

        /// <summary>
        /// Asks only the inner provider, so deferred commands are not considered; the same holds
        /// for the two overloads below.
        /// </summary>
        public bool MacroCommandHasDetailedCommands(long macroCommandId)
        {
            long? id;
            return _changeCommandProvider.MacroCommandHasDetailedCommands(macroCommandId, out id);
        }

        public bool MacroCommandHasAtLeastTwoDetailedCommands(long macroCommandId)
        {
            return _changeCommandProvider.MacroCommandHasAtLeastTwoDetailedCommands(macroCommandId);
        }

        public bool MacroCommandHasDetailedCommands(long macroCommandId, out long? singleMicroCommandId)
        {
            return _changeCommandProvider.MacroCommandHasDetailedCommands(macroCommandId, out singleMicroCommandId);
        }

        public IList<long> GetDetailedCommandIdentifiersByMacroCommandId(long macroCommandId, System.Threading.CancellationToken ct)
        {
            return _changeCommandProvider.GetDetailedCommandIdentifiersByMacroCommandId(macroCommandId, ct);
        }

        /// <summary>
        /// Reads a stored row only; a Title or Description that is not a string comes back as null.
        /// </summary>
        public CommandInfo GetDetailedCommandInfo(long microCommandId)
        {
            var commandObject = _changeCommandProvider.GetObject(microCommandId);
            return new CommandInfo(commandObject["Title"] as string, commandObject["Description"] as string);
        }


        /// <summary>
        /// A deferred command holds the target table and object used for matching, a copy of its
        /// content, and the lazily created data object handed to callers. It also holds
        /// preCommitContentId, which stays -1 until the row is written inside a transaction that
        /// may fail.
        /// </summary>
        class DeferrableUpdateCreationsItem
        {
            public int tableId;
            public long objectId;
            public long preCommitContentId;

            public IDictionary<string, object> content;

            public SQLiteDataObject cachedSQLObject;

            public DeferrableUpdateCreationsItem(int tId, long oId, IDictionary<string, object> cnt, SQLiteDataObject obj)
            {
                tableId = tId;
                objectId = oId;
                preCommitContentId = -1;

                // Content is copied, so later changes to the caller's dictionary do not alter the
                // deferred command.
                content = new Dictionary<string, object>(cnt);
                cachedSQLObject = obj;
            }
        }
    }
}
