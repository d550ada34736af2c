namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Accepted and ignored research hints of one search service, per person.
	/// </summary>
	public interface IFamilySearchHintProvider : IDataObjectProvider, ISearcheServiceHint
	{
	}
}
