/*
 * Upper-cases the first character of a string for display, such as turning "table" into "Table".
 * It throws on null or empty input.
 */
using System;
using System.Linq;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public static class StringExtensions
    {
        public static string FirstCharToUpper(this string input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            if (input == string.Empty)
            {
                throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input));
            }

            // ToUpper without arguments uses the current culture; the rest of the string is left
            // unchanged.
            return input.First().ToString().ToUpper() + input.Substring(1);
        }
    }
}
