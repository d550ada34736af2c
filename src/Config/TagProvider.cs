namespace FTM.Data.DF.Config
{
	/// <summary>
	/// Fixed IDs of the built-in Tag rows that a new tree database is seeded with.
	/// </summary>
	public static class TagProvider
	{
		public enum TagId
		{
			Bookmark = 1,
			Cemetery = 2,
			Census = 3,
			Documents = 4,
			Photos = 5,
			Video = 6,
			Audio = 7,
			VitalRecord = 8,
			Other = 9,
			Stories = 10,
			AlbumWALKTalkies = 11
		}
	}
}
