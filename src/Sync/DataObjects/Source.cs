namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Source: a local source id and its online id.
    /// </summary>
    public class Source
    {
        public long FtmId { get; set; }
        public string AmtId { get; set; }
    }
}
