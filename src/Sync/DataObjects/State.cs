/*
 * A plain data holder for one sync state: the syncing flag, file and sync identifiers, status and
 * type codes, start, end and last-sync times, error details, and the tree's name, id, modified
 * time and rights, with no logic of its own.
 */
using System;

namespace FTM.Data.DF.Sync.DataObjects
{
    public class State
    {
        public bool IsSyncing { get; set; }
        public Guid FileId { get; set; }
        public Guid FtmId { get; set; }
        public int SyncStatus { get; set; }
        public DateTime SyncStart { get; set; }
        public DateTime SyncEnd { get; set; }
        public int SyncType { get; set; }
        public int LocaleId { get; set; }
        public DateTime LastSync { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string TreeName { get; set; }
        public long TreeId { get; set; }
        public DateTime TreeModified { get; set; }
        public int TreeRights { get; set; }
        public int HintsSyncState { get; set; }
    }
}
