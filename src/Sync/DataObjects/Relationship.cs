using System;

namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Relationship. The dates are fields, as the provider passes them by ref.
    /// </summary>
    public class Relationship
    {
        public long ID { get; set; }
        public string FtmID { get; set; }
        public string AmtID { get; set; }
        public long PersonID { get; set; }
        public long OtherID { get; set; }
        public long OwnerID { get; set; }
        public int Type { get; set; }
        public DateTime CreatedTime;
        public DateTime ModifiedTime;
    }
}
