/*
 * Repairs DynamicFilterItem rows whose FilterJson starts with a fixed header but fails to parse at
 * the Name property. For each such row, the Name text between the header and the last closing
 * quote-brace is re-escaped with JsonConvert.ToString, and the rebuilt JSON is written back. Work
 * runs in the caller's transaction when one is given. Otherwise it runs in a transaction of its
 * own, which is committed only if at least one row was updated.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using FTM.Data.DF.SQLiteImpl;
using Newtonsoft.Json;

namespace FTM.Data.DF.Utils {
    /// <summary>
    /// Workaround for fixing Dynamic Filters JSON string that are stored in database and have invalid Name property in Type IO.Family.FSDynamicFilters.DynamicFilter
    /// Some of such DynamicFilter json stings can be really broken - without brackets, with no Type property, etc. 
    /// </summary>
    public static class FilterJsonNameFixer {
        private const string TableName = "DynamicFilterItem";
        /// <summary>
        /// The LIKE query matches only rows that start with this exact text, so filters with
        /// another Type or SchemaVersion value are never touched.
        /// </summary>
        private const string BrokenFilterJsonStringHeader = "{\"Type\":24,\"SchemaVersion\":1,\"Name\":\"";
        private const string BrokenFilterJsonStringFooter = "\"}";

        private static readonly string SelectFilterJsonQuery =
            $"SELECT ID, FilterJson FROM DynamicFilterItem WHERE FilterJson LIKE '{BrokenFilterJsonStringHeader}%'";

        private static readonly string UpdateFilterJsonQuery =
            "UPDATE DynamicFilterItem SET FilterJson = ? WHERE ID = ?";

        /// <summary>
        /// Find records in DynamicFilterItem table with invalid filter Json string and try to fix them
        /// </summary>
        public static void FixDynamicFilterItems(SQLiteConnection connection, CancellationToken ct,
            SQLiteTransaction extTrans = null) {
            if (ct.IsCancellationRequested)
                return;

            if (!connection.IsTableExist(TableName))
                return;

            // Only a transaction created here is committed or disposed here; a caller's
            // transaction is left for the caller to finish.
            var trans = extTrans ?? connection.BeginTransaction();
            try {
                using (var cmd = connection.CreateCommand()) {
                    cmd.Transaction = trans;
                    cmd.CommandText = SelectFilterJsonQuery;
                    var foundItemsToFix = 0;
                    // Updates run on the same connection and transaction while this reader is
                    // still open.
                    using (var queryReader = cmd.ExecuteReader(ct)) {
                        while (queryReader.Read()) {
                            var filterJsonString = queryReader.GetString(1);

                            try {
                                JsonConvert.DeserializeObject<Dictionary<string, object>>(filterJsonString);
                            } catch (JsonReaderException e) when (e.Path == "Name") {
                                var fixResult = TryFixFilterJsonName(ref filterJsonString);
                                if (fixResult) {
                                    var itemId = queryReader.GetInt32(0);
                                    UpdateFilterJson(connection, trans, itemId, filterJsonString, ct);
                                    foundItemsToFix++;
                                }
                            }
                        }
                    }

                    if (foundItemsToFix > 0 && extTrans == null)
                        trans.Commit();
                }
            } finally {
                if (extTrans == null)
                    trans.Dispose();
            }
        }

        static bool TryFixFilterJsonName(ref string filterJsonString) {
            var trimStart = BrokenFilterJsonStringHeader.Length;
            // trimEnd is the length of the Name text. For example, header + a"b + "} puts the
            // footer at header length + 3, giving 3 and the Name a"b. A missing footer gives -1
            // minus the header length, and an empty Name gives 0; both are rejected.
            var trimEnd = filterJsonString.LastIndexOf(BrokenFilterJsonStringFooter, StringComparison.Ordinal) - trimStart;
            if (trimStart < 0 || trimEnd < 1)
                return false;

            // The rebuilt object keeps only Type, SchemaVersion and Name, and anything after the
            // last footer is dropped. For a"b the result is
            // {"Type":24,"SchemaVersion":1,"Name":"a\"b"}.
            var filteredJsonString =
                string.Format("{{\"Type\":24,\"SchemaVersion\":1,\"Name\":{0}}}",
                JsonConvert.ToString(filterJsonString.Substring(trimStart, trimEnd)));//JsonConvert.ToString auto adds name quotes!

            // The rebuilt text is parsed once more, and the caller's string is replaced only when
            // it parses.
            try {
                JsonConvert.DeserializeObject<Dictionary<string, object>>(filteredJsonString);
                filterJsonString = filteredJsonString;
                return true;
            } catch (Exception) {
            }

            return false;
        }

        static void UpdateFilterJson(SQLiteConnection connection, SQLiteTransaction trans, int id,
            string filterJsonString, CancellationToken ct) {
            using (var cmd = connection.CreateCommand()) {
                cmd.Transaction = trans;
                cmd.CommandText = UpdateFilterJsonQuery;
                // Parameters are positional and bind in the order of the ? marks: the new JSON
                // first, then the ID.
                cmd.Parameters.Add(new SQLiteParameter { Value = filterJsonString });
                cmd.Parameters.Add(new SQLiteParameter { Value = id });
                cmd.ExecuteNonQuery(ct);
            }
        }
    }
}
