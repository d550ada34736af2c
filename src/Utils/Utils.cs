/*
 * Provides SQLite helpers. Cancellable execute variants register the connection's Cancel with a
 * token and turn SQLite's Interrupt error into OperationCanceledException. A process-wide store
 * holds parameters keyed by Guid, and two classes carry a parameter plus per-call state. Boxed
 * booleans are unboxed with a rule for Int64. Extensions dispose sets of ISQLDisposable, compare
 * sort-descriptor lists by column names, and compare, hash and merge object dictionaries by
 * content.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.Utils
{
    static class CommandExtensions
    {
        public static SQLiteDataReader ExecuteReader(
            this SQLiteCommand command,
            CancellationToken ct)
        {
            try
            {
                SQLiteDataReader retval;
                // If the token fires while the statement runs, Cancel interrupts it. Disposing the
                // registration stops later cancels from reaching the connection.
                using (ct.Register(command.Connection.Cancel))
                {
                    retval = command.ExecuteReader();
                }
                // A cancel that arrives after the reader has opened closes it and still raises
                // OperationCanceledException.
                if (ct.IsCancellationRequested)
                {
                    retval.Dispose();
                    ct.ThrowIfCancellationRequested();
                }
                return retval;
            }
            catch (SQLiteException ex)
            {
                // An interrupted statement fails with the Interrupt result code; any other SQLite
                // error is rethrown unchanged.
                if (ex.ResultCode == SQLiteErrorCode.Interrupt)
                {
                    throw new OperationCanceledException("Command execution cancelled", ex, ct);
                }
                throw;
            }
        }

        public static int ExecuteNonQuery(
            this SQLiteCommand command,
            CancellationToken ct)
        {
            try
            {
                int retval;
                // There is no check after execution here, so a cancel that arrives once the
                // statement has finished still returns the row count.
                using (ct.Register(command.Connection.Cancel))
                {
                    retval = command.ExecuteNonQuery();
                }
                return retval;
            }
            catch (SQLiteException ex)
            {
                if (ex.ResultCode == SQLiteErrorCode.Interrupt)
                {
                    throw new OperationCanceledException("Command execution cancelled", ex, ct);
                }
                throw;
            }
        }

        public static object ExecuteScalar(
            this SQLiteCommand command,
            CancellationToken ct)
        {
            try
            {
                object retval;
                // As in ExecuteNonQuery, a late cancel does not discard a completed result.
                using (ct.Register(command.Connection.Cancel))
                {
                    retval = command.ExecuteScalar();
                }
                return retval;
            }
            catch (SQLiteException ex)
            {
                if (ex.ResultCode == SQLiteErrorCode.Interrupt)
                {
                    throw new OperationCanceledException("Command execution cancelled", ex, ct);
                }
                throw;
            }
        }
    }

    public class CustomFunctionParameterProvider
    {
        /// <summary>
        /// volatile lets the double-checked lock in Instance publish a fully constructed instance
        /// to other threads.
        /// </summary>
        private static volatile CustomFunctionParameterProvider _instance;
        private static object syncRoot = new Object();

        private ConcurrentDictionary<Guid, object> _parameters;


        private CustomFunctionParameterProvider()
        {
            _parameters = new ConcurrentDictionary<Guid, object>();
        }

        public static CustomFunctionParameterProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        // The second null check, inside the lock, keeps two threads from both
                        // creating an instance.
                        if (_instance == null)
                            _instance = new CustomFunctionParameterProvider();
                    }
                }

                return _instance;
            }
        }

        public object this[Guid index]
        {
            get
            {
                // A missing Guid yields null, the same as a stored null.
                _parameters.TryGetValue(index, out object param);
                return param;
            }
        }

        public void AddParameter(Guid uid, object param)
        {
            // An existing entry for uid is replaced with param.
            _parameters.AddOrUpdate(uid, param, (key, val) => param);
        }

        public void RemoveParameter(Guid uid)
        {
            // Removing a Guid that is not present does nothing.
            _parameters.TryRemove(uid, out object param);
        }
    }

    public class FormattingFunctionParameterBase
    {
        internal FormattingFunctionParameterBase(object parameter)
        {
            Parameter = parameter;
        }
        public object Parameter { get; }

        public long LastProccessedID { get; set; }

        public object LastProccessedResult { get; set; }
    }

    public class FormattingFunctionParameter : FormattingFunctionParameterBase
    {
        internal FormattingFunctionParameter(List<string> sentColumnsOrderedList, object parameter) : base(parameter)
        {
            SentColumnsOrderedList = sentColumnsOrderedList;
        }

        public List<string> SentColumnsOrderedList { get; }
        public SQLiteConnection Connection { get; set; }
    }

    public class BooleanUnboxing
    {
        /// <summary>
        /// Null throws ArgumentNullException and a reference type throws InvalidCastException. A
        /// bool is returned as is, and an Int64 is true when nonzero, so 2L gives true. Any other
        /// value type falls through to false: a boxed Int32 of 1 leaves boolVal null, skips the
        /// Int64 branch and returns false.
        /// </summary>
        public static bool ToBool(object boxedVal)
        {
            if (boxedVal is null)
                throw new ArgumentNullException("'boxedVal' is null");

            Type valueType = boxedVal.GetType();
            if (valueType.IsValueType == false)
                throw new InvalidCastException("'boxedVal' is not a value type");

            //Nullable<bool> boolVal is null when unboxing is failed
            Nullable<bool> boolVal = null;


            if (valueType == typeof(bool))
            {
                bool val = (bool)boxedVal;
                boolVal = val;
            }

            //This fix is needed because the sqlite library's Dispose throws an exception when we use DENSE_RANK for query the DISTINCT values of a column of type bool
            if (boolVal == null && boxedVal is Int64)
            {
                return IntegralUnboxing.ToInt64(boxedVal) != 0;
            }
            return boolVal == true;
        }

        public static Nullable<bool> ToNBool(object boxedVal)
        {
            // Null gives null; anything else follows ToBool's rules.
            if (boxedVal == null)
                return null;

            return ToBool(boxedVal);
        }
    }

    static class CollectionsExtensions
    {
        public static void Dispose(this IEnumerable<ISQLDisposable> collection, SQLiteConnection conn)
        {
            // Null elements are skipped, and an exception from one element is swallowed so the
            // rest still get disposed.
            foreach (var disposable in collection)
            {
                try
                {
                    disposable?.Dispose(conn);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        // comparer that compares SortDescriptors regardless of Ascending
        private class SortDescriptorNameComparer : IEqualityComparer<SortDescriptor>
        {
            public bool Equals(SortDescriptor x, SortDescriptor y)
            {
                // ColumnName is compared case-insensitively.
                return ReferenceEquals(x, y) || (x != null && y != null && (x.ColumnName.Equals(y.ColumnName, StringComparison.OrdinalIgnoreCase)));
            }

            public int GetHashCode(SortDescriptor sd)
            {
                return sd?.ColumnName.GetHashCode() ?? 0;
            }
        }

        public static bool IsSame(this IEnumerable<SortDescriptor> collection1, IEnumerable<SortDescriptor> collection2)
        {
            // Both lists are sorted by ColumnName and then compared pair by pair, so they must
            // have the same length. For example, {Name ascending, Date descending} matches {date
            // ascending, name descending}.
            return
                collection1.OrderBy(sd => sd.ColumnName)
                    .SequenceEqual(collection2.OrderBy(sd => sd.ColumnName), new SortDescriptorNameComparer());
        }

        /// <summary>
        /// Same keys with equal values; byte arrays are compared by their bytes.
        /// </summary>
        public static bool ContentEquals(this IDictionary<string, object> dict, IDictionary<string, object> other)
        {
            if (ReferenceEquals(dict, other))
                return true;
            // Equal counts plus every key of dict found in other means the key sets are the same.
            if (other == null || dict.Count != other.Count)
                return false;
            foreach (var pair in dict)
            {
                if (!other.TryGetValue(pair.Key, out var otherValue))
                    return false;
                // Byte arrays are compared byte by byte. Other values go through object.Equals, so
                // a boxed 1 (int) and 1L (long) count as different.
                if (pair.Value is byte[] bytes && otherValue is byte[] otherBytes ? !bytes.SequenceEqual(otherBytes) : !Equals(pair.Value, otherValue))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Independent of the order of the pairs; agrees with ContentEquals.
        /// </summary>
        public static int GetContentHashCode(this IDictionary<string, object> dict)
        {
            // Per-pair hashes are summed, so the order of the pairs does not matter.
            // HashCode.Combine is seeded per process, so results differ between runs.
            int hashCode = 0;
            foreach (var pair in dict)
            {
                var valueHash = 0;
                if (pair.Value is byte[] bytes)
                    foreach (var b in bytes)
                        valueHash = unchecked(valueHash * 31 + b);
                else
                    valueHash = pair.Value?.GetHashCode() ?? 0;
                hashCode = unchecked(hashCode + HashCode.Combine(pair.Key, valueHash));
            }
            return hashCode;
        }

        /// <summary>
        /// Adds the pairs of other to dict, replacing the values of keys it already has.
        /// </summary>
        public static void Combine(this IDictionary<string, object> dict, IDictionary<string, object> other)
        {
            // The indexer setter adds new keys and overwrites existing ones, so other's values
            // win.
            foreach (var pair in other)
                dict[pair.Key] = pair.Value;
        }
    }
}
