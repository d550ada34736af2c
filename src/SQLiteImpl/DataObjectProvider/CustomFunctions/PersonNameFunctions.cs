using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    /// <summary>
    /// Reads the text of a name fact (Name, Also Known As) written as "Given /Family/ Suffix": the
    /// family name stands between slashes. A text without two slashes is all given name.
    /// </summary>
    internal static class NameText
    {
        public static (string Given, string Family, string Suffix) Split(string text)
        {
            int open = text.IndexOf('/');
            int close = open < 0 ? -1 : text.IndexOf('/', open + 1);
            if (close < 0)
                return (text.Trim(), string.Empty, string.Empty);

            return (text.Substring(0, open).Trim(), text.Substring(open + 1, close - open - 1).Trim(), text.Substring(close + 1).Trim());
        }

        /// <summary>"John /Smith/ Jr." gives "John Smith Jr."; NULL gives NULL.</summary>
        public static string FullName(string text)
        {
            if (text == null)
                return null;
            var name = Split(text);
            return Join(" ", name.Given, name.Family, name.Suffix);
        }

        /// <summary>"John /Smith/ Jr." gives "Smith, John Jr."; NULL gives NULL.</summary>
        public static string FullNameReversed(string text)
        {
            if (text == null)
                return null;
            var name = Split(text);
            return Join(", ", name.Family, Join(" ", name.Given, name.Suffix));
        }

        /// <summary>Joins the parts that are not empty.</summary>
        public static string Join(string separator, params string[] parts)
        {
            return string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }

    /// <summary>
    /// PERSON_FULL_NAME_FROM_AKA(text): the full name of an alternate-name fact's text.
    /// </summary>
    [SQLiteFunction(Name = "PERSON_FULL_NAME_FROM_AKA", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class PersonFullNameFromAka : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return NameText.FullName(args[0] as string);
        }
    }

    /// <summary>
    /// PERSON_FULL_NAME_REVERSED_FROM_AKA(text): the same name, family name first.
    /// </summary>
    [SQLiteFunction(Name = "PERSON_FULL_NAME_REVERSED_FROM_AKA", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class PersonFullNameReversedFromAka : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return NameText.FullNameReversed(args[0] as string);
        }
    }
}
