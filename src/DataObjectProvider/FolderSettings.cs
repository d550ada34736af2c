/*
 * Immutable bundle of folder display options: a parent ID and three flags, all set once by the
 * constructor, where ShowOnlyFolders defaults to false when the caller omits it.
 */
namespace FTM.Data.DF.DataObjectProvider
{
    public struct FolderSettings
    {
        public FolderSettings(long parentId, bool showAtTheFirstPlace, bool showEmptyFolders, bool showOnlyFolders = false)
        {
            ParentId = parentId;
            ShowAtTheFirstPlace = showAtTheFirstPlace;
            ShowEmptyFolders = showEmptyFolders;
            ShowOnlyFolders = showOnlyFolders;
        }

        public long ParentId { get; private set; }
        public bool ShowAtTheFirstPlace { get; private set; }
        public bool ShowEmptyFolders { get; private set; }
        public bool ShowOnlyFolders { get; private set; }
    }
}
