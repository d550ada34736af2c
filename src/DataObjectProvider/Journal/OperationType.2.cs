/*
 * Lists journal operation kinds numbered from 1, so 0 matches no member.
 */
namespace FTM.Data.DF.DataObjectProvider.Journal
{
  public enum OperationType
  {
    Insert = 1,
    Delete = 2,
    Update = 3,
    Create = 4,
    Drop = 5,
  }
}
