/*
 * Adds table creation and dropping to the cloud media provider for SQLite.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjects;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    public interface ISQLiteCloudMediaProvider : ICloudMediaProvider
    {
        void CreateTable();
        void DropTable();
    }
}
