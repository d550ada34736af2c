namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Media of AW nodes (table AWNodeMedia), which the provider creates when missing.
	/// </summary>
	public interface IAWNodeMediaProvider : IDataObjectProvider
	{
		void EnsureCreated();
	}
}
