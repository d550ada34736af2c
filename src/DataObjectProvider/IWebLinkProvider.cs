namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Web links of objects (table WebLink).
	/// </summary>
	public interface IWebLinkProvider : IDataObjectProvider
	{
	}
}
