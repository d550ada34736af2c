/*
 * Converts between DateTime and Unix time, in whole seconds or as a fraction of seconds.
 */
using System;

namespace FTM.Data.DF.Utils
{
    public class SQLiteDateTimeConverter
    {
        internal static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Kind is not checked, so a local time is measured as if it were UTC; Convert.ToInt64
        /// rounds half to even, so 2.5 s gives 2.
        /// </summary>
        public static Int64 ToUnixEpochTime(DateTime dt) => Convert.ToInt64(dt.Subtract(UnixEpoch).TotalSeconds);

        public static Int64 ToUnixEpochTime(DateTimeOffset dto) => Convert.ToInt64(dto.Subtract(new DateTimeOffset(UnixEpoch)).TotalSeconds);

        public static DateTime FromUnixEpochTime(Int64 unixTime) => UnixEpoch.AddSeconds(unixTime);

        /// <summary>
        /// Seconds since the epoch with their fraction (the journal's REAL Time column).
        /// </summary>
        public static double ToUnixEpochPreciseTime(DateTime dt) => (dt - UnixEpoch).Ticks / (double)TimeSpan.TicksPerSecond;

        /// <summary>
        /// Rounds to the nearest tick, so a value written by ToUnixEpochPreciseTime comes back
        /// within one tick.
        /// </summary>
        public static DateTime FromUnixEpochPreciseTime(double unixTime) => UnixEpoch.AddTicks((long)Math.Round(unixTime * TimeSpan.TicksPerSecond));
    }
}
