using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FTM.Data.DF.DataObjectProvider
{
  /// <summary>
  /// Interface to custom provider which can store any data associated with enumerating index.
  /// </summary>
  public interface IIndexCustomDataProvider : IDisposable
  {
    /// <summary>
    /// Valid indexes run from 0 to Count minus 1.
    /// </summary>
    long Count { get;  }
    Dictionary<string, object> GetDataByIndex(long index);
    object GetColumnDataByIndex(long index, string columnName);
    bool IsDataAvailable { get; }
    Task Update();
    /// <summary>
    /// whereClause is SQL text and is expected to be inserted into the query as written.
    /// </summary>
    long FindFirstIndexByCondition(string whereClause);
  }
}
