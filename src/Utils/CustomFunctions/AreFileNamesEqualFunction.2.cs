/*
 * Registers ARE_FILENAMES_EQUAL as a two-argument SQLite scalar function that compares two paths
 * by file name alone, ignoring the directory and letter case.
 */
using System.Data.SQLite;
using System.IO;

namespace FTM.Data.DF.Utils.CustomFunctions
{
    [SQLiteFunction(Name = "ARE_FILENAMES_EQUAL", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class AreFileNamesEqualFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 2)
            {
                return false;
            }

            var path1 = args[0] as string;
            var path2 = args[1] as string;


            // Two nulls count as equal, and arguments that are not strings become null through the
            // as casts.
            if (path1 == path2) return true;
            if ((path1 == null && path2 != null) || (path1 != null && path2 == null)) return false;

            string ext1 = null;
            // If Path.GetFileName throws, the whole string is compared instead. For example,
            // C:\a\Photo.JPG and D:\b\photo.jpg are equal.
            try { ext1 = Path.GetFileName(path1); }
            catch { ext1 = path1; }

            string ext2 = null;
            try { ext2 = Path.GetFileName(path2); }
            catch { ext2 = path2; }

            return string.Equals(ext1, ext2, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
