/*
 * Wraps one table row as a dictionary of column values and sends edits to the row through a slim
 * provider. Each indexer write updates the values at once and is recorded as a pending change
 * until Save passes the pending changes to the provider. A row is matched by ID when it has one
 * and IDs are unique. Otherwise it is matched by a snapshot of its values taken before the first
 * edit. In lazy mode, columns that are not loaded are read from the provider on first access and
 * cached. Mementos save and restore the content, state and lazy flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
    internal class SQLiteDataObject : ISQLiteDataObject, IDataObject, IReadonlyDataObject, IOriginator<object>
    {
        /// <summary>
        /// Holds the current values, including unsaved edits and lazily loaded columns.
        /// </summary>
        private ConcurrentDictionary<string, object> _content;
        private FTM.Data.DF.SQLiteImpl.DataObjectProvider.ISlimDataObjectProvider _slimDOProvider;
        /// <summary>
        /// Null when the content had no ID and isIDAvailable was false, and SetID fills it later.
        /// While it is null, the ID getter throws InvalidOperationException.
        /// </summary>
        private long? _unboxedValue_Id;
        private DataObjectState _state;
        /// <summary>
        /// Holds only the keys written through the indexer since the last successful Save.
        /// </summary>
        private ConcurrentDictionary<string, object> _pendingChanges;
        private bool _lazyMode;
        private IDictionary<string, object> _columnsInfo;
        /// <summary>
        /// Snapshot of the row before its first unsaved edit, used to find the row when it cannot
        /// be found by a unique ID.
        /// </summary>
        private ConcurrentDictionary<string, object> _contentBeforeSave;
        private bool _isTrackUnsavedChangesEnable = true;
        private readonly bool _IDIsUnique;

        public SQLiteDataObject(IDictionary<string, object> content, FTM.Data.DF.SQLiteImpl.DataObjectProvider.ISlimDataObjectProvider slimDOProvider, bool lazyMode = false, bool isIDAvailable = true, bool IDIsUnique = true)
        {
            if (content is null)
                throw new NullReferenceException("'content' param in 'SQLiteDataObject' object");

            if (slimDOProvider is null)
                throw new NullReferenceException("'slimDOProvider' param in 'SQLiteDataObject' object");

            // Copies the input, so later changes to the caller's dictionary do not reach this
            // object.
            _content = new ConcurrentDictionary<string, object>(content);

            if (_content.ContainsKey("ID"))
            {
                _unboxedValue_Id = _content["ID"].ToInt64();
            }
            else if (isIDAvailable)
            {
                // A missing ID is allowed only when isIDAvailable is false.
                throw new ArgumentException("The received content must contains 'ID' field");
            }

            _slimDOProvider = slimDOProvider;

            _state = DataObjectState.Ready;
            _pendingChanges = new ConcurrentDictionary<string, object>();

            _lazyMode = lazyMode;
            _IDIsUnique = IDIsUnique;
        }

        public long ID
        {
            get
            {
                return _unboxedValue_Id.Value;
            }
        }
        public DataObjectState State
        {
            get
            {
                return _state;
            }
        }
        public bool HasChanges { get { return _pendingChanges.Count > 0; } }
        /// <summary>
        /// Counts the table's columns as reported by the provider, not the values loaded so far.
        /// </summary>
        public int KeysCount { get { return ColumnsInfo.Count; } }
        public bool IsTrackUnsavedChangesEnable
        {
            get { return _isTrackUnsavedChangesEnable; }
            set
            {
                if (value == _isTrackUnsavedChangesEnable) return;

                // Turning tracking off drops the snapshot unless the row is matched by field
                // values. Turning it back on takes a fresh snapshot at the next edit.
                if (false == value && _unboxedValue_Id.HasValue && _IDIsUnique)
                {
                    _contentBeforeSave = null;
                }

                _isTrackUnsavedChangesEnable = value;
            }
        }

        /// <summary>
        /// Indexes follow the enumeration order of the provider's column dictionary. ElementAt
        /// walks the dictionary, so each call is linear in the column count.
        /// </summary>
        public string KeyForIndex(int idx)
        {
            if (idx < 0 || idx >= ColumnsInfo.Count)
                throw new IndexOutOfRangeException("idx for KeyForIndex");

            return ColumnsInfo.ElementAt(idx).Key;
        }

        public object this[string key]
        {
            get
            {
                object value = null;
                if (TryGetValue(key, out value) == false)
                {
                    throw new KeyNotFoundException($"Key '{key}' is not found");
                }

                return value;
            }
            set
            {
                // The snapshot is taken once, before the first edit, when tracking is on. It is
                // always taken when the row has no unique ID, because Save and Remove need the old
                // values to find the row. For example, changing Name from "A" to "B" leaves Name
                // "A" in the snapshot and Name "B" pending.
                if ((IsTrackUnsavedChangesEnable || !(_unboxedValue_Id.HasValue && _IDIsUnique)) && _contentBeforeSave is null)
                {
                    _contentBeforeSave = new ConcurrentDictionary<string, object>(_content);
                }

                this._content[key] = value;
                this._pendingChanges[key] = value;
            }
        }

        /// <summary>
        /// Lookup order is the loaded values first, then, only in lazy mode and only for a known
        /// column, a read from the provider by ID.
        /// </summary>
        public bool TryGetValue(string key, out object value)
        {
            value = null;
            if (_content.TryGetValue(key, out value))
                return true;

            if (_lazyMode == false)
                return false;

            if (ColumnsInfo.ContainsKey(key) == false)
                return false;

            try
            {
                // The read needs an ID. Without one, the getter's exception is wrapped below as
                // DataIsNotAvailableException, like any other failure except that type itself.
                value = _slimDOProvider.ReadValue(ID, key);
            }
            catch (DataIsNotAvailableException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }

            // Cached, so the next read does not reach the provider. The loaded value is not
            // recorded as a pending change.
            _content[key] = value;
            
            return true;
        }

        public void Remove()
        {
            try
            {
                // A row without a unique ID is deleted by matching the snapshot, or the current
                // values if there were no edits.
                if (_unboxedValue_Id.HasValue && _IDIsUnique)
                    _slimDOProvider.RemoveObject(ID);
                else
                    _slimDOProvider.RemoveObject(_contentBeforeSave ?? _content);

                _state = DataObjectState.Deleted;
            }
            catch (Exception)
            {
                _state = DataObjectState.Fault;
                throw;
            }
        }

        public void Save()
        {
            // With nothing pending, no provider call is made.
            if (_pendingChanges.Count <= 0) return;

            try
            {
                if (_unboxedValue_Id.HasValue && _IDIsUnique)
                {
                    _slimDOProvider.SaveObject(ID, _pendingChanges);
                }
                else
                {
                    // When execution reaches here, the indexer has already taken a snapshot,
                    // because it always takes one for rows that have no unique ID.
                    _slimDOProvider.SaveObject(_contentBeforeSave, _pendingChanges);
                }

                // Pending changes and the snapshot are cleared only after the provider succeeds.
                // After a failure both are kept, and the state becomes Fault.
                _pendingChanges.Clear();
                _contentBeforeSave = null;
            }
            catch (Exception)
            {
                _state = DataObjectState.Fault;
                throw;
            }
        }

        public void SetMemento(object memento)
        {
            if (memento is null)
            {
                throw new ArgumentNullException("'memento' is equal to null");
            }

            var exMemento = (memento as DataObjectMemento);

            if (exMemento is null)
            {
                throw new ArgumentException("received an unsupported type of the memento");
            }

            // The weak reference shows that the memento came from this same object and that this
            // object is still alive.
            if (exMemento.Originator.IsAlive == false || exMemento.Originator.Target != this)
            {
                throw new ArgumentException("received memento is belong to another object");
            }

            if (_state != DataObjectState.Ready)
            {
                throw new InvalidOperationException("object is in the invalid state");
            }

            // Pending changes and the snapshot are not restored, so edits made since the memento
            // are lost from the content but stay pending.
            _content = new ConcurrentDictionary<string, object>(exMemento.Content);
            _state = exMemento.State;
            _lazyMode = exMemento.LazyMode;
        }


        public object CreateMemento()
        {
            if (_state != DataObjectState.Ready)
            {
                throw new InvalidOperationException("object is in the invalid state");
            }

            // Only a Ready object can produce a memento. The weak reference lets SetMemento check
            // ownership without keeping this object alive.
            return new DataObjectMemento(_content, _state, _lazyMode, new WeakReference(this));
        }

        /// <summary>
        /// Returns null when tracking is off. With no edits since the last save, the current values
        /// stand in for the earlier ones.
        /// </summary>
        internal IReadonlyDataObject GetObjectBeforeChanges()
        {
            if (IsTrackUnsavedChangesEnable == false)
            {
                return null;
            }

            return new SQLiteReadonlyDataObject(_contentBeforeSave ?? _content, _slimDOProvider, _lazyMode);
        }

        private IDictionary<string, object> ColumnsInfo
        {
            get
            {
                if (_columnsInfo is null)
                {
                    _columnsInfo = _slimDOProvider.GetColumnsInfo();
                }

                return _columnsInfo;
            }
        }

        /// <summary>
        /// The ID can be set only once. Setting the same value again does nothing, and setting a
        /// different value throws.
        /// </summary>
        public void SetID(long id)
        {
            if (_unboxedValue_Id.HasValue)
            {
                if (_unboxedValue_Id.Value == id)
                {
                    return;
                }
                else
                {
                    throw new InvalidOperationException("id is already set");
                }
            }

            _unboxedValue_Id = id;

            _content["ID"] = id;

            // Updates the snapshot too, so that a later match by values includes the new ID.
            if (!(_contentBeforeSave is null))
            {
                _contentBeforeSave["ID"] = id;
            }
        }

        /// <summary>
        /// In lazy mode, the copy holds only the columns loaded so far.
        /// </summary>
        public Dictionary<string, object> AsDictionary()
        {
            return new Dictionary<string, object>(this._content);
        }

        /// <summary>
        /// Writes the values straight into the content without adding pending changes or a
        /// snapshot, so Save does not write them again.
        /// </summary>
        public void ApplyChangesPendingForSave(Dictionary<string, object> pendingChanges)
        {
            foreach (var changeEntry in pendingChanges)
            {
                this._content[changeEntry.Key] = changeEntry.Value;
            }
        }

        public IEnumerable<string> GetKeysOfChangedValues()
        {
            return _pendingChanges.Keys;
        }

        /// <summary>
        /// Forwards to the public indexer, so writes made through the interface get the same
        /// snapshot and pending-change tracking.
        /// </summary>
        object IDataObject.this[string key]
        {
            get
            {
                return this[key];
            }
            set
            {
                this[key] = value;
            }
        }

        object IReadonlyDataObject.this[string key]
        {
            get
            {
                return this[key];
            }
        }
    }
}
