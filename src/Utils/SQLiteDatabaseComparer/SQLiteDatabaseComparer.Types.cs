/*
 * Classifies a difference: present on only one side, or present on both but unequal.
 */
namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public enum DifferenceType
    {
        MissedInOriginal,
        MissedInSecond,
        NotEqual,
    }
}
