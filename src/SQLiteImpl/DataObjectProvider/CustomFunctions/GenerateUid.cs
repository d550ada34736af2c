/*
 * Registers a zero-argument SQL scalar GENERATE_UID that returns a new random GUID on each call,
 * formatted as a string by GuidCloudSerializer.
 */
using System;
using System.Data.SQLite;
using FTM.Shared.CloudSerialization;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    [SQLiteFunction(Name = "GENERATE_UID",
        Arguments = 0, FuncType = FunctionType.Scalar)]
    public class GenerateUid : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return GuidCloudSerializer.ToCrossPlatformString(Guid.NewGuid());
        }
    }
}
