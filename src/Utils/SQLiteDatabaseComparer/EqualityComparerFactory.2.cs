/*
 * Builds an IEqualityComparer from two delegates, so LINQ set operations such as Except and
 * Intersect can compare tuples by chosen fields. Create rejects null delegates; the private
 * Comparer class only forwards its calls to them. The hash delegate must return equal values for
 * items the equality delegate treats as equal, or hash-based operators will miss matches.
 */
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public static class EqualityComparerFactory
    {
        private class Comparer<T> : IEqualityComparer<T>
        {
            private readonly Func<T, int> _getHashCode;
            private readonly Func<T, T, bool> _equals;

            public Comparer(Func<T, int> getHashCode, Func<T, T, bool> equals)
            {
                _getHashCode = getHashCode;
                _equals = equals;
            }

            public bool Equals(T x, T y) => _equals(x, y);
            public int GetHashCode(T obj) => _getHashCode(obj);
        }

        /// <summary>
        /// Both delegates are checked here, so Comparer never holds a null delegate.
        /// </summary>
        public static IEqualityComparer<T> Create<T>(Func<T, int> getHashCode, Func<T, T, bool> equals)
        {
            if (getHashCode == null)
            {
                throw new ArgumentNullException(nameof(getHashCode));
            }

            if (equals == null)
            {
                throw new ArgumentNullException(nameof(equals));
            }

            return new Comparer<T>(getHashCode, equals);
        }
    }
}
