/*
 * Internal data object that can accept a dictionary of changes pending for save.
 */
using FTM.Data.DF.DataObjects;
using System.Collections.Generic;

namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
    internal interface ISQLiteDataObject : IDataObject
    {
        void ApplyChangesPendingForSave(Dictionary<string, object> pendingChanges);
    }
}
