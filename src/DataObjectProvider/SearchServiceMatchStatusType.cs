/*
 * Match status; None is zero, so a default value means no status.
 */
namespace FTM.Data.DF.DataObjectProvider
{
    public enum SearchServiceMatchStatusType
    {
        None = 0,
        Ignored = 1,
        Accepted = 2
    }
}
