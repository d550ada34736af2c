/*
 * Supplies read and write paths, with the write path also split into a directory and a file name.
 */
namespace FTM.Data.DF.Utils.Media
{
    public interface IMediaPathService
    {
        string GetReadPath();
        string GetWritePath();
        (string pathToDirectory, string fileName) GetWritePathFile();
    }
}
