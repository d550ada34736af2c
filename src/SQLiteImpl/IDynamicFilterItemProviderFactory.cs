/*
 * Supplies the dynamic filter item provider to callers.
 */
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl
{
  public interface IDynamicFilterItemProviderFactory
  {
    IDynamicFilterItemProvider GetDynamicFilterItemProvider();
  }
}
