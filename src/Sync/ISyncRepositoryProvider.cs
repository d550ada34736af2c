/*
 * Declares the repository mapping between long FTM ids and string AMT ids, recording create and
 * modify dates on add, with isTemplate defaulting to 1.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.Sync.DataObjects;

namespace FTM.Data.DF.Sync
{
    public interface ISyncRepositoryProvider : ISyncProvider
    {
        void AddRepository(long ftmId, string amtId, DateTime createDate, DateTime modifyDate, int? isTemplate = 1);
        void DeleteRepository(string amtId);
        string GetRepositoryAmtId(long ftmId);
        long GetRepositoryFtmId(string amtId);
        List<Repository> GetAllRepositories();
    }
}
