/*
 * Contact detail ID queries: all IDs, those without sources, and those with thumbnails.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IContactDetailProvider : IDataObjectProvider
	{
		IList<long> GetIDsWithoutSources();
		IList<long> GetContactIdsWithThumbnails();
		IList<long> GetAllIDs();
	}
}
