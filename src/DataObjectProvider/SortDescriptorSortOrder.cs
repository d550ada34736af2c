/*
 * Sort ordering choice; zero is Default, the other forces case-insensitive comparison.
 */
namespace FTM.Data.DF.DataObjectProvider
{
    public enum SortDescriptorSortOrder
    {
        Default = 0,
        ForceCaseInsensetive = 1
    }
}
