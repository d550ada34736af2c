/*
 * Declares the tree vault side of journaling: a sync Guid, a fork id and the version merged to the
 * tree vault. These are set initially through the SetInitial methods or restored together by
 * RestoreJournaling. Journaling is started, attached or finished. Changes are read from a version,
 * and one variant also opens a new version in the same call. A pending job id and a media upload
 * flag are kept as well.
 */
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
  public interface ITreeVaultJournalExtension
  {
    Guid SyncId { get; }
    string ForkId { get; set; }
    string CurrentJournalVersion { get; }
    string VersionMergedToTreeVault { get; set; }

    string PendingJobId { get; set; }
    void ResetPendingJobId(string jobIdToReset);

    bool IsJournaling { get; }

    string StartJournaling(Guid syncId, string startVersion = null);
    string AttachToJournal(Guid syncId, string startVersion = null);

    void SetInitialMergedToTreeVaultVersion(string initialMergedToCloudVersion);
    void SetInitialMergedToTreeVaultForkId(string forkId);

    void FinishJournaling();

    List<JournalRecord> ChangesItemsFromVersion(string version, bool includeVersionChanges = false);
    (string currentVersionBeforeEvaluation, string currentVersionAfterEvaluation, List<JournalRecord> changes) ChangesItemsFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null);

    bool RestoreJournaling(Guid syncId, string initialMergedToTreeVaultVersion, string forkId);

    bool HasChanges { get; }
    bool IsMediaUploadedToTreeVault { get; set; }
  }
}
