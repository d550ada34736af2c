namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Note: a local note id (text) and its online id.
    /// </summary>
    public class Note
    {
        public string FtmID { get; set; }
        public string AmtID { get; set; }
    }
}
