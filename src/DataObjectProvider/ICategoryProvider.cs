/*
 * Tag queries on the general provider: tags linked to one object, and tags linked to a table,
 * unique by name and sorted.
 */
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface ICategoryProvider : IDataObjectProvider
	{
		IList<IDataObject> GetTagsLinkedToObject(long objectID, long objectLinkTableID);
		IList<IDataObject> GetUniqueNameSortedTagsLinkedToTable(int tableId);
	}
}
