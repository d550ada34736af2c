namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Nodes of table AWNode, which the provider creates when missing.
	/// </summary>
	public interface IAWNodeProvider : IDataObjectProvider
	{
		void EnsureCreated();
	}
}
