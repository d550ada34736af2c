/*
 * Declares the person mapping between long FTM ids and string AMT ids, with synchronous and
 * Task-based AMT id lookups and a FamilySearch id that can be changed later. AddPerson's
 * isTemplate defaults to 1.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FTM.Data.DF.Sync.DataObjects;

namespace FTM.Data.DF.Sync
{
    public interface ISyncPersonProvider : ISyncProvider
    {
        string GetPersonAmtId(long ftmId);
        Task<string> GetPersonAmtIdAsync(long ftmId);
        long GetPersonFtmId(string amtId);
        Tuple<string, string> GetDataPerson(long ftmId);
        List<Person> GetAllPersons();
        void AddPerson(long ftmId, string amtId, string familySearchId, DateTime createDateTime, DateTime modifyDateTime, int? isTemplate = 1);
        void DeletePerson(long ftmId);
        void UpdateFamilySearchId(long ftmId, string newFamilysearchId);
    }
}
