/*
 * Publication provider: nullable id lookup by name, plus two id listing methods.
 */
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IPublicationProvider : IDataObjectProvider
	{
	    long? FindByName(string name); 

        IList<long> GetPublicationsIds();
	    
		IList<long> GetAllIDs();
	}
}
