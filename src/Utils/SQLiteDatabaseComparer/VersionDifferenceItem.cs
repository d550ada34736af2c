/*
 * Holds two differing version strings and prints them, for example "Different versions: original 5
 * <-> second 6".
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
