using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using static FTM.Data.DF.DataObjects.DataObjectState;

namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
    /// <summary>
    /// The implementation of the IDataObject which works over a ready dictionary. And this dictionary is mutable.
    /// Any attempts of any changes will extend underlying dictionary.
    /// The main purpose of this object is the use a dictionary as the data source for read and write opearations
    /// </summary>
    internal class DictionaryDataObject : IDataObject, IReadonlyDataObject, IOriginator<object>
    {
        /// <summary>
        /// The field descriptions alone drive KeysCount and KeyForIndex. _content may hold more or
        /// fewer keys, because writes are not checked against these descriptions.
        /// </summary>
        private Dictionary<string, string> _fieldDesciption;
        private Dictionary<string, object> _content;
        private long? _unboxedValue_Id;
        private DataObjectState _state;

        private bool _isIdAvailable;

        /// <summary>
        /// Keys written since construction or the last Save. This uses the default case-sensitive
        /// comparer, unlike _content, so writes to "Name" and "name" update one value but are
        /// listed as two changed keys.
        /// </summary>
        private Dictionary<string, object> _pendingChanges;
        /// <summary>
        /// C-tor
        /// </summary>
        /// <param name="fieldDesciption">the list of description of fields in the target table like "<columnName>:<datatype>"</param>
        /// <param name="initialData">Initial data for the object.  </param>
        /// <param name="isIdAvailable">ID is one of the fields. for some tables is not available</param>
        public DictionaryDataObject(IDictionary<string, string> fieldDesciption, IDictionary<string, object> initialData = null, bool isIdAvailable = true)
        {
            

            // Copied with the default comparer, so lookups here are case-sensitive. Changes to the
            // caller's dictionary do not reach this object.
            _fieldDesciption = new Dictionary<string, string>(fieldDesciption);
            if (initialData != null)
            {
                // Case-insensitive, so "ID", "id" and "Id" all pass the ID check below and reach
                // the same value.
                _content = new Dictionary<string, object>(initialData, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                _content = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            if (_content.ContainsKey("ID"))
            {
                // The ID is converted once here. Later writes to "ID" through the indexer change
                // _content but not the ID property.
                _unboxedValue_Id = IntegralUnboxing.ToInt64(_content["ID"]);
            }
            else if (isIdAvailable)
            {
                // With isIdAvailable and no ID key, construction fails. Without isIdAvailable and
                // no ID key, the object builds, but reading ID throws InvalidOperationException
                // from the empty nullable.
                throw new ArgumentException("The received content must contains 'ID' field");
            }

            _isIdAvailable = isIdAvailable;


            _pendingChanges = new Dictionary<string, object>();


            _state = Ready;
        }


        /// <summary>
        /// The ID field of the the current object
        /// </summary>
        public long ID { get => _unboxedValue_Id.Value; }

        /// <summary>
        /// Get current state of the DataObject
        /// </summary>
        public DataObjectState State { get => _state; }

        /// <summary>
        /// does object has any unsaved changes
        /// </summary>
        public bool HasChanges => _pendingChanges.Count > 0;


        /// <summary>
        /// Count of stored keys in the object. It can vary depending on state of the object.
        /// </summary>
        public int KeysCount { get => _fieldDesciption.Keys.Count(); }


        /// <summary>
        /// Tracking unsaved changes is not supported by this object, so it always returns false
        /// </summary>
        public bool IsTrackUnsavedChangesEnable
        {
            get
            {
                return false;
            }

            set
            {
                throw new NotSupportedException("IsTrackUnsavedChangesEnable");
            }
        }

        /// <summary>
        /// Returns the name of a column under specified index in a record.
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public string KeyForIndex(int idx)
        {
            if (idx < 0 || idx >= KeysCount)
            {
                throw new IndexOutOfRangeException("idx for KeyForIndex");
            }

            // Positions follow the enumeration order of the field descriptions, not of _content.
            // ElementAt walks from the start, so each call costs O(idx).
            return _fieldDesciption.ElementAt(idx).Key;
        }




        /// <summary>
        /// Fast access key by key to field value
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object this[string key]
        {
            get
            {
                object retVal = null;
                if (!TryGetValue(key, out retVal))
                {
                    throw new KeyNotFoundException($"Key '{key}' is not found");
                }

                return retVal;
            }

            set
            {
                // Any key is accepted, including ones absent from the field descriptions. The
                // value is recorded both as current and as pending.
                _content[key] = value;
                _pendingChanges[key] = value;
            }
        }


        /// <summary>
        /// Just try to reach the value and return fail if the value is not presented
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryGetValue(string key, out object value)
        {
            return _content.TryGetValue(key, out value);
        }


        /// <summary>
        /// Removing is not supported by this object
        /// </summary>
        public void Remove()
        {
            throw new NotSupportedException("IsTrackUnsavedChangesEnable");
        }


        /// <summary>
        /// Call to confirm all pending changes. And you can no longer go back to the original state.
        /// </summary>
        public void Save()
        {
            // Only forgets which keys changed. The values stay in _content, and this method writes
            // nothing to the database.
            _pendingChanges.Clear();
        }

        /// <summary>
        /// Returns a dictionary of loaded values
        /// </summary>
        public Dictionary<string, object> AsDictionary()
        {
            // A shallow copy with the default comparer, so lookups in the result are
            // case-sensitive even though this object's own lookups are not.
            return new Dictionary<string, object>(_content);
        }

        /// <summary>
        /// Restores content and state from a memento made by this same instance. The checks run in
        /// the order null, type, owner, state. Pending changes and the ID property are left as they
        /// are.
        /// </summary>
        public void SetMemento(object memento)
        {
            if (memento == null)
            {
                throw new ArgumentNullException("'memento' is equal to null");
            }

            if (!(memento is DataObjectMemento dataObjectMemento))
            {
                throw new ArgumentException("received an unsupported type of the memento");
            }

            // The memento holds its originator weakly, so it does not keep this object alive. A
            // memento from any other instance is refused.
            if (!dataObjectMemento.Originator.IsAlive || dataObjectMemento.Originator.Target != this)
            {
                throw new ArgumentException("received memento is belong to another object");
            }

            if (_state != Ready)
            {
                throw new InvalidOperationException("object is in the invalid state");
            }

            _content = dataObjectMemento.Content;
            _state = dataObjectMemento.State;
        }

        public object CreateMemento()
        {
            if (_state != Ready)
            {
                // A memento made here therefore always records the Ready state.
                throw new InvalidOperationException("object is in the invalid state");
            }
            return new DataObjectMemento(_content, _state, false, new WeakReference(this));
        }


        #region interface IDataObject implementation

        /// <summary>
        /// Forwards to the public indexer so both routes check keys and record pending changes the
        /// same way.
        /// </summary>
        object IDataObject.this[string key]
        {
            get { return this[key]; }
            set { this[key] = value; }
        }

        /// <summary>
        /// Returns an enumerable collection of keys which were repleaced or added
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetKeysOfChangedValues() => _pendingChanges.Keys;

        #endregion

        #region IReadonlyDataObject implementation
        object IReadonlyDataObject.this[string key]
        {
            get { return this[key]; }
        }
        #endregion
    }
}
