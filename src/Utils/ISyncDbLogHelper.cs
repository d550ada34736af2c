/*
 * Copies the sync database to the given destination file.
 */
namespace FTM.Data.DF.Utils
{
    public interface ISyncDbLogHelper
    {
        void CopySyncDbTo(string destinationFile);
    }
}
