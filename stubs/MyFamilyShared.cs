// Replaces the outside library MyFamily.Shared: a small working replacement with only the
// members Back end calls.
namespace MyFamily.Shared
{
    /// <summary>Built-in fact type IDs (the FactType rows of a new tree).</summary>
    public enum FactType
    {
        Name = 1,
        PersonEmail = 49
    }

    /// <summary>Which unlinked citations GetUnlinkedSources lists.</summary>
    public enum SourceListFilterType
    {
        All,
        WithMedia,
        WithoutMedia
    }

    /// <summary>Formatting options handed to the SQL formatting functions.</summary>
    public class FormatInfo
    {
    }

    /// <summary>Formatting options for person names.</summary>
    public class PersonFormatInfo
    {
    }

    public enum DateModifier
    {
        None
    }

    /// <summary>
    /// Serial day numbers: the Julian Day Numbers of Gregorian calendar dates.
    /// </summary>
    public static class SDNDate
    {
        public const int MaxYear = 9999;

        /// <summary>The day number of the date; the modifier does not move it.</summary>
        public static int Encode(int year, int month, int day, DateModifier modifier)
        {
            return DayNumber.FromDate(year, month, day);
        }
    }

    /// <summary>A date read from its serial day number, with the values the sort columns keep.</summary>
    public class Date
    {
        private Date(int sdn, DateModifier modifier)
        {
            SortDate = sdn;
            SortModifier = (int)modifier;
            Year = DayNumber.ToDate(sdn).Year;
        }

        public static Date CreateInstance(int sdn) => new Date(sdn, DateModifier.None);

        public int SortDate { get; }

        public int SortModifier { get; }

        public int Year { get; }
    }

    /// <summary>Gregorian date to Julian Day Number and back (Fliegel and Van Flandern).</summary>
    internal static class DayNumber
    {
        public static int FromDate(int year, int month, int day)
        {
            int a = (14 - month) / 12;
            int y = year + 4800 - a;
            int m = month + 12 * a - 3;
            return day + (153 * m + 2) / 5 + 365 * y + y / 4 - y / 100 + y / 400 - 32045;
        }

        public static (int Year, int Month, int Day) ToDate(int sdn)
        {
            int a = sdn + 32044;
            int b = (4 * a + 3) / 146097;
            int c = a - 146097 * b / 4;
            int d = (4 * c + 3) / 1461;
            int e = c - 1461 * d / 4;
            int m = (5 * e + 2) / 153;
            return (100 * b + d - 4800 + m / 10, m + 3 - 12 * (m / 10), e - (153 * m + 2) / 5 + 1);
        }
    }
}
