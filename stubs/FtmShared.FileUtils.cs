// Replaces FileUtils of the outside library FTM.Shared: a small working replacement with
// only the members Back end calls.
using System;
using System.IO;
using System.Linq;

namespace FTM.Shared
{
    /// <summary>
    /// File helpers. Media paths that start with "~\" are relative to the media folder.
    /// </summary>
    public static class FileUtils
    {
        private const string MediaFolderPrefix = "~\\";

        /// <summary>Characters not allowed in a file path (path separators are allowed).</summary>
        public static readonly string IllegalChars = "<>:\"|?*\0";

        /// <summary>True when the file can be opened for writing while others may use it too.</summary>
        public static bool HasWritePermissionOnFile(string path)
        {
            return CanOpenForWrite(path, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>True when the file can be opened for writing exclusively.</summary>
        public static bool CanWriteToFile(string path)
        {
            return CanOpenForWrite(path, FileShare.None);
        }

        private static bool CanOpenForWrite(string path, FileShare share)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, share))
                    return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Path of "name.extension" in the temp folder; the empty file is made when createFile is set.</summary>
        public static string CreateTempFile(string name, string extension, bool createFile)
        {
            var path = Path.Combine(Path.GetTempPath(), name + "." + extension.TrimStart('.'));
            if (createFile)
                File.WriteAllBytes(path, Array.Empty<byte>());
            return path;
        }

        /// <summary>The extension with its dot, for '\' and '/' separated paths alike.</summary>
        public static string GetExtension(string path)
        {
            var name = GetFileName(path);
            var dot = name.LastIndexOf('.');
            return dot < 0 ? string.Empty : name.Substring(dot);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            var name = GetFileName(path);
            var dot = name.LastIndexOf('.');
            return dot < 0 ? name : name.Substring(0, dot);
        }

        private static string GetFileName(string path)
        {
            return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// The path with each illegal character replaced by '_' and both separators turned into
        /// this system's separator.
        /// </summary>
        public static string GetValidatedFilePath(string path, string illegalChars = null)
        {
            illegalChars = illegalChars ?? IllegalChars;
            var chars = path.Select(c => c == '\\' || c == '/' ? Path.DirectorySeparatorChar
                : illegalChars.IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c);
            return new string(chars.ToArray());
        }

        public static bool IsMediaInMediaFolder(string path)
        {
            return path != null && path.StartsWith(MediaFolderPrefix, StringComparison.Ordinal);
        }

        /// <summary>The media-folder form ("~\name") of a file stored elsewhere.</summary>
        public static string GetMediaPathInMediaFolder(string path)
        {
            return IsMediaInMediaFolder(path) ? path : MediaFolderPrefix + GetFileName(path);
        }

        /// <summary>The full path of a media-folder path; other paths are returned unchanged.</summary>
        public static string GetMediaFullPath(string mediaDirectory, string path)
        {
            return IsMediaInMediaFolder(path)
                ? Path.Combine(mediaDirectory, GetValidatedFilePath(path.Substring(MediaFolderPrefix.Length)))
                : path;
        }

        /// <summary>Whether both paths name the same file; null when that cannot be told.</summary>
        public static bool? IsFilePathesEqual(string path1, string path2)
        {
            if (path1 == null || path2 == null)
                return null;
            try
            {
                var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                return string.Equals(Normalize(path1), Normalize(path2), comparison);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                return null;
            }
        }

        private static string Normalize(string path)
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }

        /// <summary>
        /// A file path as the SQLite connection string's Data Source wants it: UNC paths get
        /// their leading backslashes doubled.
        /// </summary>
        public static string PrepareDataSourceFilePath(string path)
        {
            return path != null && path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\\\", StringComparison.Ordinal)
                ? @"\\" + path
                : path;
        }
    }
}
