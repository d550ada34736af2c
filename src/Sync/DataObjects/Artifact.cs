namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Artifact: a media file mapping with its size, watermark and captions.
    /// </summary>
    public class Artifact
    {
        public string FtmId { get; set; }
        public string AmtId { get; set; }
        public long Size { get; set; }
        public long? FtmWid { get; set; }
        public long? AmtWidth { get; set; }
        public long? AmtHeight { get; set; }
        public string FtmFileCaption { get; set; }
        public string FtmFileDescription { get; set; }
        public string FtmFileDate { get; set; }
    }
}
