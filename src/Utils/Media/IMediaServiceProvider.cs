/*
 * Builds the hash and path services for one media id and its media directory.
 */
namespace FTM.Data.DF.Utils.Media
{
    public interface IMediaServiceProvider
    {
        IMediaHashService GetHashService(long id, string pathToMediaDirectory);

        IMediaPathService GetPathService(long id, string pathToMediaDirectory);
    }
}
