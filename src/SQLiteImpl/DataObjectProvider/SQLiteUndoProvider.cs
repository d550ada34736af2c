/*
 * Keeps undo snapshots of data objects as JSON blobs in a temporary SQLite table, keyed by the
 * manager's table ID and the object's ID. Saving re-creates the table first when it is gone. Each
 * save adds a new row, so one object can have several snapshots. Reading takes the newest snapshot
 * and can remove it, which lets successive reads step back through them.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Shared;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.Utils;
using FTM.Shared.CloudSerialization;
using Newtonsoft.Json;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    class SQLiteUndoProvider : SQLiteDataObjectProvider, IUndoProvider
    {
        /// <summary>
        /// Serializes the check-and-create step in SaveUndoDataObject.
        /// </summary>
        private readonly object _tableLock = new object();

        // Dates, GUIDs and byte arrays come back as they went in.
        private static readonly JsonSerializerSettings _valuesSettings = new JsonSerializerSettings { Converters = { new ValuesDataConverter() } };

        public override string TableName => "UndoObjects";

        public SQLiteUndoProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            CreateUndoTable();
        }

        private void CreateUndoTable()
        {
            try
            {
                MainOperationQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    // A temporary table lives only as long as the SQLite connection that made it,
                    // so snapshots do not outlast that connection. IF NOT EXISTS lets the
                    // statement run again without error.
                    string sqlObject = "CREATE TEMPORARY TABLE IF NOT EXISTS " + TableName + " (ID INTEGER PRIMARY KEY,TableID INTEGER,ObjectID INTEGER,ObjectData BLOB)";

                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sqlObject;
                        command.ExecuteNonQuery();
                    }
                });
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to create undo table.", e);
            }
        }

        public long SaveUndoDataObject(long objectManagerId, IDictionary<string, object> objectData)
        {
            lock (_tableLock)
            {
                if (!IsTempTableExists()) // if someone drops table
                    CreateUndoTable();
            }

            try
            {
                // objectData must hold an "ID" entry. The whole dictionary, ID included, is stored
                // as the blob.
                var data = new Dictionary<string, object>
                {
                    { "TableID", objectManagerId},
                    { "ObjectID", objectData["ID"]},
                    { "ObjectData", ConvertDictionaryToBinary(objectData) }
                };
                return CreateObjectWithData(data);
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to save undo object.", e);
            }
        }

        public IDictionary<string, object> ReadUndoDataObject(long managerId, long objectId, bool deleteAfterRead)
        {
            if (!IsTempTableExists())
                return null;

            try
            {
                // Newest first: with snapshots saved as rows 3 and 7 for the same object, row 7 is
                // read. When deleteAfterRead is set, row 7 is removed, so the next read gets row
                // 3.
                string sqlFilter = "TableID = ? AND ObjectID = ? ORDER BY ID DESC";
                object[] parameters = new object[2] { managerId, objectId };
                IDataObject obj = GetObjectByFilter(sqlFilter, parameters);
                byte[] objBytes = obj?["ObjectData"] as byte[];
                // A missing table, row or blob gives null.
                if (objBytes == null) return null;

                var data = ConverBinaryToDictionary(objBytes);
                if (deleteAfterRead && data != null)
                {
                    RemoveObject(((object)obj["ID"]).ToInt32());
                }
                return data;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to read undo object.", e);
            }
        }

        private static byte[] ConvertDictionaryToBinary(IDictionary<string, object> objectData)
        {
            return SerializationUtils.SerializeToBytes(objectData, _valuesSettings);
        }

        private static IDictionary<string, object> ConverBinaryToDictionary(byte[] objBytes)
        {
            return SerializationUtils.Deserialize<IDictionary<string, object>>(objBytes, _valuesSettings);
        }
    }
}
