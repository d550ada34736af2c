#region

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Person-to-result-set rows with colour indexes. Changes are bracketed by the two events
    /// below.
    /// </summary>
    public interface ISQLiteUnitedDynamicFilterIdProvider
    {
        /// <summary>
        /// The second overload narrows the delete to one person and colour index.
        /// </summary>
        Task DeleteAllRecords(long resultSetID);
        Task DeleteAllRecords(long resultSetID, long personID, long colorIndex);

        Task InsertPersons(long resultSetID, IEnumerable<long> persons);
        /// <summary>
        /// Each tuple pairs a person ID with a long colour index. PersonGroup.ColorIndex is an int.
        /// </summary>
        Task InsertPersonsWithColorIndex(long resultSetID, IEnumerable<Tuple<long, long>> persons);

        /// <summary>
        /// Get colors index registered for given personID
        /// </summary>
        /// <param name="personID"></param>
        /// <param name="ct">cancellation token</param>
        /// <returns>List of color indexes as Tuple (ID, ColorIndex) </returns>
        Task<List<(long ID, long ColorIndex)>> GetColorsForPersonAsync(long personID, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Get colors index registered for given personID
        /// </summary>
        /// <param name="personID"></param>
        /// <returns>List of color indexes as Tuple (ID, ColorIndex) </returns>
        List<(long ID, long ColorIndex)> GetColorsForPerson(long personID);

        /// <summary>
        /// ContentWillBeChanged fires before a change and ContentHasBeenChanged after it. Both use
        /// ContentChangedArgs1.
        /// </summary>
        event System.EventHandler<UnitedDynamicFilterId.ContentChangedArgs1> ContentWillBeChanged;
        event System.EventHandler<UnitedDynamicFilterId.ContentChangedArgs1> ContentHasBeenChanged;
    }
}
