/*
 * Looks up external ids by provider and internal id, and flushes per provider.
 */
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IPersonExternalProvider : IDataObjectProvider
	{
		void Flush(long providerId);

		string GetExternalId(int providerId, int internalId);
	}
}
