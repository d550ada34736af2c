using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IPlaceProviderForReports
	{
		/// <summary>
		/// One tuple per place, each carrying the ids of the facts that use it.
		/// </summary>
		IEnumerable<(long placeID, string title, IEnumerable<long> placeFactIDs, long irc, string type, string fatId, bool inRoot)>
			GetPlaceDataForPlaceUsageReport(IEnumerable<long> personIds);
	}
}
