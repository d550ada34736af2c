/*
 * Provides the SQL scalar function CALCULATE_AGE, which decodes a stored date string and returns
 * the age in whole years. It returns NULL when the argument is missing, is not text, or has no
 * year.
 */
using System.Data.SQLite;
using TaldaTor.Shared;
using TaldaTor.Shared.Extensions;

namespace FTM.Data.DF.Utils.CustomFunctions
{
    [SQLiteFunction(Name = "CALCULATE_AGE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class CalculateAgeFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length < 1)
                return null;

            var dataString = args[0] as string;
            if (dataString == null)
                return null;

            var date = dataString.DecodeDate();

            SDNDate sdnDate = null;

            // Dates decoded as SDNDate are used as they are. Other dates are re-encoded from year,
            // month, day and modifier, which needs a year.
            if (date is SDNDate sdn)
                sdnDate = sdn;
            else if (date?.Year != null)
                sdnDate = new SDNDate(SDNDate.Encode(date.Year, date.Month, date.Day, date.Modifier),
                    date.Modifier);

            if (sdnDate != null)
                return new Age(sdnDate).Years;

            return null;
        }
    }
}
