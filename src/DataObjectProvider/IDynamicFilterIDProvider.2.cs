/*
 * Declares storage of person membership in filter groups, keyed by group id with a flag for
 * coloured groups. Persons are written as plain ids or as tuples of person and colour index. They
 * are read back per group or per person, and counted per group or per colour index. Two content
 * events let subscribers react before and after content changes. The temporary table method
 * returns the table name through an out parameter together with an IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;

namespace FTM.Data.DF.DataObjectProvider
{
  public interface IDynamicFilterIdProvider : IDataObjectProvider
  {
    void DeleteAllRecords(long groupId, bool groupColored);
    void InsertPersonGroupList(long groupId, bool groupColored, IEnumerable<long> persons);
    void InsertPersonGroupListWithColorIndex(long groupId, bool groupColored, IEnumerable<Tuple<long, long>> persons);
    void UpdatePersonGroupListWithColorIndex(long groupId, bool groupColored, IEnumerable<Tuple<long, long>> persons);
    IEnumerable<long> Persons(long groupId);
    IEnumerable<Tuple<long, long>> PersonsWithColorIndex(long groupId);
    List<(long personId, long colorId)> GetColorsForPerson(long personID);
    Task<List<(long personId, long colorId)>> GetColorsForPersonAsync(long personID, CancellationToken ct = default);
    long GetCount(long groupId);
    long GetCount(long groupId, int colorIndex);
    void GroupColorRemoved(long groupId);
    void GroupColorSet(long groupId);
    event EventHandler<ContentChangedArgs> ContentWillBeChanged;
    event EventHandler<ContentChangedArgs> ContentHasBeenChanged;
    IDisposable CreateTemporaryTableWithOnlyColoredRecords(out string tempTableName, bool useLongQueue = false);
  }
}
