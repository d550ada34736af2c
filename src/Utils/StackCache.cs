/*
 * Pools reusable objects in a ConcurrentBag: Get takes an item or creates one, and Back returns
 * it. The pool is filled to preferedMaxCount at construction and trimmed toward that size by a
 * five-minute timer, and early once Back calls outnumber Get calls by a threshold. Trimmed items,
 * and items left at disposal, are disposed when they implement IDisposable. ConcurrentBag gives no
 * stack order.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace FTM.Data.DF.Utils
{
    internal class StackCache<T> : IDisposable
    {
        ConcurrentBag<T> _store;
        /// <summary>
        /// The check period is in milliseconds: 5 × 60 × 1000 is five minutes.
        /// </summary>
        int _checkCountPeriod = 5 * 60 * 1000;
        int _preferedMaxCount;
        Func<T> _creator;
        Action<T> _initBeforeGet;
        Timer _checkSizeTimer;
        /// <summary>
        /// Back adds one and Get subtracts one, so the value is the net number of returns since the
        /// last check.
        /// </summary>
        int _backCounter;
        int _thresholdBackCall;
        volatile bool _isDisposed;
        public StackCache(Func<T> creator, Action<T> initBeforeGet = null, int preferedMaxCount = 30)
        {
            if (creator == null)
                throw new ArgumentNullException("creator");

            this._store = new ConcurrentBag<T>();
            this._preferedMaxCount = preferedMaxCount;
            this._creator = creator;
            for (int i = 0; i < preferedMaxCount; i++)
            {
                _store.Add(CreateNew());
            }
            this._checkSizeTimer = new System.Threading.Timer(TimerCallback, null, _checkCountPeriod, _checkCountPeriod);
            // The threshold is at least 512, or three times the preferred size when that is
            // larger: size 30 gives 90, so 512 is used, while size 200 gives 600.
            this._thresholdBackCall = 512;
            if (this._thresholdBackCall < preferedMaxCount * 3)
                this._thresholdBackCall = preferedMaxCount * 3;
            this._initBeforeGet = initBeforeGet;
        }
        public T Get()
        {
            if (this._isDisposed)
                throw new ObjectDisposedException("StackCache");

            this._backCounter--;
            T retVal;
            // initBeforeGet runs only on reused items; newly created ones are returned as the
            // creator built them.
            if (!_store.TryTake(out retVal))
                retVal = CreateNew();
            else if (this._initBeforeGet != null)
                this._initBeforeGet(retVal);
            return retVal;
        }
        public void Back(T val)
        {
            if (this._isDisposed)
                throw new ObjectDisposedException("StackCache");

            this._backCounter++;
            if (this._backCounter > this._thresholdBackCall)
                CheckCount();
            _store.Add(val);
        }
        private T CreateNew()
        {
            return _creator();
        }
        private void Destroy(T item)
        {
            if (item is IDisposable)
                ((IDisposable)item).Dispose();
        }
        private void TimerCallback(object state)
        {
            if (_isDisposed)
                return;
            CheckCount();
        }
        private void CheckCount()
        {
            // Only a positive counter is reset, so a deficit from extra Get calls carries over to
            // the next check.
            if (this._backCounter > 0)
                this._backCounter = 0;
            // Trims while the pool holds more than 1.2 times the preferred size; with 30 it stops
            // at 36.
            while (_store.Count > this._preferedMaxCount * 1.2)
            {
                T item;
                if (!_store.TryTake(out item))
                    break;
                Destroy(item);
            }
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // The flag is set first, so Get, Back and the timer callback stop before the items
                // are destroyed.
                _isDisposed = true;
                if (disposing)
                {
                    _checkSizeTimer.Dispose();
                    _checkSizeTimer = null;
                    while (!_store.IsEmpty)
                    {
                        T item;
                        if (!_store.TryTake(out item))
                            break;
                        Destroy(item);
                    }

                }
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
