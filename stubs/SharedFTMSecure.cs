// Replaces the outside library SharedFTMSecure: a small working replacement with only the
// members Back end calls. SecureUtils here is a plain stand-in: it protects nothing.
using System;
using System.IO;
using System.Security.Cryptography;

namespace SharedFTMSecure
{
    /// <summary>Tree-vault settings of a tree (implemented over its Setting rows).</summary>
    public interface ITreeVaultSettings
    {
        event Action TreeVaultChanged;
        bool? TreeVaultIncludeMedia { get; set; }
        bool TreeVaultMediaStartSyncing { get; set; }
        bool? TreeVaultAutoBackup { get; set; }
        Uri LastFileLocationURI { get; set; }
        string LastMachine { get; set; }
        string LastTreeVaultLogin { get; set; }
        string TreeVaultAccount { get; set; }
        bool TreeVaultDisplayIsOfflineNotification { get; set; }
        void ResetTreeVaultAutoBackup();
        long? TotalMediaSize { get; set; }
        bool TotalMediaSizeValidityFlag { get; }
    }

    /// <summary>
    /// Plain stand-in for the stored account name's protection: both directions return the
    /// value unchanged, so a round trip gives it back.
    /// </summary>
    public static class SecureUtils
    {
        public static string PrivatizeSMK(string value) => value;

        public static string UnPrivatizeSMK(string value) => value;
    }

    public static class HashUtil
    {
        /// <summary>
        /// Lowercase hex MD5 of the file's bytes. With lockToDelete the file cannot be deleted
        /// or written while it is read; otherwise others may do both.
        /// </summary>
        public static string GetFileMd5(string path, bool lockToDelete)
        {
            var share = lockToDelete ? FileShare.Read : FileShare.ReadWrite | FileShare.Delete;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, share);
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }
}
