/*
 * Registers a zero-argument scalar SQL function, GENERATE_UID, that returns a new random Guid in
 * GuidCloudSerializer's cross-platform string form, so each call yields a fresh value.
 */
using System.Data.SQLite;
using FTM.Shared.CloudSerialization;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    [SQLiteFunction(Name = "GENERATE_UID", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class GenerateUid : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return GuidCloudSerializer.ToCrossPlatformString(System.Guid.NewGuid());
        }
    }
}
