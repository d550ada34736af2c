/*
 * Declares a cache of SQLiteCommand objects keyed by command text, handed out in disposable slots.
 * Schema changes are signalled synchronously or asynchronously. The manager also creates private
 * caches whose lifetime is counted with AddRef and ReleaseRef.
 */
using System;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace FTM.Data.DF.Utils
{
    internal interface ICacheSlot<T> : IDisposable 
    {
        T Object { get; }
    }

    internal interface ISQLiteCommandCache
    {
        ICacheSlot<SQLiteCommand> GetCommand(string cmdText);
        void DatabaseSchemaChanged();
        Task DatabaseSchemaChangedAsync();
    }

    internal interface ISQLiteCommandCacheManager : ISQLiteCommandCache
    {
        ISQLitePrivateCommandCache CreatePrivateCache();
    }

    internal interface ISQLitePrivateCommandCache : ISQLiteCommandCache
    {
        void AddRef();
        void ReleaseRef();
    }
}
