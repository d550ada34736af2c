using System;
using System.Collections.Generic;
using System.Linq;

namespace FTM.Data.DF.Utils
{

    /// <summary>
    /// Кэш, который чистит не старые объекты, а те, к которым обращались меньше
    /// </summary>
    /// <typeparam name="T">Тип объекта в кэше</typeparam>
    internal class CountCache<T> : IDisposable
    {
        /// <summary>
        /// Shared empty placeholder. The constructor runs the MaxCount setter, which calls
        /// CheckSize, before _cache is replaced, so CheckSize reads an empty dictionary rather than
        /// null.
        /// </summary>
        private static readonly IDictionary<string, CacheSlot> EmptyCache = new Dictionary<string, CacheSlot>();

        private readonly IDictionary<string, CacheSlot> _cache = EmptyCache;
        private int _maxCount;
        private bool _disposedValue;

        public CountCache()
            : this(200)
        {
        }

        public CountCache(int maxCount)
        {
            MaxCount = maxCount;
            // Initial capacity is half the limit, e.g. 100 for the default limit of 200.
            _cache = new Dictionary<string, CacheSlot>(MaxCount / 2);
        }

        /// <summary>
        /// Maximum count of items that could be stored in the cache
        /// </summary>
        public int MaxCount
        {
            get { return _maxCount; }
            set
            {
                // A zero or negative limit is rejected, so MaxCount is always at least 1.
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("value");
                _maxCount = value;
                // Lowering the limit evicts at once if the cache is now over it.
                CheckSize();
            }
        }


        private void CheckSize()
        {
            // Eviction keeps the unreferenced slots with the most hits and drops the rest. With
            // MaxCount 200, the 181 most-hit ones stay. Slots with RefCount above zero are never
            // evicted, so the count can stay above MaxCount. OrderByDescending reads the whole
            // filtered sequence before yielding, so removing from _cache inside the loop does not
            // break the enumeration.
            if (_cache.Count > MaxCount)
            {
                //Remove the most unused items
                foreach (var pair in _cache.Where(pair => pair.Value.RefCount == 0).OrderByDescending(pair => pair.Value.HitNumber).Skip((int)(MaxCount * 0.9 + 1)))
                {
                    _cache.Remove(pair.Key);
                    // An evicted object that is IDisposable is disposed here.
                    pair.Value.Dispose();
                }
            }

        }

        /// <summary>
        /// Add an object if it's mot already exist
        /// </summary>
        /// <param name="key">Object key</param>
        /// <param name="value">Object value</param>
        /// <returns>True if an object was added</returns>
        public bool Add(string key, T value)
        {
            // An existing key keeps its value and hit count. The new value is not stored and is
            // not disposed.
            if (_cache.ContainsKey(key))
                return false;

            // The size check runs before the insert, so the cache can hold MaxCount + 1 entries
            // until the next Add.
            CheckSize();
            _cache[key] = new CacheSlot { Object = value };
            return true;
        }

        /// <summary>
        /// Retrieve an object from cache by key
        /// </summary>
        /// <param name="key">Object's key</param>
        /// <returns>Object</returns>
        public ICacheSlot<T> Get(string key)
        {
            // Each hit raises the slot's rank for eviction. The returned wrapper pins the slot
            // until it is disposed. A miss returns null.
            if (_cache.TryGetValue(key, out var value))
            {
                value.HitNumber++;
                return new CacheSlotUsingWrapper(value);
            }


            return null;
        }

        /// <summary>
        /// Removes an object from the cache
        /// </summary>
        /// <param name="key">Object key</param>
        /// <returns>Removed value or default(T) If object couldn't be found</returns>
        public T Remove(string key)
        {
            T res;
            // The object is returned, not disposed, so the caller now owns it. The slot is removed
            // even if wrappers still reference it.
            if (_cache.TryGetValue(key, out var value))
            {
                res = value.Object;
                _cache.Remove(key);
            }
            else
                res = default(T);

            return res;
        }

        /// <summary>
        /// Removes an all object from the cache
        /// </summary>
        public void Clear()
        {
            // Every object is disposed, including ones still held through wrappers.
            foreach (var slot in _cache)
            {
                slot.Value.Dispose();
            }

            _cache.Clear();
        }

        /// <summary>
        /// RefCount counts undisposed wrappers and HitNumber counts successful Get calls. Both
        /// setters reject negatives.
        /// </summary>
        private sealed class CacheSlot : ICacheSlot<T>, IDisposable
        {
            private long _refCount;
            private long _hitNumber;

            public long RefCount
            {
                get { return _refCount; }
                set
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("value", "Value should greater or equal to zero!");

                    _refCount = value;
                }
            }

            public T Object { get; set; }

            public long HitNumber
            {
                get { return _hitNumber; }
                set
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("value", "Value should greater or equal to zero!");

                    _hitNumber = value;
                }
            }

            public void Dispose()
            {
                (Object as IDisposable)?.Dispose();
            }

        }

        /// <summary>
        /// Holds one reference on the slot from construction until Dispose, which keeps the slot
        /// out of eviction.
        /// </summary>
        private sealed class CacheSlotUsingWrapper : ICacheSlot<T>, IDisposable
        {
            private readonly CacheSlot _cacheSlot;

            private bool _disposedValue = false; // Для определения избыточных вызовов

            public CacheSlotUsingWrapper(CacheSlot cacheSlot)
            {
                _cacheSlot = cacheSlot;
                _cacheSlot.RefCount++;
            }

            public T Object
            {
                get { return _cacheSlot.Object; }
            }

            public void Dispose()
            {
                // Repeated Dispose calls decrement RefCount only once.
                if (!this._disposedValue)
                {
                    _cacheSlot.RefCount--;

                    _disposedValue = true;
                }
            }
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Disposing the cache disposes every cached object through Clear.
                    Clear();
                }

                _disposedValue = true;
            }
        }

        // Этот код добавлен для правильной реализации шаблона высвобождаемого класса.
        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки выше, в методе Dispose(bool disposing).
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
