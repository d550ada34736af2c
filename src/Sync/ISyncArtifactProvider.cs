/*
 * Stores artifact rows linking an ftmId to an amtId, with size, optional ftmWID, name, date,
 * description, optional dimensions and timestamps. Rows can be added, listed, looked up by amtId,
 * deleted by amtId, and updated through either id.
 */
#region

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Sync.DataObjects;
using System;
using System.Collections.Generic;

#endregion

namespace FTM.Data.DF.Sync
{
    public interface ISyncArtifactProvider : ISyncProvider
    {
        void AddArtifact(string ftmId, string amtId, long size, long? ftmWID, string name, string date, string description, long? width, long? height, System.DateTime createDate, System.DateTime modifyDate);
        List<Artifact> GetAllArtifacts();
        bool UpdateArtifactFtmId(string currentFtmId, string newFtmId);
        void DeleteArtifact(string amtId);
        Tuple<string, long?, string> GetItemFtmIdWithWID(string amtId);
        long? GetArtifactWatermarkIDByFtmID(string ftmId);
        /// <summary>
        /// The two data updates take the same values and differ only in which id locates the row;
        /// ftmWID defaults to null.
        /// </summary>
        bool UpdateArtifactDataUsingFTMID(string FtmId, string name, string date, string description, long? ftmWID = null);
        bool UpdateArtifactDataUsingAMTID(string AmtId, string name, string date, string description, long? ftmWID = null);
        bool UpdateArtifactDataByAmtIDWithHeightAndHeight(string amtId, long width, long height);
        Artifact GetArtifactsByAmtID(string amtId);
        void UpdateArtifactAmtIDForClientID(string ftmId, string amtId, long size, long? ftmWID, string name, string date, string description, long? width, long? height, System.DateTime createDate, System.DateTime modifyDate);
    }
}
