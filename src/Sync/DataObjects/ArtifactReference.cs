namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_ArtifactReference: an artifact attached to an owner of a type.
    /// </summary>
    public class ArtifactReference
    {
        public string FtmId { get; set; }
        public string AmtId { get; set; }
        public int OwnerId { get; set; }
        public int Type { get; set; }
    }
}
