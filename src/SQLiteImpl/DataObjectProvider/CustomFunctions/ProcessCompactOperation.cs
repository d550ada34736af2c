/*
 * Stateful SQL scalar function that builds JSON for table records across several calls to one
 * instance. The first argument names a step: CONTINUE adds a column's new and old values to two
 * pending dictionaries, END and END_OLD serialize and clear one of them, INSERT serializes
 * key-value argument pairs at once, DELETE remembers an ID that the next CONTINUE skips when it
 * matches, and RESET clears everything. Calls must come in order, CONTINUE rows for one record and
 * then END and END_OLD, because leftover state carries into the next record.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.Utils;
using FTM.Shared.CloudSerialization;
using Newtonsoft.Json;
using MyFamily.Shared;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    [SQLiteFunction(Name = "PROCESS_A_COMPACT_OPERATION_FUNC",
        Arguments = -1, FuncType = FunctionType.Scalar)]
    //SQLiteFunctionAttribute = marks the class as a function that can be called from SQLite,
    //FuncType.Scalar = a function can return only single value.
    public class ProcessCompactOperation : SQLiteFunction
    {
        //operation type
        //"CONTINUE" -> add key value pair to existing dictionary
        //"INSERT" -> create dictionary with parameter keys/values
        //"END" -> end new data
        //"END_OLD" -> end old data
        //"RESET" -> reset collected data
        //"DELETE" -> delete
        //"CHECK_UPDATE_DATA_EXISTS" -> check if the collected dictionary contains key-value pairs
        private Dictionary<string, object> _agregatedObjects;
        /// <summary>
        /// Old values gathered by CONTINUE beside _agregatedObjects; each dictionary is seeded with
        /// the ID on its first CONTINUE and cleared separately by END or END_OLD, so END alone
        /// leaves old values pending.
        /// </summary>
        private Dictionary<string, object> _agregatedOldObjects;
        private long _ID = 0;
        /// <summary>
        /// Set by DELETE and cleared by INSERT, by RESET or by the next CONTINUE that is not
        /// skipped.
        /// </summary>
        private long? _deletedID = null;
        private ValuesDataConverter _valuesDataConverter;
        public ProcessCompactOperation()
        {
            _valuesDataConverter = new ValuesDataConverter();
        }

        public override object Invoke(object[] args)
        {
            // A null or blank step name makes the call return null.
            string operationType = Convert.ToString(args[0]);
            if (String.IsNullOrWhiteSpace(operationType))
                return null;

            //insert and delete are not affected by the "global" chache and we dont need the ID for them
            bool IDisRequired = (operationType == "CONTINUE" || operationType == "END" || operationType == "END_OLD" || operationType == "CHECK_UPDATE_DATA_EXISTS");

            long ID = 0;
            // If reading args[1] as an integer throws, the call returns null and leaves the
            // pending state untouched.
            if (IDisRequired)
            {
                try
                {
                    //get ID
                    ID = args[1].ToInt64();
                }
                catch (Exception) { return null; }
            }

            object result = null;

            // Argument layout per step: CONTINUE takes ID, column, new value, old value; END and
            // END_OLD take ID and table name; INSERT takes alternating keys and values from
            // args[1]; DELETE reads the deleted ID from args[2]. An unknown step returns null.
            switch (operationType)
            {
                case "CONTINUE":
                    string columnName = Convert.ToString(args[2]);
                    if (String.IsNullOrWhiteSpace(columnName))
                        return null;
                    object oldValue = args[4];
                    // Right after DELETE, a column ending in ID in any case, such as ParentId,
                    // whose old value equals the deleted ID is dropped and the marker kept for the
                    // next column. Example: DELETE with 7, then CONTINUE(3, FatherID, null, 7)
                    // records nothing. If the old value can't be converted, the marker is cleared
                    // and the column is recorded.
                    if (_deletedID != null && columnName.EndsWith("ID", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            long? oldID = oldValue.ToNInt64();
                            if (oldID == _deletedID)
                                return null;
                        }
                        catch (Exception)
                        {
                            _deletedID = null;
                        }
                    }

                    _deletedID = null;
                    if (oldValue == DBNull.Value)
                        oldValue = null;
                    // The first CONTINUE after a reset or END seeds the dictionary with the
                    // current ID; later CONTINUE calls reuse it even when they pass a different
                    // ID.
                    if (_agregatedObjects == null)
                    {
                        _agregatedObjects = new Dictionary<string, object>(); ;
                        _ID = ID;
                        _agregatedObjects["ID"] = ID;
                    }

                    if (_agregatedOldObjects == null)
                    {
                        _agregatedOldObjects = new Dictionary<string, object>(); ;
                        _ID = ID;
                        _agregatedOldObjects["ID"] = ID;
                    }

                    object value = args[3];
                    if (value == DBNull.Value)
                        value = null;
                    // Example: CONTINUE(5, Name, Bob, Rob) stores Name=Bob among the new values
                    // and Name=Rob among the old, each with ID 5; a DBNull value is stored as
                    // null.
                    _agregatedObjects[columnName] = value;
                    _agregatedOldObjects[columnName] = oldValue;
                    break;
                // Serializes the pending new values through ValuesDataConverter, with args[2] as
                // the table name; with nothing pending it returns null.
                case "END":
                    if (_agregatedObjects == null)
                        return null;
                    _valuesDataConverter.TableName = args[2] as string;
                    result = JsonConvert.SerializeObject(_agregatedObjects, _valuesDataConverter);
                    _agregatedObjects = null;
                    break;
                case "END_OLD":
                    if (_agregatedOldObjects == null)
                        return null;
                    _valuesDataConverter.TableName = args[2] as string;
                    result = JsonConvert.SerializeObject(_agregatedOldObjects, _valuesDataConverter);
                    _agregatedOldObjects = null;
                    break;
                case "INSERT":
                    _deletedID = null;
                    Dictionary<string, object> insertedObject = new Dictionary<string, object>();
                    // Pairs start at args[1]; a pair with a null or DBNull value is skipped, while
                    // a blank key with a non-null value aborts the step with null.
                    for (int i = 1; i < args.Length; i += 2)
                    {
                        object theValue = args[i + 1];
                        if (theValue == null || theValue == DBNull.Value)
                            continue;

                        string theKeyStr = Convert.ToString(args[i]);
                        if (String.IsNullOrWhiteSpace(theKeyStr))
                            return null;
                        insertedObject[theKeyStr] = theValue;
                    }

                    // Serialized without touching the aggregation state; binary values go through
                    // BinaryConverter.
                    result = JsonConvert.SerializeObject(insertedObject, Formatting.None, new BinaryConverter());
                    break;
                case "RESET":
                    _agregatedObjects = null;
                    _agregatedOldObjects = null;
                    _ID = 0;
                    _deletedID = null;
                    break;
                case "DELETE":
                    _deletedID = args[2].FromDbToNInt64();
                    break;
                case "CHECK_UPDATE_DATA_EXISTS":
                    // Reports as a boolean only whether new values are pending; the old-value
                    // dictionary is not checked.
                    result = _agregatedObjects != null;
                    break;
            }

            return result;
        }
    }
}
