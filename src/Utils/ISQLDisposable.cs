/*
 * Disposal that is given the SQLiteConnection to use for its cleanup.
 */
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    internal interface ISQLDisposable
    {
        void Dispose(SQLiteConnection conn);
    }
}
