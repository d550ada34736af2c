/*
 * Declares the source mapping between FTM and AMT ids. Unlike the repository provider, it can also
 * update an existing entry located by FTM id and returns a bool for that update.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.Sync.DataObjects;

namespace FTM.Data.DF.Sync
{
    public interface ISyncSourceProvider : ISyncProvider
    {
        void AddSource(long ftmId, string amtId, DateTime createDate, DateTime modifyDate, int? isTemplate = 1);
        string GetSourceAmtId(long ftmId);
        long GetSourceFtmId(string amtId);
        List<Source> GetAllSources();
        void DeleteSource(string amtId);
        bool UpdateSourceByFTMID(long ftmId, string amtId, DateTime createDate, DateTime modifyDate);
    }
}
