/*
 * Stores which persons belong to a group id, optionally with a color index per person, and raises
 * paired before and after events around content changes. Group-level calls take a groupColored
 * flag alongside the id.
 */
namespace FTM.Data.DF.DataObjectProvider
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IDynamicFilterIdProvider : IDataObjectProvider
    {
        void DeleteAllRecords(long groupId, bool groupColored);
        void InsertPersonGroupList(long groupId, bool groupColored, IEnumerable<long> persons);
        void InsertPersonGroupListWithColorIndex(long groupId, bool groupColored, IEnumerable<Tuple<long, long>> persons);
        void UpdatePersonGroupListWithColorIndex(long groupId, bool groupColored, IEnumerable<Tuple<long, long>> persons);
        IEnumerable<long> Persons(long groupId);
        IEnumerable<Tuple<long, long>> PersonsWithColorIndex(long groupId);
        List<(long personId, long colorIndex)> GetColorsForPerson(long personID);
        Task<List<(long personId, long colorIndex)>> GetColorsForPersonAsync(long personID, CancellationToken ct = default);
        long GetCount(long groupId);
        long GetCount(long groupId, int colorIndex);
        void GroupColorRemoved(long groupId);
        void GroupColorSet(long groupId);

        /// <summary>
        /// Paired with ContentHasBeenChanged, so subscribers can act both before and after a
        /// change; both events carry ContentChangedArgs.
        /// </summary>
        event EventHandler<ContentChangedArgs> ContentWillBeChanged;

        event EventHandler<ContentChangedArgs> ContentHasBeenChanged;
        /// <summary>
        /// The table name comes back through the out parameter, and the IDisposable is returned
        /// beside it.
        /// </summary>
        IDisposable CreateTemporaryTableWithOnlyColoredRecords(out string tempTableName, bool useLongQueue = false);
    }

}
