/*
 * Declares copying tracked database changes into a macro command and removing deleted entries.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
  public interface ISQLiteChangeCommandProvider
  {
    void CopyChangesFromDBTrackedChanges(long macroCommandId);
    bool RemoveDeleted();
  }
}
