using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FTM.Data.DF.DataObjects
{
    /// <summary>
    /// Read-only field access keyed by column name.
    /// </summary>
    public interface IReadonlyDataObject
    {
        /// <summary>
        /// Should return the ID of the underlying value, ObjectIDValue. This value is supposed to be unique along one data set. ID and keyValue will be equal if signle key is used.
        /// </summary>
        long ID { get; }

        /// <summary>
        /// Should return count of the keys the Manager has.For basic Manager keysCount==1.
        /// </summary>
        int KeysCount { get; }
        /// <summary>
        /// Returns the key name at position idx, one of KeysCount keys.
        /// </summary>
        string KeyForIndex(int idx);
        [IndexerName("Fields")]
        object this[string key] { get; }
        /// <summary>
        /// Lets callers probe for a key without relying on the indexer.
        /// </summary>
        bool TryGetValue(string key, out object value);

        /// <summary>
        /// Returns a concrete Dictionary holding the object's fields.
        /// </summary>
        Dictionary<string, object> AsDictionary();
    }
}
