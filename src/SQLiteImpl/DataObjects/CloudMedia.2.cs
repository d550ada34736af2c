/*
 * Defines long-backed cloud media kinds and states; Pending is 0, the default state.
 */
using FTM.Data.DF.Query.Filters;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CloudMediaProviderConst;

namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
  public enum CloudMediaType : long
  {
    MediaFile = 13,
    MediaFileOriginal = 38,
  };

  public enum CloudMediaState : long
  {
    Pending = 0,
    Failed_SizeLimitExceeded = 1,
  };
}
