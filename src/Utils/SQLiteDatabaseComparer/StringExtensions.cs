/*
 * Capitalizes the first character of a string and leaves the rest unchanged, so "table" becomes
 * "Table". Null and empty input throw.
 */
using System;
using System.Linq;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public static class StringExtensions
    {
        public static string FirstCharToUpper(this string input)
        {
            switch (input)
            {
                case null: throw new ArgumentNullException(nameof(input));
                case "": throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input));
                // ToUpper here uses the current culture.
                default: return input.First().ToString().ToUpper() + input.Substring(1);
            }
        }
    }
}
