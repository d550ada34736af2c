using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IPlaceProviderForReports
	{
		/// <summary>
		/// One tuple per place, each carrying the ids of the facts that use it.
		/// </summary>
		IEnumerable<(long id, string placeName, IEnumerable<long> personIds, long factTypeId, string factDateSimple, string factText, bool factIsPrivate)>
			GetPlaceDataForPlaceUsageReport(IEnumerable<long> personIds);
	}
}
