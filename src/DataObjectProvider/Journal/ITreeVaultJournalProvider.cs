/*
 * Extends IJournalProvider with fork-id and restore calls, two media-upload flags, and an
 * IsMediaAllowed flag whose changes are raised through IsMediaAllowedChanged with a bool payload.
 */
using System;
using FTM.Shared;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
    public interface ITreeVaultJournalProvider : IJournalProvider
    {
        string ForkId { get; set; }
        void SetInitialMergedToTreeVaultForkId(string forkId);
        bool RestoreJournaling(Guid syncId, string initialMergedToTreeVaultVersion, string forkId);
        bool IsMediaUploadedToTreeVault { get; set; }
        bool IsServiceMediaUploaded { get; set; }
        void ResetIsMediaAllowed();
        bool IsMediaAllowed { get; set; }
        event EventHandler<EventArgs<bool>> IsMediaAllowedChanged;
    }
}
