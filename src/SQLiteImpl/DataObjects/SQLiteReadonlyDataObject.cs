/*
 * Exposes one table row as a read-only set of named values. The constructor copies the given
 * values and converts the ID entry to a long, and reads are served from that copy. With lazyMode
 * on, a key missing from the copy but listed in the provider's column info is read through
 * ISlimDataObjectProvider.ReadValue by ID and column name, then stored in the copy, so later reads
 * of it skip the provider. Column info is fetched from the provider on first use and drives
 * KeysCount and KeyForIndex.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using static FTM.Data.DF.DataObjects.DataObjectState;

namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
    /// <summary>
    /// Readonly object which relies on the slim data object provider to get needed data. In lazy mode missing values are read on demand.
    /// </summary>
    internal class SQLiteReadonlyDataObject : IReadonlyDataObject
    {
        /// <summary>
        /// Copy of the constructor's values using the default, case-sensitive comparer, so "id"
        /// does not match "ID"; lazy reads add entries to it.
        /// </summary>
        private IDictionary<string, object> _content;
        /// <summary>
        /// Stays null when no ID entry was given, and reading ID then throws
        /// InvalidOperationException.
        /// </summary>
        private long? _unboxedValue_Id;
        private ISlimDataObjectProvider _slimDOProvider;
        private DataObjectState _state;
        private bool _lazyMode;
        private readonly bool _IDIsUnique;
        private IDictionary<string, object> _columnsInfo = null;


        public SQLiteReadonlyDataObject(IDictionary<string, object> content,
            ISlimDataObjectProvider slimDOProvider, bool lazyMode = false,
            bool isIDAvailable = true, bool IDIsUnique = true)
        {
            if (content == null)
            {
                throw new NullReferenceException("'content' param in 'SQLiteDataObject' object");
            }

            if (slimDOProvider == null)
            {
                throw new NullReferenceException("'slimDOProvider' param in 'SQLiteDataObject' object");
            }
            
            // Copying keeps lazy caching from writing into the caller's dictionary.
            _content = new Dictionary<string, object>(content);

            if (_content.ContainsKey(FieldNames.ID))
            {
                _unboxedValue_Id = IntegralUnboxing.ToInt64(_content[FieldNames.ID]);
            }
            else if (isIDAvailable)
            {
                throw new ArgumentException("The received content must contains 'ID' field");
            }

            _slimDOProvider = slimDOProvider;


            _state = Ready;
            _lazyMode = lazyMode;
            _IDIsUnique = IDIsUnique;
        }


        public long ID { get => _unboxedValue_Id.Value; }

        public DataObjectState State { get => _state; }

        /// <summary>
        /// Counts the provider's columns, not the loaded values, and makes the first column-info
        /// fetch if none has happened yet.
        /// </summary>
        public int KeysCount { get => ColumnsInfo.Count; }


        IDictionary<string, object> ColumnsInfo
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



        public string KeyForIndex(int idx)
        {
            if (idx < 0 || idx >= ColumnsInfo.Count)
            {
                throw new IndexOutOfRangeException("idx for KeyForIndex");
            }

            // Index order follows the enumeration order of the dictionary the provider returned.
            return ColumnsInfo.ElementAt(idx).Key;
        }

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
        }

        object IReadonlyDataObject.this[string key]
        {
            get { return this[key]; }
        }

        public bool TryGetValue(string key, out object value)
        {
            value = null;

            if (_content.TryGetValue(key, out value))
            {
                return true;
            }

            // Outside lazy mode only the values passed to the constructor are visible.
            if (!_lazyMode)
            {
                return false;
            }

            if (!ColumnsInfo.ContainsKey(key))
            {
                return false;
            }

            try
            {
                // Without an ID entry, the ID getter throws here and the catch below turns that
                // into DataIsNotAvailableException.
                value = _slimDOProvider.ReadValue(ID, key);
            }
            catch (DataIsNotAvailableException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are wrapped with an empty message and the caught exception; a
                // DataIsNotAvailableException from the provider is rethrown as is.
                throw new DataIsNotAvailableException("", ex);
            }

            // Once stored, a second read of the same column, even a null value, comes from the
            // copy.
            _content[key] = value;

            return true;
        }

        /// <summary>
        /// In lazy mode this holds only the constructor values plus the columns read so far.
        /// </summary>
        public Dictionary<string, object> AsDictionary()
        {
            return new Dictionary<string, object>(_content);
        }
    }
}
