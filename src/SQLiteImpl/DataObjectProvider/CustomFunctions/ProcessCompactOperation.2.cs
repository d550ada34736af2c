/*
 * Implements a variable-argument SQL scalar function whose first argument names an operation and
 * whose instance keeps state between calls. CONTINUE calls gather one column's new and old values
 * per call into two maps, END and END_OLD turn each map into JSON and clear it, and
 * CHECK_UPDATE_DATA_EXISTS tells whether new values are pending. INSERT serialises name/value
 * pairs from a single call, DELETE remembers an ID that lets immediately following CONTINUE calls
 * skip matching ID columns, and RESET clears all state.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.Utils;
using FTM.Shared.CloudSerialization;
using FTM.Shared.CloudSerializationExtension;
using Newtonsoft.Json;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    /// <summary>
    /// PROCESS_A_COMPACT_OPERATION_FUNC
    /// Функция обработки объединённых операций для таблицы 
    /// </summary>
    [SQLiteFunction(Name = "PROCESS_A_COMPACT_OPERATION_FUNC", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class ProcessCompactOperation : SQLiteFunction
    {
        /// <summary>
        /// New column values gathered by CONTINUE; null when nothing is pending, which END,
        /// CHECK_UPDATE_DATA_EXISTS and the next CONTINUE test for.
        /// </summary>
        private Dictionary<string, object> _agregatedObjects;
        /// <summary>
        /// Old values gathered alongside; END_OLD clears only this map, so END and END_OLD can be
        /// called in either order.
        /// </summary>
        private Dictionary<string, object> _agregatedOldObjects;
        private long _ID;
        /// <summary>
        /// ID from the latest DELETE; INSERT, RESET and any CONTINUE that is not skipped because of
        /// it clear it again.
        /// </summary>
        private long? _deletedID;

        private readonly ValuesDataConverter _valuesDataConverter;

        public ProcessCompactOperation()
        {
            // Created once with a null argument; its TableName is set before each END or END_OLD
            // serialisation.
            _valuesDataConverter = new ValuesDataConverter(null);
        }

        public override object Invoke(object[] args)
        {
            string operation = Convert.ToString(args[0]);
            // A null or blank operation returns SQL NULL without touching any state.
            if (string.IsNullOrWhiteSpace(operation))
            {
                return null;
            }

            long recordID = 0;
            // Only these operations carry a record ID in args[1]; if it cannot be read as a 64-bit
            // integer, the call returns null and leaves state unchanged, even for END, END_OLD and
            // CHECK_UPDATE_DATA_EXISTS, which do not use the ID afterwards.
            if (operation == "CONTINUE" || operation == "END_OLD" || operation == "END" || operation == "CHECK_UPDATE_DATA_EXISTS")
            {
                try
                {
                    recordID = IntegralUnboxing.ToInt64(args[1]);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            object result = null;
            switch (operation)
            {
                case "CONTINUE":
                    {
                        string columnName = Convert.ToString(args[2]);
                        if (string.IsNullOrWhiteSpace(columnName))
                        {
                            return null;
                        }

                        object oldValue = args[4];
                        // Example: after DELETE with 42, a CONTINUE for column PersonID or
                        // ParentId whose old value is 42 returns null, adds nothing and keeps 42
                        // remembered; if the comparison throws, the ID is forgotten and the column
                        // is kept.
                        if (_deletedID != null && columnName.EndsWith("ID", StringComparison.InvariantCultureIgnoreCase))
                        {
                            try
                            {
                                if (IntegralUnboxing.ToNInt64(oldValue) == _deletedID)
                                {
                                    return null;
                                }
                            }
                            catch (Exception)
                            {
                                _deletedID = null;
                            }
                        }
                        // Any CONTINUE that is not skipped forgets the deleted ID, so it affects
                        // only the columns directly after a DELETE.
                        _deletedID = null;

                        // DBNull becomes plain null, so both maps hold null for SQL NULL.
                        if (DBNull.Value.Equals(oldValue))
                        {
                            oldValue = null;
                        }

                        // The first CONTINUE after a reset or END seeds key ID with the record ID;
                        // later CONTINUE calls add to the same map whatever ID they pass.
                        if (_agregatedObjects == null)
                        {
                            _agregatedObjects = new Dictionary<string, object>();
                            _ID = recordID;
                            _agregatedObjects["ID"] = recordID;
                        }

                        if (_agregatedOldObjects == null)
                        {
                            _agregatedOldObjects = new Dictionary<string, object>();
                            _ID = recordID;
                            _agregatedOldObjects["ID"] = recordID;
                        }

                        object currentValue = args[3];
                        if (DBNull.Value.Equals(currentValue))
                        {
                            currentValue = null;
                        }
                        // A column repeated before END overwrites its earlier value in both maps.
                        _agregatedObjects[columnName] = currentValue;
                        _agregatedOldObjects[columnName] = oldValue;
                    }
                    break;
                case "END":
                    {
                        if (_agregatedObjects == null)
                        {
                            return null;
                        }

                        // args[2] supplies the table name; a value that is not a string leaves the
                        // converter's TableName null.
                        _valuesDataConverter.TableName = args[2] as string;

                        result = JsonConvert.SerializeObject(_agregatedObjects, _valuesDataConverter);
                        // Clearing after serialising makes the next CONTINUE start a fresh map and
                        // CHECK_UPDATE_DATA_EXISTS report false.
                        _agregatedObjects = null;
                    }
                    break;
                case "END_OLD":
                    {
                        if (_agregatedOldObjects == null)
                        {
                            return null;
                        }

                        _valuesDataConverter.TableName = args[2] as string;

                        result = JsonConvert.SerializeObject(_agregatedOldObjects, _valuesDataConverter);
                        _agregatedOldObjects = null;
                    }
                    break;
                case "INSERT":
                    {
                        _deletedID = null;
                        Dictionary<string, object> values = new Dictionary<string, object>();
                        // Arguments after the operation are read as name/value pairs: INSERT,
                        // Title, X, Note, NULL yields {"Title":"X"}, since null and DBNull values
                        // are left out; a blank name with a non-null value makes the whole call
                        // return null.
                        for (int i = 1; i < args.Length; i += 2)
                        {
                            object oValue = args[i + 1];
                            if (oValue != null && !DBNull.Value.Equals(oValue))
                            {
                                string key = Convert.ToString(args[i]);
                                if (string.IsNullOrWhiteSpace(key))
                                {
                                    return null;
                                }
                                values[key] = oValue;
                            }
                        }
                        // Uses Newtonsoft's BinaryConverter instead of the table-aware converter
                        // used by END and END_OLD.
                        result = JsonConvert.SerializeObject(
                            values,
                            Formatting.None,
                            new BinaryConverter()
                            );
                    }
                    break;
                // RESET returns null and empties both maps, the stored ID and the deleted ID, so
                // the next sequence starts from nothing.
                case "RESET":
                    _agregatedObjects = null;
                    _agregatedOldObjects = null;
                    _ID = 0;
                    _deletedID = null;
                    break;
                case "DELETE":
                    // DELETE reads its ID from args[2], not args[1], and returns null.
                    _deletedID = IntegralUnboxing.FromDbToNInt64(args[2]);
                    break;
                case "CHECK_UPDATE_DATA_EXISTS":
                    // True while CONTINUE has gathered new values that END has not yet emitted,
                    // regardless of the old-value map.
                    result = _agregatedObjects != null;
                    break;
            }

            // Operations not matched above fall through and return null.
            return result;
        }
    }
}
