namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// DNA matches of DNA facts (table DnaMatch).
	/// </summary>
	public interface IDnaMatchProvider : IDataObjectProvider
	{
	}
}
