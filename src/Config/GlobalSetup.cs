namespace FTM.Data.DF.Config
{
	/// <summary>
	/// Fixed IDs of the Setting rows that a new tree database is seeded with.
	/// </summary>
	public static class GlobalSetup
	{
		public static class Setting
		{
			public enum Id
			{
				ProjectID = 1,
				HomePerson = 2,
				CurrentPerson = 3,
				HomePersonSex = 4,
				HomePersonPicture = 5,
				HomePersonName = 6,
				SyncVersion = 7,
				InitialVersion = 8
			}
		}
	}
}
