/*
 * Handles one media file's content hash: computing, setting or updating it, comparing it to a
 * path, postponing the work, and switching calculation on or off.
 */
namespace FTM.Data.DF.Utils.Media
{
    public interface IMediaHashService
    {
        string CalculateFileHash();
        void UpdateFileHash();
        bool IsEnabled { get; }
        void EnableCalculation();
        void DisableCalculation();
        string OnIsEnabledRequirementsChanged();
        void SetFileHash(string fileHash);
        void Postpone();
        bool IsEqual(string path);
    }
}
