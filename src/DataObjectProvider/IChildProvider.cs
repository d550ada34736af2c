/*
 * Child relationship operations on the general provider: clearing sort order, walking every
 * relationship through a two-ID callback, setting a preferred relationship when absent, and
 * building a sorted view by parent nature.
 */
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider.Sorted;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IChildProvider: IDataObjectProvider
	{
		void ClearChildSortOrder();

		void IterateChildRelationship(Action<long, long> callback, bool useMainOperationQueue = false);

		IList<long> SetPreferredChildRelationshipIfAbsent(long personID, long childRelationshipID, DateTime? updateTime = null);

		Task<ISortedDataProvider> GetRelationshipsWithParentByNature(int nature, bool sortByChildName, bool isAscending = true);
	}
}
