using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Text.RegularExpressions;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    /// <summary>
    /// Base of the functions called as NAME('guid', value1, value2, ...). The guid keys a
    /// parameter in CustomFunctionParameterProvider; a FormattingFunctionParameter names the
    /// values in SentColumnsOrderedList order. When its Parameter is a text holding {Column}
    /// marks, e.g. "{FamilyName}, {GivenName}", the marks are filled in; otherwise each function
    /// gives its plain text.
    /// </summary>
    public abstract class FormattingFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            var parameter = Guid.TryParse(args[0] as string, out Guid key)
                ? CustomFunctionParameterProvider.Instance[key] as FormattingFunctionParameterBase
                : null;
            var columns = (parameter as FormattingFunctionParameter)?.SentColumnsOrderedList;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; columns != null && i < args.Length && i <= columns.Count; i++)
                values[columns[i - 1]] = ToText(args[i]);

            if (parameter?.Parameter is string template && template.IndexOf('{') >= 0)
                return Regex.Replace(template, @"\{(\w+)\}", m => values.TryGetValue(m.Groups[1].Value, out string v) ? v : null).Trim();

            return Format(values, args);
        }

        /// <param name="values">Column name to value text.</param>
        /// <param name="args">All arguments, args[0] being the guid.</param>
        protected abstract string Format(IDictionary<string, string> values, object[] args);

        protected static string ToText(object value)
        {
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected static string Value(IDictionary<string, string> values, string column)
        {
            return values.TryGetValue(column, out string value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        }
    }

    /// <summary>
    /// FORMAT_PERSON_NAME('guid', person columns...): FullName, else GivenName FamilyName
    /// NameSuffix.
    /// </summary>
    [SQLiteFunction(Name = "FORMAT_PERSON_NAME", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class FormatPersonName : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return Value(values, "FullName")
                   ?? NameText.Join(" ", Value(values, "GivenName"), Value(values, "FamilyName"), Value(values, "NameSuffix"));
        }
    }

    /// <summary>
    /// FORMAT_MASTER_SOURCE('guid', master source columns...): the Title.
    /// </summary>
    [SQLiteFunction(Name = "FORMAT_MASTER_SOURCE", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class FormatMasterSource : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return Value(values, "Title");
        }
    }

    /// <summary>
    /// FORMAT_SOURCE('guid', source columns...): the Footnote, else the PageNumber.
    /// </summary>
    [SQLiteFunction(Name = "FORMAT_SOURCE", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class FormatSource : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return Value(values, "Footnote") ?? Value(values, "PageNumber");
        }
    }

    /// <summary>
    /// FORMAT_RELATIONSHIP('guid', ID, Person1FormattedString, Person2FormattedString): the two
    /// partners joined by " &amp; ", or the one present.
    /// </summary>
    [SQLiteFunction(Name = "FORMAT_RELATIONSHIP", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class FormatRelationship : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return NameText.Join(" & ", Value(values, "Person1FormattedString"), Value(values, "Person2FormattedString"));
        }
    }
}
