using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    // The fact functions are called as NAME('guid', ID, FactTypeID, Text, PlaceID, Date) and the
    // two place ones with the place's Name or DisplayName as a seventh argument. Each gives the
    // stored column as text.

    /// <summary>FORMAT_FACT_NAME: the name fact's Text as a full name ("John /Smith/" gives "John Smith").</summary>
    [SQLiteFunction(Name = "FORMAT_FACT_NAME", Arguments = 6, FuncType = FunctionType.Scalar)]
    public class FormatFactName : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return NameText.FullName(ToText(args[3]));
        }
    }

    /// <summary>FORMAT_FACT_PLACE: the place name given as the seventh argument.</summary>
    [SQLiteFunction(Name = "FORMAT_FACT_PLACE", Arguments = 7, FuncType = FunctionType.Scalar)]
    public class FormatFactPlace : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return ToText(args[6]);
        }
    }

    /// <summary>FORMAT_FACT_PLACESHORT: the place's display name given as the seventh argument.</summary>
    [SQLiteFunction(Name = "FORMAT_FACT_PLACESHORT", Arguments = 7, FuncType = FunctionType.Scalar)]
    public class FormatFactPlaceShort : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return ToText(args[6]);
        }
    }

    /// <summary>FORMAT_FACT_TEXT: the fact's Text.</summary>
    [SQLiteFunction(Name = "FORMAT_FACT_TEXT", Arguments = 6, FuncType = FunctionType.Scalar)]
    public class FormatFactText : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return ToText(args[3]);
        }
    }

    /// <summary>FORMAT_FACT_DATE: the fact's Date as stored.</summary>
    [SQLiteFunction(Name = "FORMAT_FACT_DATE", Arguments = 6, FuncType = FunctionType.Scalar)]
    public class FormatFactDate : FormattingFunction
    {
        protected override string Format(IDictionary<string, string> values, object[] args)
        {
            return ToText(args[5]);
        }
    }

    /// <summary>FORMAT_FACT_DATE_SIMPLE(date): the date as stored, as text.</summary>
    [SQLiteFunction(Name = "FORMAT_FACT_DATE_SIMPLE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class FormatFactDateSimple : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] == null || args[0] is DBNull ? null : Convert.ToString(args[0], CultureInfo.InvariantCulture);
        }
    }

    /// <summary>FORMAT_PLACE_NAME_SIMPLE(name): the place name as stored.</summary>
    [SQLiteFunction(Name = "FORMAT_PLACE_NAME_SIMPLE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class FormatPlaceNameSimple : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] as string;
        }
    }

    /// <summary>FACT_TYPE_LOCALIZE(id, name): the stored fact type name; no other language is kept.</summary>
    [SQLiteFunction(Name = "FACT_TYPE_LOCALIZE", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class FactTypeLocalize : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[1] as string;
        }
    }
}
