/*
 * Extra person queries outside IDataObjectProvider: lists sorted by a custom sex order, filtering
 * persons by fact updates since a date, and an asynchronously built family-circle view around one
 * person.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FTM.Data.DF.DataObjectProvider.Sorted;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IPersonProviderExtended
	{
		IList<Tuple<long, string>> GetSortedListIDAndFamNamesByCustomSexOrder(IList<string> customSexOrder, SortDescriptor[] sortDescriptions);
		IList<(long, string, string, string)> GetSortedListIDFamNamesAndSexByCustomSexOrder(IList<string> customSexOrder, SortDescriptor[] sortDescriptions);

		IEnumerable<long> FilterPersonByFactUpdate(IEnumerable<long> personsToFilter, DateTime sinceDate, params int[] factTypeIdentifiers);

		Task<IFamilyCircleSortedProvider> GetFamilyCirclePeople(long personId, int familyCircleLevel,
			SortDescriptor sortDescript);
	}
}
