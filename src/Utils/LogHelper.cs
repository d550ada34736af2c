using FTM.Shared.Logging;
using System.Data.SQLite;
using System.Threading;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// Implementation of helper functions for logging the SQL-commands to trace
    /// </summary>
    internal class LogHelper
    {
        /// <summary>
        /// Writes a log message for return by data update
        /// </summary>
        public static void WriteLog(ILogStream logStream, System.Guid uid, UpdateEventArgs e)
        {
            System.DateTime now = System.DateTime.Now;
            // "hh" is a 12-hour clock with no AM/PM marker, so the Ticks value written next is
            // what orders and separates entries.
            string timeNowString = now.ToString("hh:mm:ss.fff");
            // The thread id and uid separate lines written by different threads or connections.
            string outStr = System.String.Format("ThID-({0}) ID-{1} Time-{2}({3}): Database={4}, Event={5} Table={6}, RowId = {7}",
                Thread.CurrentThread.ManagedThreadId, uid, timeNowString, now.Ticks, e.Database, e.Event, e.Table, e.RowId);
            logStream.WriteLine(outStr);
        }

        /// <summary>
        /// Writes a log message for Sql execution
        /// </summary>
        public static void WriteLog(ILogStream logStream, System.Guid uid, TraceEventArgs e)
        {
            System.DateTime now = System.DateTime.Now;
            string timeNowString = now.ToString("hh:mm:ss.fff");
            string outStr = System.String.Format("ThID-({0}) ID-{1} Time-{2}({3}): {4}",
                Thread.CurrentThread.ManagedThreadId, uid, timeNowString, now.Ticks, e.Statement);
            logStream.WriteLine(outStr);
        }
    }
}
