/*
 * Stores undo snapshots as name/value dictionaries under a manager id; reading takes manager and
 * object ids and can delete the stored snapshot.
 */
using FTM.Data.DF.DataObjects;
using System.Collections.Generic;
namespace FTM.Data.DF.DataObjectProvider
{
    public interface IUndoProvider: IDataObjectProvider
    {
        long SaveUndoDataObject(long objectManagerId, IDictionary<string, object> objectData);
        IDictionary<string, object> ReadUndoDataObject(long managerId, long objectId, bool deleteAfterRead);
    }
}
