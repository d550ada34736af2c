/*
 * Builds an IEqualityComparer from two delegates, so LINQ set operations such as Except and
 * Intersect can use custom equality, for example matching columns by name alone. Both delegates
 * are checked for null once, here, so the wrapper calls them without further checks.
 */
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public static class EqualityComparerFactory
    {
        public static IEqualityComparer<T> Create<T>(Func<T, int> getHashCode, Func<T, T, bool> equals)
        {
            if (getHashCode == null)
            {
                throw new ArgumentNullException("getHashCode");
            }

            if (equals == null)
            {
                throw new ArgumentNullException("equals");
            }

            return new Comparer<T>(getHashCode, equals);
        }

        private class Comparer<T> : IEqualityComparer<T>
        {
            private readonly Func<T, int> _getHashCode;
            private readonly Func<T, T, bool> _equals;

            public Comparer(Func<T, int> getHashCode, Func<T, T, bool> equals)
            {
                _getHashCode = getHashCode;
                _equals = equals;
            }

            public bool Equals(T x, T y)
            {
                return _equals(x, y);
            }

            /// <summary>
            /// The hash delegate must agree with the equality delegate: items it calls equal need
            /// equal hashes, or set operations miss the match.
            /// </summary>
            public int GetHashCode(T obj)
            {
                return _getHashCode(obj);
            }
        }
    }
}
