using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Turns sort descriptors into SQL. A descriptor sorts by its CustomOrderBy expression, else
    /// by its column; a formatter descriptor sorts by the column its formatting function fills
    /// (GetCustomColumnName).
    /// </summary>
    internal static class SortDescriptorHelper
    {
        public class ResultSet
        {
            /// <summary>"FUNC('guid', table.col, ...) AS Formatted_X, ..." for the select list.</summary>
            public string FunctionCallList { get; set; }

            /// <summary>"ORDER BY ..." over the formatted columns and the plain ones.</summary>
            public string OrderByClause { get; set; }

            /// <summary>The guid of each function call and the descriptor whose FormatterParameter it needs.</summary>
            public IDictionary<Guid, SortDescriptor> GlobalParameterGuids { get; } = new Dictionary<Guid, SortDescriptor>();
        }

        /// <summary>
        /// The column that holds a formatter descriptor's value in a sorted table:
        /// "Formatted_" + its column (or function) name. Null for a null descriptor.
        /// </summary>
        public static string GetCustomColumnName(SortDescriptor sortDescriptor)
        {
            if (sortDescriptor == null)
                return null;
            return "Formatted_" + (sortDescriptor.ColumnName ?? sortDescriptor.FormatterFunctionName);
        }

        /// <summary>
        /// "A ASC, B COLLATE NOCASE DESC": each descriptor with its collation (CollateFunction,
        /// or NOCASE when forced case-insensitive) and direction, without "ORDER BY".
        /// </summary>
        public static string GetSQLClauseRepresentation(this IEnumerable<SortDescriptor> sortDescriptors)
        {
            return string.Join(", ", sortDescriptors.Select(sd => GetOrderTerm(sd,
                !string.IsNullOrEmpty(sd.CustomOrderBy) ? sd.CustomOrderBy : sd.ColumnName ?? GetCustomColumnName(sd))));
        }

        /// <summary>
        /// Each formatter descriptor becomes a function call on tableName's columns, under a new
        /// guid; the ORDER BY sorts by the calls' columns and by the other descriptors as in
        /// GetSQLClauseRepresentation.
        /// </summary>
        public static ResultSet GetSQLClauseRepresentationIncludeFormattingFunction(IEnumerable<SortDescriptor> sortDescriptors,
            string tableName, IList<string> columns)
        {
            var result = new ResultSet();
            string columnsSQL = string.Join(",", columns.Select(column => tableName + "." + column));
            var calls = new List<string>();
            var terms = new List<string>();
            foreach (var sd in sortDescriptors)
            {
                if (string.IsNullOrWhiteSpace(sd.FormatterFunctionName))
                {
                    terms.Add(GetSQLClauseRepresentation(new[] { sd }));
                    continue;
                }

                var guid = Guid.NewGuid();
                result.GlobalParameterGuids[guid] = sd;
                calls.Add(GetCustomFuncCall(sd, guid.ToString(), columnsSQL) + " AS " + GetCustomColumnName(sd));
                terms.Add(GetOrderTerm(sd, GetCustomColumnName(sd)));
            }

            result.FunctionCallList = string.Join(", ", calls);
            result.OrderByClause = "ORDER BY " + string.Join(", ", terms);
            return result;
        }

        /// <summary>
        /// "FUNC('guid', columns, (extra query), ...)": the formatter's function with the guid of
        /// its parameter, the columns and the descriptor's extra queries as scalar subqueries.
        /// </summary>
        public static string GetCustomFuncCall(SortDescriptor sortDescriptor, string parameterGuid, string columns)
        {
            var extraQueries = sortDescriptor.OrderedExtraQueriesToPassAsParameter?.Select(q => ", (" + q.ExtraQuery + ")");
            return sortDescriptor.FormatterFunctionName + "('" + parameterGuid + "', " + columns
                   + (extraQueries != null ? string.Concat(extraQueries) : null) + ")";
        }

        private static string GetOrderTerm(SortDescriptor sd, string expression)
        {
            string collate = sd.CollateFunction
                             ?? (sd.SortOrder == SortDescriptorSortOrder.ForceCaseInsensetive && string.IsNullOrEmpty(sd.CustomOrderBy) ? "NOCASE" : null);
            return expression + (collate != null ? " COLLATE " + collate : null) + (sd.Ascending ? " ASC" : " DESC");
        }
    }
}
