namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Row of Sync_Setting: a named text value.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; }
        public string StringValue { get; set; }
    }
}
