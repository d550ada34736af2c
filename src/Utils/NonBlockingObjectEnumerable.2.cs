/*
 * Wraps a provider as IEnumerable<T>. Each GetEnumerator call returns a new
 * NonBlockingObjectsEnumerator over the same provider, passing false, so the enumerable itself
 * keeps no iteration state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils {
    internal class NonBlockingObjectEnumerable<T> : IEnumerable<T> {
        INonBlockingEnumProvider<T> _nbeProv;
        bool _useLongOperationQueue;

        public NonBlockingObjectEnumerable(INonBlockingEnumProvider<T> nbeProv, bool useLongOperationQueue = false) {
            _nbeProv = nbeProv;
            _useLongOperationQueue = useLongOperationQueue;
        }

        public IEnumerator<T> GetEnumerator() {
            return new NonBlockingObjectsEnumerator<T>(_nbeProv, false);
        }
        /// <summary>
        /// The non-generic form forwards to the generic one.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
