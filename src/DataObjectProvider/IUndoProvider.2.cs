/*
 * Stores undo snapshots as name-to-value dictionaries and returns a long id on save; reads can
 * delete the entry.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
  public interface IUndoProvider : IDataObjectProvider
  {
    long SaveUndoDataObject(long objectManagerId, IDictionary<string, object> objectData);
    IDictionary<string, object> ReadUndoDataObject(long managerId, long objectId, bool deleteAfterRead);
  }
}
