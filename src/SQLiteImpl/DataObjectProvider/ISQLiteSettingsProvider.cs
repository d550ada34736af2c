/*
 * Adds a sync version read through a given database queue, and a disabled flag.
 */
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    public interface ISQLiteSettingsProvider: ISettingsProvider
    {
        long GetSyncVersion(IDatabaseQueue dbQueue);
        bool IsDisabled { get; set; }
    }
}
