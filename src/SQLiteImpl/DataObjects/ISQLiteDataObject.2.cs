/*
 * Combines a data object with an object originator and applies pending changes given as a
 * dictionary.
 */
using System.Collections.Generic;

using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
  interface ISQLiteDataObject : IDataObject, IOriginator<object>
  {
    void ApplyChangesPendingForSave(Dictionary<string, object> pendingChanges);
  }
}
