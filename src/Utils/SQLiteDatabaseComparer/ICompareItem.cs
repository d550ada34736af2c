namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    /// <summary>
    /// One difference found by SqLiteDatabaseComparer; the kinds are told apart by their class.
    /// </summary>
    public interface ICompareItem
    {
    }
}
