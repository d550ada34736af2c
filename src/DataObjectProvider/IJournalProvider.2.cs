/*
 * Declares a change journal organised into string-named versions under a sync Guid. Journaling is
 * started, attached to, restored or finished. Changes are read either as dictionaries or as
 * JournalRecord items, for the current version or from a given version. The AndStartNew variants
 * also open a new version and return the version names before and after. Merged changes are
 * applied for a named version, VersionMergedToCloud holds the merged version, and PendingJobId
 * with ResetPendingJobId tracks an outstanding job.
 */
using System;
using System.Collections.Generic;

using FTM.Data.DF.DataObjectProvider.Journal;

namespace FTM.Data.DF.DataObjectProvider
{
  public interface IJournalProvider
  {
    string[] Versions { get; }
    Guid SyncId { get; }
    string CurrentJournalVersion { get; }
    long InternalVersion { get; }

    string VersionMergedToCloud { get; set; }

    string PendingJobId { get; set; }
    void ResetPendingJobId(string jobIdToReset);

    bool IsJournaling { get; }
    bool IsJournalExist();

    string StartJournaling(Guid syncId, string startVersion = null);

    void SetInitialMergedToCloudVersion(string initialMergedToCloudVersion);

    void FinishJournaling();

    bool RestoreJournal(Guid syncId, string startVersion = null);

    string AttachToJournal(Guid syncId, string startVersion = null);

    bool HasChanges { get; }
    event EventHandler<bool> HasChangesChanged;

    bool HasChangesFromVersion(string version, bool includeVersionChanges = false);

    List<Dictionary<string, object>> CurrentChanges();
    List<Dictionary<string, object>> ChangesFromVersion(string version, bool includeVersionChanges = false);
    (string currentVersionBeforeEvaluation, string currentVersionAfterEvaluation, List<Dictionary<string, object>> changes) ChangesFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null);

    List<JournalRecord> CurrentChangesItems();
    List<JournalRecord> ChangesItemsFromVersion(string version, bool includeVersionChanges = false);
    (string currentVersionBeforeEvaluation, string currentVersionAfterEvaluation, List<JournalRecord> changes) ChangesItemsFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null);

    void ApplyMergedChanges(IEnumerable<JournalRecord> changes, string applyingForVersion);
    string StartNewJournalVersion(string nextCurrentVersion = null);
    Dictionary<string, long> GetMaxIDs();
    long GetTotalRecordCount();
    void CollapseLastEmptyVersions();

    void EnsureCloudRelatedTablesAreCreated();
  }
}
