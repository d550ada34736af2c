/*
 * Declares note storage for sync, where a note is located by its AMT id or by its owner: an owner
 * id, an owner type defaulting to 0, and a research-note flag. Two bool-returning methods rewrite
 * a note's AMT id.
 */
using System;
using FTM.Data.DF.Sync.DataObjects;

namespace FTM.Data.DF.Sync
{
    public interface ISyncNoteProvider : ISyncProvider
    {
        void DeleteNoteByAmtId(string amtId);
        void DeleteNoteBy(long ownerId, int ownerType = 0, bool isResearchNote = false);
        Note GetNote(long ownerId, int ownerType = 0, bool isResearchNote = false);
        bool UpdateNoteWithBadAmtId(long ownerId, int ownerType, bool isResearchNote, string amtId, string ftmId);
        bool ChangeNoteAmtId(string ftmId, string amtId);
        void AddNote(string amtId, string ftmId, long ownerId, int ownerType, bool isResearchNote, bool isPrivate, DateTime createDate, DateTime modifyDate);
    }
}
