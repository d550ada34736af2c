/*
 * Extends IJournalProvider with a fork id, tree vault restore and media upload flags.
 * IsMediaAllowed can be reset and has a companion IsMediaAllowedChanged event carrying a bool.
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
