namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Person: a local person id and its online id.
    /// </summary>
    public class Person
    {
        public long FtmId { get; set; }
        public string AmtId { get; set; }
    }
}
