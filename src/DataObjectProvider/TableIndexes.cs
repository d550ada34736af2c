/*
 * Explicit numeric codes, one per data table; CloudMediaType casts the MediaFile and
 * MediaFileOriginal codes to long for its own members.
 */
namespace FTM.Data.DF.DataObjectProvider
{
    public enum TableIndexes
    {
        ChildRelationship = 1,
        Fact = 2,
        FactType = 3,
        Note = 4,
        Person = 5,
        Place = 6,
        Relationship = 7,
        Setting = 8,
        Task = 9,
        MasterSource = 10,
        Category = 11,
        Repository = 12,
        MediaFile = 13,
        MediaLink = 14,
        FileCategoryRel = 15,
        Source = 16,
        SourceLink = 17,
        TaskCategory = 18,
        TaskCategoryRel = 19,
        History = 20,
        Publication = 21,
        HistoryList = 22,
        Deleted = 23,
        Cache = 24,
        WebLink = 25,
        Tag = 26,
        TagLink = 27,
        MediaFileBookmark = 28,
        SettingURLBookmark = 29,
        PersonExternal = 30,
        ChangeMacroCommand = 31,
        ChangeCommand = 32,
        DynamicFilter = 33,
        DynamicFilterItem = 34,
        Watermark = 35,
        DnaMatch = 36,
        MediaFileOriginal = 38,
        StickyNote = 39,
        Contact = 40,
        ContactDetail = 41
    }

    /// <summary>
    /// Virtual table codes start at 10000, far above every TableIndexes value (highest 41), so the
    /// two ranges never overlap.
    /// </summary>
    public enum VirtualTableIndexes
    {
        MediaThumbnail = 10000
    }
}
