namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Links between tags and objects (table TagLink).
	/// </summary>
	public interface ICategoryLinkProvider : IDataObjectProvider
	{
	}
}
