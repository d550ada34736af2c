using System;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    /// <summary>
    /// REGEXP(pattern, text), also reached by "text REGEXP pattern". Case is ignored. A NULL text
    /// does not match.
    /// </summary>
    [SQLiteFunction(Name = "REGEXP", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class RegexpFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            string pattern = Convert.ToString(args[0], CultureInfo.InvariantCulture);
            if (args[1] == null || args[1] is DBNull)
                return false;

            return Regex.IsMatch(Convert.ToString(args[1], CultureInfo.InvariantCulture), pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }

    /// <summary>
    /// STARTSWITH(prefix, text): true when text begins with prefix, ignoring case. A NULL text
    /// gives false.
    /// </summary>
    [SQLiteFunction(Name = "STARTSWITH", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class StartsWithFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[1] == null || args[1] is DBNull)
                return false;

            string prefix = Convert.ToString(args[0], CultureInfo.InvariantCulture) ?? string.Empty;
            return Convert.ToString(args[1], CultureInfo.InvariantCulture)
                .StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// TO_LOWER(text): lower case in the current culture, like string.ToLower() on the C# side.
    /// </summary>
    [SQLiteFunction(Name = "TO_LOWER", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class ToLowerFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return (args[0] as string)?.ToLower();
        }
    }

    /// <summary>
    /// Soundex(name): the four-character American Soundex code ("Robert" and "Rupert" give R163).
    /// Letters outside A-Z are skipped; NULL or a name without such letters gives "", so
    /// Soundex(a) || Soundex(b) stays non-NULL.
    /// </summary>
    [SQLiteFunction(Name = "Soundex", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class SoundexFunction : SQLiteFunction
    {
        // Digit of each letter A..Z; 0 marks vowels and H, W, Y.
        private const string Codes = "01230120022455012623010202";

        public override object Invoke(object[] args)
        {
            string name = (args[0] as string)?.ToUpperInvariant();
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            var code = new StringBuilder(4);
            char last = '0';
            foreach (char c in name)
            {
                if (c < 'A' || c > 'Z')
                    continue;
                char digit = Codes[c - 'A'];
                if (code.Length == 0)
                    code.Append(c);
                else if (digit != '0' && digit != last)
                    code.Append(digit);
                // H and W do not separate two letters of the same code; vowels do.
                if (c != 'H' && c != 'W')
                    last = digit;
                if (code.Length == 4)
                    break;
            }

            return code.Length == 0 ? string.Empty : code.ToString().PadRight(4, '0');
        }
    }

    /// <summary>
    /// PARTIAL_EQUALITY(a, b): true when one text contains the other, ignoring case and outer
    /// spaces ("Boston" and "Boston, Massachusetts"). NULL on either side gives false.
    /// </summary>
    [SQLiteFunction(Name = "PARTIAL_EQUALITY", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class PartialEqualityFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            string a = (args[0] as string)?.Trim();
            string b = (args[1] as string)?.Trim();
            if (a == null || b == null)
                return false;
            if (string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase))
                return true;
            if (a.Length == 0 || b.Length == 0)
                return false;

            return a.IndexOf(b, StringComparison.CurrentCultureIgnoreCase) >= 0
                   || b.IndexOf(a, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Collation localized_caseinsensitive: current-culture order, ignoring case.
    /// </summary>
    [SQLiteFunction(Name = "localized_caseinsensitive", FuncType = FunctionType.Collation)]
    public class LocalizedCaseInsensitiveCollation : SQLiteFunction
    {
        public override int Compare(string param1, string param2)
        {
            return string.Compare(param1, param2, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        }
    }
}
