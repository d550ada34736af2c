/*
 * Names virtual table indexes; MediaThumbnail is fixed at 10000.
 */
namespace FTM.Data.DF.DataObjectProvider
{
  public enum VirtualTableIndexes
  {
    MediaThumbnail = 10000,
  }
}
