namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Fact types (table FactType); user fact types get IDs from 1000 up.
	/// </summary>
	public interface IFactTypeProvider : IDataObjectProvider
	{
	}
}
