namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Repository: a local repository id and its online id.
    /// </summary>
    public class Repository
    {
        public long FtmId { get; set; }
        public string AmtId { get; set; }
    }
}
