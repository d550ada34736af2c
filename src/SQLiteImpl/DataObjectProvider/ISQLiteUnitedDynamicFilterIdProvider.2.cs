using Sync.Data.Interfaces;

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
  /// <summary>
  /// Person records for all dynamic filter groups in one table, where each row is keyed by a result
  /// set id.
  /// </summary>
  public interface ISQLiteUnitedDynamicFilterIdProvider
  {
    /// <summary>
    /// Delete all person records for resultSetId = FID+ForeverMask or
    /// deletes all persons group with passed group id.
    ///     Full query is: delete from sync_group where FID=<resultSetID>
    /// This function is used in AddGroup functions
    /// </summary>
    Task DeleteAllRecords(long resultSetID);

    /// <summary>
    /// Deletes persons with specific color index.
    /// Used with person colors.
    /// </summary>
    Task DeleteAllRecords(long resultSetID, long personID, long colorIndex);

    /// <summary>
    /// Add many person's records at once.
    /// Does not handle changes.
    /// </summary>
    Task InsertPersons(long resultSetID, IEnumerable<long> persons);
    
    /// <summary>
    /// Add many person's records at once.
    /// Does not handle changes.
    /// This function insert each person with color index.
    /// </summary>
    Task InsertPersonsWithColorIndex(long resultSetID, IEnumerable<Tuple<long, long>> persons);

    /// <summary>
    /// Each tuple holds a person id and a colour index.
    /// </summary>
    Task<List<(long, long)>> GetColorsForPersonAsync(long personID, CancellationToken ct = default);

    List<(long, long)> GetColorsForPerson(long personID);

    /// <summary>
    /// Raised before and after the shared table's content changes.
    /// </summary>
    event EventHandler<DataObjectProvider.UnitedDynamicFilterId.ContentChangedArgs1> ContentWillBeChanged;
    event EventHandler<DataObjectProvider.UnitedDynamicFilterId.ContentChangedArgs1> ContentHasBeenChanged;
  }
}
