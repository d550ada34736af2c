/*
 * Holds the two user_version values, as text, when they differ, and formats them into one message.
 * Unlike the other items, it carries no DifferenceType.
 */
namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public class VersionDifferenceItem : ICompareItem
    {
        public VersionDifferenceItem(string original, string second)
        {
            Original = original;
            Second = second;
        }

        public string Original { get; }
        
        public string Second { get; }
        
        public override string ToString()
        {
            return $"Different versions: original {Original} <-> second {Second}";
        }
    }
}
