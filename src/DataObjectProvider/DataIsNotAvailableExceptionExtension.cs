using System;
using System.Data.SQLite;

namespace FTM.Data.DF.DataObjectProvider
{
    public static class DataIsNotAvailableExceptionExtension
    {
        /// <summary>
        /// True when the inner SQLiteException reports SQLITE_FULL. Any other inner exception is
        /// handed to its own IsDiskFullError check; without one the answer is false.
        /// </summary>
        public static bool IsDiskFullError(this Exception dinae)
        {
            Boolean isDiskFullError = false;
            Exception innerException = dinae.InnerException;
            var sqLiteException = innerException as SQLiteException;
            if (sqLiteException != null)
            {
                isDiskFullError = sqLiteException.ResultCode == SQLiteErrorCode.Full;
            }
            else if (innerException != null)
            {
                isDiskFullError = innerException.IsDiskFullError();
            }

            return isDiskFullError;
        }
    }
}
