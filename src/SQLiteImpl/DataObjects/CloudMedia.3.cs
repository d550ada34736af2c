/*
 * Holds a media file's ID together with its cloud media type and state.
 */
namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
    public struct CloudMedia
    {
        public long MediaFileID { get; set; }

        public CloudMediaType TypeID { get; set; }

        public CloudMediaState State { get; set; }
    }
}
