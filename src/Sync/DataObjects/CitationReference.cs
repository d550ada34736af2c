namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_CitationReference: a citation used by a fact of a person.
    /// </summary>
    public class CitationReference
    {
        public int Id { get; set; }
        public string FtmId { get; set; }
        public string AmtId { get; set; }
        public long FactId { get; set; }
        public long PersonId { get; set; }
        public long CitationId { get; set; }
    }
}
