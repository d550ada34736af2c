/*
 * Supplies the full person object list each report needs, one method per report kind, none taking
 * arguments.
 */
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IPersonProviderForReports
	{
		IList<IDataObject> GetAllPersonsForSurmaneReport();

		IList<IDataObject> GetAllPersonsForListOfIndividualsReport();

		IList<IDataObject> GetAllPersonsForDataErrorsReport();

        IList<IDataObject> GetAllPersonsForLdsSummaryReport();
	}
}
