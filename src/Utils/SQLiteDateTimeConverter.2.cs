/*
 * Converts between DateTime or DateTimeOffset values and whole seconds counted from the Unix epoch
 * in UTC.
 */
using System;

namespace FTM.Data.DF.Utils
{
    public class SQLiteDateTimeConverter
    {
        internal static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixEpochTime(DateTime dt)
        {
            // Fractional seconds are rounded to the nearest whole second, so 1.5 s gives 2, and
            // the subtraction does not consider the DateTime's Kind.
            return Convert.ToInt64(dt.Subtract(UnixEpoch).TotalSeconds);
        }

        public static long ToUnixEpochTime(DateTimeOffset dto)
        {
            return Convert.ToInt64(dto.Subtract(new DateTimeOffset(UnixEpoch)).TotalSeconds);
        }

        public static DateTime FromUnixEpochTime(long unixTime)
        {
            return UnixEpoch.AddSeconds(unixTime);
        }
    }
}
