/*
 * Tells whether a DataIsNotAvailableException came from a full disk by looking at its inner
 * exception.
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DF.DataObjectProvider
{
    public static class DataIsNotAvailableExceptionExtension
    {
        public static bool IsDiskFullError(this DataIsNotAvailableException dinae)
        {
            bool result = false;
            Exception exc = dinae.InnerException;
            SQLiteException sqlEx = exc as SQLiteException;
            if (sqlEx != null)
            {
                result = sqlEx.ResultCode == SQLiteErrorCode.Full;
            }
            else
            {
                // An inner exception that is not a SQLite error goes to the IsDiskFullError
                // overload for plain exceptions.
                result = exc.IsDiskFullError();
            }
            return result;
        }
    }
}
