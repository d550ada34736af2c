/*
 * Carries one person-to-media tag: the AMT IDs of both, the rectangle as stored JSON, and its
 * parsed coordinates, which stay null when the JSON is absent or cannot be parsed.
 */
using Newtonsoft.Json;

namespace FTM.Data.DF.Sync.DataObjects
{
    public class MediaTag
    {
        public string PersonAmtId { get; set; }
        public string MediaAmtId { get; set; }
        public string AmtRect { get; set; }
        public long? x { get; set; }
        public long? y { get; set; }
        public long? w { get; set; }
        public long? h { get; set; }

        internal void ResetRect()
        {
            this.x = null;
            this.y = null;
            this.w = null;
            this.h = null;
        }
    }
}
