namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Fact: a local fact id (text), its online id and the owning person.
    /// </summary>
    public class Fact
    {
        public string FtmID { get; set; }
        public string AmtID { get; set; }
        public long OwnerID { get; set; }
    }
}
