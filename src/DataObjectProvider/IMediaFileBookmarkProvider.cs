namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Bookmarks into media files (table MediaFileBookmark).
	/// </summary>
	public interface IMediaFileBookmarkProvider : IDataObjectProvider
	{
	}
}
