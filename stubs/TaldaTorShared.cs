// Replaces the outside library TaldaTor.Shared (with TaldaTor.Shared.Extensions): a small
// working replacement with only the members Back end calls.
using System;
using System.Globalization;
using MyFamily.Shared;

namespace TaldaTor.Shared
{
    public enum DateModifier
    {
        None,
        About,
        Before,
        After
    }

    /// <summary>A date whose month and day (or year) may be unknown.</summary>
    public class SimpleDate
    {
        public SimpleDate(int? year, int? month, int? day, DateModifier modifier)
        {
            Year = year;
            Month = month;
            Day = day;
            Modifier = modifier;
        }

        public int? Year { get; }

        public int? Month { get; }

        public int? Day { get; }

        public DateModifier Modifier { get; }
    }

    /// <summary>A full date held as its serial day number (Julian Day Number).</summary>
    public class SDNDate : SimpleDate
    {
        public SDNDate(int sdn, DateModifier modifier) : this(DayNumber.ToDate(sdn), modifier)
        {
        }

        private SDNDate((int Year, int Month, int Day) date, DateModifier modifier)
            : base(date.Year, date.Month, date.Day, modifier)
        {
        }

        /// <summary>The day number; an unknown month or day counts as the first.</summary>
        public static int Encode(int? year, int? month, int? day, DateModifier modifier)
        {
            return DayNumber.FromDate(year.Value, month ?? 1, day ?? 1);
        }
    }

    /// <summary>Age in whole years from a date up to today.</summary>
    public class Age
    {
        public Age(SDNDate date)
        {
            var today = DateTime.Today;
            int years = today.Year - date.Year.Value;
            if (today.Month < date.Month || (today.Month == date.Month && today.Day < date.Day))
                years--;
            Years = years;
        }

        public int Years { get; }
    }
}

namespace TaldaTor.Shared.Extensions
{
    public static class DateExtensions
    {
        private static readonly string[] FullDateFormats = { "yyyy-MM-dd", "d MMM yyyy", "d MMMM yyyy" };
        private static readonly string[] MonthFormats = { "yyyy-MM", "MMM yyyy", "MMMM yyyy" };

        /// <summary>
        /// Reads "1900-03-15", "15 Mar 1900", "1900-03", "Mar 1900" or "1900", optionally after
        /// "abt", "bef" or "aft". A full date gives an SDNDate; text it cannot read gives null.
        /// </summary>
        public static SimpleDate DecodeDate(this string text)
        {
            text = text.Trim();
            var modifier = DateModifier.None;
            var space = text.IndexOf(' ');
            if (space > 0)
            {
                switch (text.Substring(0, space).ToLowerInvariant())
                {
                    case "abt": case "about": modifier = DateModifier.About; break;
                    case "bef": case "before": modifier = DateModifier.Before; break;
                    case "aft": case "after": modifier = DateModifier.After; break;
                }
                if (modifier != DateModifier.None)
                    text = text.Substring(space + 1).Trim();
            }

            var culture = CultureInfo.InvariantCulture;
            if (DateTime.TryParseExact(text, FullDateFormats, culture, DateTimeStyles.None, out var date))
                return new SDNDate(SDNDate.Encode(date.Year, date.Month, date.Day, modifier), modifier);
            if (DateTime.TryParseExact(text, MonthFormats, culture, DateTimeStyles.None, out date))
                return new SimpleDate(date.Year, date.Month, null, modifier);
            if (text.Length == 4 && int.TryParse(text, NumberStyles.None, culture, out var year))
                return new SimpleDate(year, null, null, modifier);
            return null;
        }
    }
}
