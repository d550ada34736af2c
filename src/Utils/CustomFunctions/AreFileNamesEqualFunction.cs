/*
 * Provides the SQL scalar function ARE_FILENAMES_EQUAL, which compares two path arguments by their
 * last file-name part only, ignoring case. For example, "~\a\Photo.jpg" and "C:/b/photo.JPG"
 * match.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace FTM.Data.DF.Utils.CustomFunctions
{
    [SQLiteFunction(Name = "ARE_FILENAMES_EQUAL", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class AreFileNamesEqualFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // A wrong argument count yields false rather than an error.
            if (args == null || args.Length != 2)
                return false;

            var path1 = args[0] as string;
            var path2 = args[1] as string;
            // Arguments that are SQL NULL or not strings become null through the cast, so two such
            // arguments compare as equal here.
            if (ReferenceEquals(path1, path2))
                return true;
            if (path1 == null && path2 != null ||
                path1 != null && path2 == null)
                return false;

            // Backslashes count as separators on every platform, as in stored "~\" media paths.
            string fileName1 = null;
            // If extracting the name throws, the whole raw path is compared instead.
            try
            {
                fileName1 = Path.GetFileName(path1.Replace('\\', Path.DirectorySeparatorChar));
            }
            catch
            {
                fileName1 = path1;
            }

            string fileName2 = null;
            try
            {
                fileName2 = Path.GetFileName(path2.Replace('\\', Path.DirectorySeparatorChar));
            }
            catch
            {
                fileName2 = path2;
            }

            return string.Equals(fileName1, fileName2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
