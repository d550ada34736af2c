/*
 * Converts between TableIndexes values and table names, using the enum member names themselves as
 * table names.
 */
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    public class TableDefinitions
    {
        public static string TableNameByIndex(TableIndexes tableIndex)
        {
            return tableIndex.ToString();
        }

        public static TableIndexes? TableIndexByName(string tableName)
        {
            // Returns null for names that fail to parse. TryParse also accepts numeric text, so
            // "3" yields the value 3 even if no member has that value.
            if (!System.Enum.TryParse(tableName, out TableIndexes tableIndex))
                return null;
            return tableIndex;
        }
    }
}
