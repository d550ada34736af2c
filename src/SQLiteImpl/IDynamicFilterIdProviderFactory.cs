/*
 * Supplies the dynamic filter id provider and its table name, and removes that provider.
 */
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl
{
  public interface IDynamicFilterIdProviderFactory
  {
    IDynamicFilterIdProvider GetDynamicFilterIdProvider();
    string GetTableName();
    void RemoveDynamicFilterIdProvider();
  }
}
