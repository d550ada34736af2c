/*
 * Computes, stores and compares an MD5 hash for one media file record, and resolves the paths used
 * to read and write the file. The hash lives in the record's "FileHash" field. Any string there,
 * including the empty string that Postpone writes, means hashing is on; null means it is off.
 * Every write goes through UpdateDataObject, which saves the record only when the value changes.
 * Files in the media folder resolve under the media directory. Other files are read from their
 * stored path but written to their media-folder location.
 */
using System;
using FTM.Data.DF.DataObjects;
using FTM.Shared;
using SharedFTMSecure;

namespace FTM.Data.DF.Utils.Media
{
    internal class MediaFileService : IMediaHashService, IMediaPathService
    {
        private readonly Func<long, bool> _isFileHashRequired;
        private readonly Func<bool> _isFileHashRequiredByTreeVault;
        private readonly IDataObject _mediaFileDataObject;
        private readonly string _pathToMediaDirectory;

        public MediaFileService(IDataObject mediaFileDataObject, Func<long, bool> isFileHashRequired,
            Func<bool> isFileHashRequiredByTreeVault, string pathToMediaDirectory)
        {
            _mediaFileDataObject = mediaFileDataObject;
            _pathToMediaDirectory = pathToMediaDirectory;
            _isFileHashRequired = isFileHashRequired;
            _isFileHashRequiredByTreeVault = isFileHashRequiredByTreeVault;
        }

        public string CalculateFileHash()
        {
            return CalculateFileHash(GetReadPath(), false);
        }

        public void UpdateFileHash()
        {
            // Hashes only when the record already holds a string hash or the TreeVault callback
            // asks for one.
            if (!IsFileHashRequiredByFlag() && !_isFileHashRequiredByTreeVault())
                return;

            UpdateDataObject(CalculateFileHash());
        }

        /// <summary>
        /// Reflects only the stored field, not the TreeVault callback.
        /// </summary>
        public bool IsEnabled => IsFileHashRequiredByFlag();
        
        public void EnableCalculation()
        {
            UpdateDataObject(CalculateFileHash());
        }

        public void DisableCalculation()
        {
            UpdateDataObject(null);
        }

        public string OnIsEnabledRequirementsChanged()
        {
            if (_mediaFileDataObject == null)
                return null;

            // The per-ID callback decides whether the hash is recomputed or cleared, and the new
            // value is returned.
            var newFileHash = _isFileHashRequired(_mediaFileDataObject.ID)
                ? CalculateFileHash()
                : null;

            UpdateDataObject(newFileHash);

            return newFileHash;
        }

        public void SetFileHash(string fileHash)
        {
            UpdateDataObject(fileHash);
        }

        public void Postpone()
        {
            UpdateDataObject(string.Empty);
        }

        public bool IsEqual(string path)
        {
            // Hashes the given path with the delete-lock flag set and compares the result
            // ordinally with the stored hash. A null record compares against null.
            var newHash = CalculateFileHash(path, true);

            return string.Equals(_mediaFileDataObject?["FileHash"] as string, newHash, StringComparison.Ordinal);
        }

        public string GetReadPath()
        {
            return GetFullPathToMedia(true);
        }

        public string GetWritePath()
        {
            return GetFullPathToMedia(false);
        }

        private void UpdateDataObject(string hash)
        {
            if (_mediaFileDataObject == null)
                return;

            // Skipping equal values avoids a Save on every call.
            if (string.Equals(_mediaFileDataObject["FileHash"] as string, hash, StringComparison.Ordinal))
                return;

            _mediaFileDataObject["FileHash"] = hash;
            _mediaFileDataObject.Save();
        }

        private string GetFullPathToMedia(bool byUpload)
        {
            if (_mediaFileDataObject == null)
                return null;

            var path = _mediaFileDataObject["FileName"] as string;

            if (path == null)
                return null;

            if (FileUtils.IsMediaInMediaFolder(path))
                return FileUtils.GetMediaFullPath(_pathToMediaDirectory, path);

            // Reads for upload come from the original location. Writes go to where the file would
            // sit in the media folder.
            return byUpload
                ? path
                : FileUtils.GetMediaFullPath(_pathToMediaDirectory, FileUtils.GetMediaPathInMediaFolder(path));
        }
        
        private (string, string) GetPathFileToMedia()
        {
            if (_mediaFileDataObject == null)
                return (null, null);

            var path = _mediaFileDataObject["FileName"] as string;

            if (path == null)
                return (null, null);

            if (!FileUtils.IsMediaInMediaFolder(path))
                path = FileUtils.GetMediaPathInMediaFolder(path);

            // Assumes the media-folder path starts with "~\". That prefix is cut off before
            // illegal characters are cleaned, and the directory and relative file name are
            // returned separately.
            return (_pathToMediaDirectory, FileUtils.GetValidatedFilePath(path.Substring("~\\".Length), FileUtils.IllegalChars));
        }

        private static string CalculateFileHash(string path, bool lockToDelete)
        {
            return HashUtil.GetFileMd5(path, lockToDelete);
        }

        private bool IsFileHashRequiredByFlag()
        {
            // Any string, even an empty one, counts as enabled. Null or a non-string value does
            // not.
            return _mediaFileDataObject?["FileHash"] is string;
        }

        public (string pathToDirectory, string fileName) GetWritePathFile()
        {
            return GetPathFileToMedia();
        }
    }
}
