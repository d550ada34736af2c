namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Citation: a citation mapping of one owner.
    /// </summary>
    public class Citation
    {
        public int ID { get; set; }
        public string FtmID { get; set; }
        public string AmtID { get; set; }
        public long CitationID { get; set; }
        public long OwnerID { get; set; }
    }
}
