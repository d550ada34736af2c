/*
 * Declares a sticky note provider that can drop or empty its table.
 */
namespace FTM.Data.DF.DataObjectProvider
{
  public interface IStickyNoteProvider : IDataObjectProvider
  {
    void RemoveTableIfExists();
    void ClearTableIfExists();
  }
}
