namespace FTM.Data.DF.DataObjectProvider.CustomTables
{
    /// <summary>
    /// LinkTableID values of the tables custom queries link to; equal to TableIndexes.
    /// </summary>
    public enum CustomTableIndexes
    {
        Person = TableIndexes.Person
    }
}
