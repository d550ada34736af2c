/*
 * Controls a change journal bound to a sync id. Journaling is started or attached with an optional
 * start version, and FinishJournaling ends it. Recorded changes are read as JournalRecord lists
 * from a given version; one variant also begins a new current version and returns its start and
 * stop. Properties track the merged version, fork id, pending job id and a media-uploaded flag.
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
        (string currentVersionStart, string currentVersionStop, List<JournalRecord> changes) ChangesItemsFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null);
        /// <summary>
        /// Takes in one call the sync id, merged version and fork id that the separate setters also
        /// accept, and reports success as a bool.
        /// </summary>
        bool RestoreJournaling(Guid syncId, string initialMergedToTreeVaultVersion, string forkId);
        bool HasChanges { get; }
        bool IsMediaUploadedToTreeVault { get; set; }
    }
}
