/*
 * Place provider with reference counts, name-to-id lookup, listing of ids and names, and places
 * linked to a person.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IPlaceProvider : IDataObjectProvider
	{
		long GetCountOfReferencesToPlace(long placeID);

		long GetIdByPlaceName(string placeName);

        IList<long> GetAllIDs();

        IEnumerable<long> GetPlacesAssociatedWithPerson(long personID);

        bool PersonHasAssociatedPlaces(long personId);

        IList<string> GetAllPlaceNames();
    }
}
