/*
 * Converts dictionaries of column values to a compact JSON string and back. On the way out,
 * SerializeDictionary with a table name first copies the dictionary and turns Guid fields of a few
 * tables into byte arrays, which ConvertValuesData writes as strings with the "base64:" prefix. On
 * the way in, DeserializeDictionary parses with Json.NET, restores those fields to Guid, and turns
 * known date fields holding whole numbers back into UTC DateTime values. The Patch and Unpatch
 * switches list the same tables and fields, and they must stay in step for values to round-trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Threading;

namespace FTM.Data.DF.Utils {
    public static class DataObjectDictionarySerializer {
        #region Patch support

        private static readonly string Base64Prefix = "base64:";
        private const string EmptyValuesData = @"{}";

        /// <summary>
        /// Works on a copy, so the caller's dictionary keeps its Guid values. A null input gives
        /// null, which ConvertValuesData writes as "{}". Tables that are not listed pass through
        /// unchanged.
        /// </summary>
        static IDictionary<string, object> PatchValues(string tableName, IDictionary<string, object> values) {
            if (values == null)
                return null;

            var tempValues = new Dictionary<string, object>(values);

            switch (tableName) {
                case "Person":
                    PatchField(tempValues, "PersonGUID");
                    break;
                case "Sync_State":
                    PatchField(tempValues, "FileId");
                    PatchField(tempValues, "FtmId");
                    break;

                case "MediaFile":
                    PatchField(tempValues, "GUID");
                    break;
                case "Sync_Media":
                    PatchField(tempValues, "AMTId");
                    PatchField(tempValues, "UserDocStoreFileId");
                    break;
            }

            return tempValues;
        }

        /// <summary>
        /// Changes the dictionary in place, reversing PatchValues for the same table and field
        /// list.
        /// </summary>
        public static void UnpatchValues(string tableName, IDictionary<string, object> values) {
            switch (tableName) {
                case "Person":
                    UnpatchField(values, "PersonGUID");
                    break;
                case "Sync_State":
                    UnpatchField(values, "FileId");
                    UnpatchField(values, "FtmId");
                    break;

                case "MediaFile":
                    UnpatchField(values, "GUID");
                    break;
                case "Sync_Media":
                    UnpatchField(values, "AMTId");
                    UnpatchField(values, "UserDocStoreFileId");
                    break;
            }
        }

        /// <summary>
        /// Example: "Note" yields CreateDate, ModifyDate and UpdateDate; "Task" yields only
        /// UpdateDate; any other unlisted table yields CreateDate and UpdateDate.
        /// </summary>
        static IEnumerable<string> GetFieldNamesToUnpatchDatetime(string tableName) {
            if (tableName != "Task")
                yield return "CreateDate";
            if (tableName == "HistoryList")
                yield return "HistoryDate";
            if (tableName == "Note")
                yield return "ModifyDate";
            yield return "UpdateDate";
        }

        static void UnpatchDatetimeValues(string tableName, IDictionary<string, object> values) {
            foreach (var fieldName in GetFieldNamesToUnpatchDatetime(tableName)) {
                object val;
                if (values.TryGetValue(fieldName, out val)) {
                    // Json.NET reads JSON integers as long, so only numeric epoch values are
                    // converted. A missing field or a value of another type is left as it is.
                    if (val is long) {
                        var lvalue = (long)val;
                        values[fieldName] = SQLiteDateTimeConverter.FromUnixEpochTime(lvalue).ToUniversalTime();
                    }
                }
            }
        }

        static void PatchField(IDictionary<string, object> values, string fieldName) {
            // Fields that are absent, null or not a Guid are left alone, so patching a dictionary
            // twice changes nothing the second time.
            if (values.ContainsKey(fieldName) && values[fieldName] is Guid)
                values[fieldName] = ((Guid)values[fieldName]).ToByteArray();
        }

        static void UnpatchField(IDictionary<string, object> values, string fieldName) {
            if (!values.ContainsKey(fieldName))
                return;

            // A JSON string never parses to a byte array, so this branch serves dictionaries
            // passed straight to UnpatchValues. new Guid throws unless the array has exactly 16
            // bytes.
            var byteVal = values[fieldName] as byte[];
            if (byteVal != null) {
                values[fieldName] = new Guid(byteVal);
                return;
            }

            var strVal = values[fieldName] as string;
            // This is the form ConvertValuesData gives a byte array, so the prefix is cut off and
            // the rest decoded. Strings without the prefix stay strings.
            if (strVal != null && strVal.StartsWith(Base64Prefix)) {
                var filteredStrVal = strVal.Substring(Base64Prefix.Length);
                values[fieldName] = new Guid(Convert.FromBase64String(filteredStrVal));
            }
        }

        #endregion

        public static IDictionary<string, object> DeserializeDictionary(string tableName, string json) {
            var values = JsonConvert.DeserializeObject<IDictionary<string, object>>(json);
            if (values != null) {
                UnpatchValues(tableName, values);
                UnpatchDatetimeValues(tableName, values);
            }

            return values;
        }

        public static string SerializeDictionary(string tableName, IDictionary<string, object> dict) {
            return ConvertValuesData(PatchValues(tableName, dict));
        }
        public static string SerializeDictionary(IDictionary<string, object> dict) {
            return ConvertValuesData(dict);
        }

        /// <summary>
        /// Each thread gets one builder, which is reused and cleared on each call, so concurrent
        /// callers never share a buffer. ToString copies the result out before the builder is
        /// reused.
        /// </summary>
        static readonly ThreadLocal<StringBuilder> JsonStringBuilder = new ThreadLocal<StringBuilder>(() => new StringBuilder(1024));

        static string ConvertValuesData(IDictionary<string, object> dict) {
            // Both null and an empty dictionary give "{}".
            if (dict?.Any() != true)
                return EmptyValuesData;

            var builder = JsonStringBuilder.Value;
            builder.Clear();

            builder.Append('{');
            bool first = true;
            foreach (var keyValue in dict) {
                if (!first) {
                    builder.Append(',');
                } else {
                    first = false;
                }

                builder.Append('\"');
                // Keys are written without escaping, so they must not contain quotes or
                // backslashes.
                builder.Append(keyValue.Key);
                builder.Append('\"');
                builder.Append(':');

                switch (keyValue.Value) {
                    case null:
                        builder.Append("null");
                        break;

                    // Cases are tried from top to bottom. Enum comes before the numeric cases, so
                    // an enum is written as its int value; for example, a member with value 3
                    // becomes 3.
                    case bool val:
                        builder.Append(val ? "true" : "false");
                        break;

                    case Enum enumElement:
                        builder.Append(Convert.ToInt32(enumElement));
                        break;

                    case string val:
                        builder.Append('\"');

                        foreach (var ch in val) {
                            switch (ch) {
                                case '\"':
                                case '\\':
                                // The slash is escaped too, so "a/b" is written as "a\/b", which
                                // JSON parsers read back as "a/b".
                                case '/':
                                    builder.Append('\\');
                                    builder.Append(ch);
                                    break;
                                case '\b':
                                    builder.Append("\\b");
                                    break;
                                case '\t':
                                    builder.Append("\\t");
                                    break;
                                case '\n':
                                    builder.Append("\\n");
                                    break;
                                case '\f':
                                    builder.Append("\\f");
                                    break;
                                case '\r':
                                    builder.Append("\\r");
                                    break;
                                default:
                                    if (ch < ' ' || ch == '\'') {
                                        builder.AppendFormat("\\u{0:x4}", (int)ch);
                                    } else {
                                        builder.Append(ch);
                                    }
                                    break;
                            }
                        }

                        builder.Append('\"');
                        break;

                    case int val:
                        builder.Append(val);
                        break;

                    case long val:
                        builder.Append(val);
                        break;

                    case uint val:
                        builder.Append(val);
                        break;

                    // Dates become numbers from SQLiteDateTimeConverter. UnpatchDatetimeValues
                    // turns them back into UTC DateTime only for the fields it lists.
                    case DateTime val:
                        builder.Append(SQLiteDateTimeConverter.ToUnixEpochTime(val));
                        break;

                    case DateTimeOffset val:
                        builder.Append(SQLiteDateTimeConverter.ToUnixEpochTime(val));
                        break;

                    // Byte arrays get the base64 prefix so UnpatchField can tell them apart from
                    // ordinary strings.
                    case byte[] val:
                        builder.Append('\"');
                        builder.Append(Base64Prefix);
                        builder.Append(Convert.ToBase64String(val));
                        builder.Append('\"');
                        break;
                    // Any other type, such as a Guid, double or short, is written as its ToString
                    // text inside quotes with no escaping, so it reads back as a string.
                    default:
                        builder.Append('\"');
                        builder.Append(keyValue.Value);
                        builder.Append('\"');
                        break;
                }
            }
            builder.Append('}');

            return builder.ToString();
        }
    }
}
