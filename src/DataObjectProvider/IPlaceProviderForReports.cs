using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IPlaceProviderForReports
	{
		/// <summary>
		/// One tuple per fact with a place of the given persons or of their relationships, each carrying
		/// the place and the ids of the persons the fact belongs to.
		/// </summary>
		IEnumerable<(long id, string placeName, IEnumerable<long> personIds, long factTypeId, string factDateSimple, string factText, bool factIsPrivate)>
			GetPlaceDataForPlaceUsageReport(IEnumerable<long> personIds);
	}
}
