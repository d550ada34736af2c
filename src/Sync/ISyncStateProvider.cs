using System;
using FTM.Data.DF.Sync.DataObjects;

namespace FTM.Data.DF.Sync
{
    /// <summary>
    /// Declares how the sync State record is added, read, updated, reset or deleted. GetState's
    /// flag selects a restore entry, which is handled when sync files are restored under a new FTM
    /// id.
    /// </summary>
    public interface ISyncStateProvider
    {
        void AddState(State state);
        Guid? GetFtmId();
        State GetState(bool getRestoreEntry = false);
        void UpdateState(State state);
        void DeleteState();
        void ResetSyncState();
        bool Exists();
        bool UpdateForSyncFilesRestore(Guid newFtmId);
        bool RemoveRestoreStateEntry();
        void ClearMappings();
        void AddDropTableToJournal();
    }
}
