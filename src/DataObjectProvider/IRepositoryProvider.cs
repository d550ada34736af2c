/*
 * Repository provider that adds a listing of all repository ids.
 */
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IRepositoryProvider : IDataObjectProvider
	{
		IList<long> GetAllIDs();
	}
}
