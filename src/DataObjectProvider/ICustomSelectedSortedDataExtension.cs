/*
 * Lets a sorted view return a data object by its position index.
 */
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface ICustomSelectedSortedDataExtension
	{
		IDataObject GetCustomObjectByIndex(long index);
	}
}
