/*
 * Both enums are long-backed; CloudMediaType values equal the TableIndexes codes 13 and 38, and
 * Pending is the zero default.
 */
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
    public enum CloudMediaState : long
    {
        Pending                 = 0,
        Failed_SizeLimitExceeded= 1
    }

    public enum CloudMediaType : long
    {
        MediaFile           = (long)TableIndexes.MediaFile,
        MediaFileOriginal   = (long)TableIndexes.MediaFileOriginal
    }
}
