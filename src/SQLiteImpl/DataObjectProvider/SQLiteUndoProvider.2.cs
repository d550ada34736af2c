/*
 * Keeps undo snapshots of data objects in a temporary SQLite table. Each row holds the owning
 * manager id, the object id and the object's values serialized to bytes. Saving recreates the
 * table if it no longer exists, and reading fetches the newest snapshot for a manager/object pair
 * and can delete it afterwards. Two Json.NET converters follow: one writes byte arrays as prefixed
 * Base64 strings and reads them back, the other writes DateTime and DateTimeOffset values as Unix
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Shared;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    #region class SQLiteUndoProvider

    /// <summary>
    /// Implementation of <see cref="IUndoProvider"/> for SQLite data base
    /// </summary>
    internal class SQLiteUndoProvider :
        SQLiteDataObjectProvider,
        IUndoProvider
    {
        public override string TableName
        {
            get
            {
                return "UndoObjects";
            }
        }

        /// <summary>
        /// Guards the exists-check-and-create step in SaveUndoDataObject. Reads do not take this
        /// lock.
        /// </summary>
        private readonly object _tableLock = new object();

        public SQLiteUndoProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            // If the database is closed at construction, no table is created here, and the next
            // save creates it.
            CreateUndoTable();
        }

        private void CreateUndoTable()
        {
            try
            {
                MainOperationQueue.ExecuteSync((SQLiteConnection conn) =>
                {
                    // SQLiteConnection is null when database is closed.
                    if (conn == null)
                    {
                        return; // Do nothing
                    }

                    // As a temporary table, it lives only as long as the connection. ID INTEGER
                    // PRIMARY KEY is the rowid, so newer snapshots normally get larger IDs, which
                    // ReadUndoDataObject relies on to find the newest.
                    string sql = "CREATE TEMPORARY TABLE IF NOT EXISTS " + TableName + " "
                    + "(ID INTEGER PRIMARY KEY,"
                    + "TableID INTEGER,"
                    + "ObjectID INTEGER,"
                    + "ObjectData BLOB)";

                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                });
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to create undo table.", e);
            }
        }

        /// <summary>
        /// Returns the new row's id from CreateObjectWithData. objectData must contain an "ID"
        /// entry. The whole dictionary, ID included, is serialized into ObjectData.
        /// </summary>
        public long SaveUndoDataObject(long objectManagerId, IDictionary<string, object> objectData)
        {
            // Table must be accessible for operations insert, delete.

            lock (_tableLock)
            {
                // Table was destroyed after an operation unsuccessfully finished.
                if (!IsTempTableExists())
                {
                    CreateUndoTable();
                }
            }

            try
            {
                var values = new Dictionary<string, object>()
                {
                    { "TableID", objectManagerId },
                    { "ObjectID", objectData["ID"] },
                    { "ObjectData", ConvertDictionaryToBinary(objectData) }
                };

                return CreateObjectWithData(values);
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to save undo object.", e);
            }

        }

        public IDictionary<string, object> ReadUndoDataObject(long managerId, long objectId, bool deleteAfterRead)
        {
            // Without the table there can be no snapshot, so the method returns null.
            if (!IsTempTableExists())
            {
                return null;
            }

            try
            {
                // ORDER BY ID DESC picks the most recently saved snapshot when several exist for
                // the same pair, so repeated reads with deletion return them newest first.
                IDataObject undoObject = GetObjectByFilter("TableID = ? AND ObjectID = ? ORDER BY ID DESC", managerId, objectId);

                // A missing row or an ObjectData value that is not a byte array both end the read
                // with null.
                byte[] objectData = (undoObject != null ? undoObject["ObjectData"] : null) as byte[];

                if (objectData == null)
                {
                    return null;
                }

                var result = ConverBinaryToDictionary(objectData);

                // The row is deleted only when deserialization produced a dictionary.
                if (deleteAfterRead && result != null)
                {
                    RemoveObject(undoObject["ID"].ToInt32());
                }

                return result;
            }
            catch (SQLiteException e)
            {
                throw new DataIsNotAvailableException("Failed to read undo object.", e);
            }
        }

        private static byte[] ConvertDictionaryToBinary(IDictionary<string, object> objectData)
        {
            return SerializationUtils.SerializeToBytes(objectData, false);
        }

        private static IDictionary<string, object> ConverBinaryToDictionary(byte[] objBytes)
        {
            return SerializationUtils.Deserialize<IDictionary<string, object>>(objBytes, false);
        }

    }

    #endregion

    #region class BinaryConverter

    // Helps to serialize byte[] in JSON. Converter finds "base64:" in the beginning of the value - informaing deserailization algorithm that the value is byte[]
    public class BinaryConverter : Newtonsoft.Json.JsonConverter
    {
        /// <summary>
        /// Marker placed in front of the Base64 text. Any JSON string starting with it is read back
        /// as a byte array.
        /// </summary>
        private const string Base64 = "base64:";

        /// <summary>
        /// Writes byte arrays as the marker plus Base64, for example bytes 1, 2, 3 become
        /// "base64:AQID". Every other value is written directly through writer.WriteValue.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            var bytes = value as byte[];

            // Serialize object to string with "base64:" prefix or just as object.

            if (bytes != null)
            {
                serializer.Serialize(writer, Base64 + Convert.ToBase64String(bytes), typeof(string));
            }
            else
            {
                writer.WriteValue(value);
            }
        }

        /// <summary>
        /// Reads by token kind: a string is either decoded into bytes or returned as is; an object
        /// is populated into an instance; null gives null; an array is loaded as a JToken; anything
        /// else is returned as the reader's raw value.
        /// </summary>
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // If the value was serilized with "base64:" prefix - returns deserialized byte array, othervise returns the value as a string. 
            if (reader.Value != null && reader.ValueType == typeof(string))
            {
                var value = reader.Value as string;
                if (value != null && value.StartsWith(Base64))
                {
                    // Strips the marker and decodes the rest. Text after the marker that is not
                    // valid Base64 makes Convert.FromBase64String throw FormatException.
                    return Convert.FromBase64String(value.Substring(Base64.Length));
                }
                return value;
            }

            // For Object type values does deserialization of value into existingValue

            if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
            {
                // Without an existing instance, one is created through the contract's default
                // creator for objectType, then filled from the JSON object.
                existingValue = existingValue ?? serializer.ContractResolver.ResolveContract(objectType).DefaultCreator();
                serializer.Populate(reader, existingValue);
                return existingValue;
            }

            // For Null type values returns null.

            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null)
            {
                return null;
            }

            if (reader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
            {
                // Arrays are kept as a JToken tree rather than converted to a typed collection.
                return Newtonsoft.Json.Linq.JToken.Load(reader);
            }

            // Other values are returned as they are.

            return reader.Value;
        }

        public override bool CanConvert(Type objectType)
        {
            // Because object is included, every value typed as object passes through this
            // converter.
            return (objectType == typeof(byte[]) || objectType == typeof(string) || objectType == typeof(object));
        }

    }

    #endregion

    #region class DateTimeConverter

    // Serializes DateTime and DateTimeOffset as Unix time!
    public class DateTimeConverter : Newtonsoft.Json.JsonConverter
    {
        internal static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A DateTime becomes whole seconds from the Unix epoch, and a DateTimeOffset becomes
        /// fractional seconds. Any other value writes nothing.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // Converts value of DateTime and DateTimeOffset types into Unix time

            if (value is DateTime)
            {
                long seconds = ConvertToUnixTime((DateTime)value);
                serializer.Serialize(writer, seconds);
            }
            else if (value is DateTimeOffset)
            {
                DateTimeOffset dto = (DateTimeOffset)value;
                // DateTimeOffset subtraction compares UTC instants, so the offset is taken into
                // account. For example, 1970-01-01 01:00 at +01:00 gives 0.
                var totalSeconds = dto.Subtract(new DateTimeOffset(UnixEpoch)).TotalSeconds;
                serializer.Serialize(writer, totalSeconds);
            }

        }

        /// <summary>
        /// Reading back is not supported; this converter only writes.
        /// </summary>
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // Not used.
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTimeOffset);
        }

        /// <summary>
        /// For example, 1970-01-02 00:00 UTC gives 86400. Convert.ToInt64 rounds to the nearest
        /// integer and sends halves to even, so 90.5 seconds becomes 90.
        /// </summary>
        public static long ConvertToUnixTime(DateTime dt)
        {
            return Convert.ToInt64(dt.Subtract(UnixEpoch).TotalSeconds);
        }

    }

    #endregion

}
