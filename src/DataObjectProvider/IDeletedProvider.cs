/*
 * Data-object provider for deleted items: callback processing of filtered deletes, a settable and
 * resettable default delete date, and title lookup.
 */
using System;
using FTM.Shared;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IDeletedProvider : IDataObjectProvider
    {
        void FilterAndProcessDeletes(Action<long, int> action, string whereClause, params object[] parameters);

        void SetCustomDefaultDateTimeForDeleteDate(DateTime defaultDateTime);

        void ResetCustomDefaultDateTimeForDeleteDate();

        string GetTitleFromDeletedItem(string deletedItemId, int itemType);
    }
}
