/*
 * Keeps the stored hash of one media file in line with the file on disk, and resolves where that
 * file is read from and written to. The object's FileHash field also acts as an on/off flag: any
 * string, including an empty one, means hashing is on, and null means it is off. Every write to
 * FileHash goes through UpdateDataObject, which skips unchanged values. Paths are built from the
 * object's FileName and the media directory given to the constructor. When no data object was
 * supplied, the path and update methods return null or do nothing.
 */
using System;
using FTM.Data.DF.DataObjects;
using FTM.Shared;
using SharedFTMSecure;

namespace FTM.Data.DF.Utils.Media
{
    internal class MediaFileService : IMediaHashService, IMediaPathService
    {
        /// <summary>
        /// Asked with the object's ID whether this particular file needs a hash; only
        /// OnIsEnabledRequirementsChanged uses it.
        /// </summary>
        private readonly Func<long, bool> _isFileHashRequired;
        /// <summary>
        /// A requirement that does not depend on the file; UpdateFileHash hashes when either this
        /// or the FileHash flag asks for it.
        /// </summary>
        private readonly Func<bool> _isFileHashRequiredByTreeVault;
        private readonly IDataObject _mediaFileDataObject;
        private readonly string _pathToMediaDirectory;

        public MediaFileService(IDataObject mediaFileDataObject, Func<long, bool> isFileHashRequired, Func<bool> isFileHashRequiredByTreeVault, string pathToMediaDirectory)
        {
            _mediaFileDataObject = mediaFileDataObject;
            _pathToMediaDirectory = pathToMediaDirectory;
            _isFileHashRequired = isFileHashRequired;
            _isFileHashRequiredByTreeVault = isFileHashRequiredByTreeVault;
        }

        #region IMediaHashService

        /// <summary>
        /// Hashes the file at the read path, which may lie outside the media folder when FileName
        /// is an external path.
        /// </summary>
        public string CalculateFileHash()
        {
            return CalculateFileHash(GetReadPath());
        }

        /// <summary>
        /// Does nothing when FileHash is null and the TreeVault check returns false. Otherwise it
        /// recomputes the hash and stores it.
        /// </summary>
        public void UpdateFileHash()
        {
            if (IsFileHashRequiredByFlag() == false && _isFileHashRequiredByTreeVault() == false)
            {
                return;
            }

            var fileHash = CalculateFileHash();

            UpdateDataObject(fileHash);
        }

        /// <summary>
        /// True when FileHash holds any string, so the empty string stored by Postpone still counts
        /// as enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return IsFileHashRequiredByFlag();
            }
        }

        /// <summary>
        /// Unlike UpdateFileHash, this always hashes; storing the resulting string turns the flag
        /// on.
        /// </summary>
        public void EnableCalculation()
        {
            var fileHash = CalculateFileHash();

            UpdateDataObject(fileHash);
        }

        public void DisableCalculation()
        {
            UpdateDataObject(null);
        }

        /// <summary>
        /// Re-reads the per-ID requirement, then stores and returns either a fresh hash or null;
        /// null turns the flag off.
        /// </summary>
        public string OnIsEnabledRequirementsChanged()
        {
            if (_mediaFileDataObject == null)
            {
                return null;
            }

            string hash = _isFileHashRequired(_mediaFileDataObject.ID)
                ? CalculateFileHash()
                : null;

            UpdateDataObject(hash);

            return hash;
        }

        #endregion

        #region IMediaPathService

        public void SetFileHash(string fileHash)
        {
            UpdateDataObject(fileHash);
        }

        /// <summary>
        /// Stores an empty string, which keeps IsEnabled true while holding no real hash.
        /// </summary>
        public void Postpone()
        {
            UpdateDataObject(string.Empty);
        }

        /// <summary>
        /// Hashes the given path and compares the result ordinally with the stored FileHash; a
        /// missing data object gives a stored value of null.
        /// </summary>
        public bool IsEqual(string path)
        {
            var otherHash = CalculateFileHash(path);
            return string.Equals(_mediaFileDataObject?["FileHash"] as string, otherHash, StringComparison.Ordinal);
        }

        public string GetReadPath()
        {
            return GetFullPathToMedia(true);
        }

        public string GetWritePath()
        {
            return GetFullPathToMedia(false);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Writes FileHash only when the new value differs ordinally from the stored one, so
        /// repeated calls with the same hash leave the object untouched.
        /// </summary>
        private void UpdateDataObject(string hash)
        {
            if (_mediaFileDataObject == null)
            {
                return;
            }

            if (string.Equals(_mediaFileDataObject["FileHash"] as string, hash, StringComparison.Ordinal))
            {
                return;
            }

            _mediaFileDataObject["FileHash"] = hash;
        }

        /// <summary>
        /// FileName values already inside the media folder always resolve under
        /// _pathToMediaDirectory. For other names, the read path (byUpload true) is FileName
        /// itself, while the write path maps the name into the media folder.
        /// </summary>
        private string GetFullPathToMedia(bool byUpload)
        {
            if (_mediaFileDataObject == null)
            {
                return null;
            }

            var fileName = _mediaFileDataObject["FileName"] as string;
            if (fileName == null)
            {
                return null;
            }

            if (FileUtils.IsMediaInMediaFolder(fileName))
            {
                return FileUtils.GetMediaFullPath(_pathToMediaDirectory, fileName);
            }

            return byUpload ? fileName :
                FileUtils.GetMediaFullPath(_pathToMediaDirectory, FileUtils.GetMediaPathInMediaFolder(fileName));
        }

        /// <summary>
        /// Returns the media directory together with a relative file path. The path drops its first
        /// "~\\".Length characters and is then checked against FileUtils.IllegalChars.
        /// </summary>
        private (string, string) GetPathFileToMedia()
        {
            if (_mediaFileDataObject == null)
            {
                return (null, null);
            }

            var fileName = _mediaFileDataObject["FileName"] as string;
            if (fileName == null)
            {
                return (null, null);
            }

            if (!FileUtils.IsMediaInMediaFolder(fileName))
            {
                fileName = FileUtils.GetMediaFullPath(_pathToMediaDirectory, FileUtils.GetMediaPathInMediaFolder(fileName));
            }

            // Substring throws ArgumentOutOfRangeException when fileName is shorter than two
            // characters.
            return (_pathToMediaDirectory, FileUtils.GetValidatedFilePath(fileName.Substring("~\\".Length), FileUtils.IllegalChars));
        }

        private static string CalculateFileHash(string path)
        {
            return HashUtil.GetFileMd5(path);
        }

        private bool IsFileHashRequiredByFlag() => _mediaFileDataObject?["FileHash"] is string;

        #endregion

        public (string, string) GetWritePathFile()
        {
            return GetPathFileToMedia();
        }
    }
}
