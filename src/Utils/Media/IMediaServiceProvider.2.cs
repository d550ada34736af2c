using System;
using System.IO;

namespace FTM.Data.DF.Utils.Media
{
  /// <summary>
  /// Keeps a media file's hash; when disabled, the caller must report path changes through
  /// OnIsEnabledRequirementsChanged.
  /// </summary>
  public interface IMediaHashService
  {
    /// <summary>
    /// Get the hash of the media file. May calculate the hash if it wasn't calculated yet.
    /// </summary>
    string CalculateFileHash();
    
    /// <summary>
    /// Calculate (unconditionally) and update the hash of the media file.
    /// </summary>
    void UpdateFileHash();

    /// <summary>
    /// Query the state of the service
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Enable the service. The service will use the current path to calculate the hash from that moment.
    /// </summary>
    void EnableCalculation();

    /// <summary>
    /// After this call the hash is not calculated until EnableCalculation is called again.
    /// </summary>
    void DisableCalculation();

    /// <summary>
    /// Mandatory method to call when any of the service dependencies to IsEnabled changed, e.g. path.
    /// This service won't observe the dependencies changes, it's your responsibility to call this method.
    /// </summary>
    string OnIsEnabledRequirementsChanged();

    /// <summary>
    /// Mandatory method to call to set the file hash without service's own calculation; typically used for hashes received from Cloud service / local file.
    /// </summary>
    void SetFileHash(string fileHash);

    /// <summary>
    /// Ask the service not to recalculate the hash during some operation.
    /// Used for process multiple additions at once; calling of this function followed by call of SetFileHash is the common use case.
    /// </summary>
    void Postpone();

    /// <summary>
    /// Check if the hash is equal for the path provided.
    /// </summary>
    /// <returns>true/false</returns>
    bool IsEqual(string path);
  }


  /// <summary>
  /// Provides services related to paths for read/write depending on media encryption state.
  /// </summary>
  public interface IMediaPathService
  {
    /// <summary>
    /// Get path to the file for reading, the path depends on whether the file is encrypted, or not.
    /// If the path is used for a short-time reading, e.g. zoomers, just call this method immediately before the opening of the file:
    /// *fr = File.OpenRead(serviceInstance.GetReadPath());
    /// </summary>
    /// <returns>path to the file combined with DocumentPath</returns>
    string GetReadPath();

    /// <summary>
    /// Get path which should be used to open non-encrypted file for temporary not-encrypted writing.
    /// Typically after client operations with temporary file,
    /// call to SetFileHash is needed to inform the service about the file change.
    /// </summary>
    /// <returns>path to the file combined with DocumentPath</returns>
    string GetWritePath();

    /// <summary>
    /// Get path to a non-encrypted temporary file for writing + the path to an encrypted file.
    /// Typically as a next step after client operations,
    /// call to SetFileHash is needed to inform the service about the file change, followed by calling the encrypting service.
    /// </summary>
    /// <returns>path to the file combined with DocumentPath</returns>
    ValueTuple<string, string> GetWritePathFile();
  }

  /// <summary>
  /// The common service which creates other services for client code.
  /// </summary>
  public interface IMediaServiceProvider
  {
    /// <summary>
    /// Each call gives a service bound to one media id and directory, so a new service is needed if
    /// the directory changes.
    /// </summary>
    IMediaHashService GetHashService(long id, string pathToMediaDirectory);
    IMediaPathService GetPathService(long id, string pathToMediaDirectory);
  }
}
