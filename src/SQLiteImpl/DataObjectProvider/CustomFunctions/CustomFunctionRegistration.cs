using System.Data.SQLite;
using System.Runtime.CompilerServices;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    /// <summary>
    /// System.Data.SQLite binds on every connection it opens the [SQLiteFunction] classes it
    /// registered, but finds them by itself only in the assemblies loaded when it first starts.
    /// This assembly may load later, so its classes are registered as soon as it loads.
    /// </summary>
    internal static class CustomFunctionRegistration
    {
        [ModuleInitializer]
        internal static void RegisterAll()
        {
            foreach (var type in typeof(CustomFunctionRegistration).Assembly.GetTypes())
                if (!type.IsAbstract && type.IsDefined(typeof(SQLiteFunctionAttribute), false))
                    SQLiteFunction.RegisterFunction(type);
        }
    }
}
