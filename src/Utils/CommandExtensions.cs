/*
 * Runs SQLite commands so that a CancellationToken can stop them. While the command executes,
 * cancelling the token calls Cancel on the command's connection, and SQLite then aborts with an
 * Interrupt result code. That SQLiteException is rethrown as an OperationCanceledException
 * carrying the token, and other SQLite errors pass through unchanged. The three methods differ
 * only in which Execute call they wrap.
 */
using System;
using System.Data.SQLite;
using System.Threading;

namespace FTM.Data.DF.Utils
{
    internal static class CommandExtensions
    {
        public static SQLiteDataReader ExecuteReader(this SQLiteCommand command, CancellationToken ct)
        {
            try
            {
                SQLiteDataReader dataReader;
                // The registration is disposed as soon as ExecuteReader returns, so cancelling
                // later, while rows are read from the returned reader, does not interrupt it.
                using (ct.Register(command.Connection.Cancel, false))
                {
                    dataReader = command.ExecuteReader();
                }

                // Catches a cancellation that arrived just as execution finished without raising
                // Interrupt; in that case the reader is not returned to the caller.
                if (ct.IsCancellationRequested) 
                    ct.ThrowIfCancellationRequested();

                return dataReader;
            }
            catch (SQLiteException ex)
            {
                if (ex.ResultCode == SQLiteErrorCode.Interrupt)
                    throw new OperationCanceledException("Command execution cancelled", ex, ct);

                throw;
            }
        }

        public static int ExecuteNonQuery(this SQLiteCommand command, CancellationToken ct)
        {
            try
            {
                int result;
                using (ct.Register(command.Connection.Cancel, false))
                {
                    result = command.ExecuteNonQuery();
                }

                return result;
            }
            catch (SQLiteException ex)
            {
                if (ex.ResultCode == SQLiteErrorCode.Interrupt)
                    throw new OperationCanceledException("Command execution cancelled", ex, ct);

                throw;
            }
        }

        public static object ExecuteScalar(this SQLiteCommand command, CancellationToken ct)
        {
            try
            {
                object result;
                using (ct.Register(command.Connection.Cancel, false))
                {
                    result = command.ExecuteScalar();
                }

                return result;
            }
            catch (SQLiteException ex)
            {
                if (ex.ResultCode == SQLiteErrorCode.Interrupt)
                    throw new OperationCanceledException("Command execution cancelled", ex, ct);

                throw;
            }
        }
    }
}
