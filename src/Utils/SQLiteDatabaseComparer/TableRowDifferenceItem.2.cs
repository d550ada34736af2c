/*
 * Describes a row-level difference in one table: either a row missing on one side, or one column
 * value that differs between two paired rows.
 */
using System;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public class TableRowDifferenceItem : ICompareItem
    {
        public TableRowDifferenceItem(string tableName, long id, string columnName, string original, string second, DifferenceType differenceType)
        {
            TableName = tableName;
            Id = id;
            ColumnName = columnName;
            Original = original;
            Second = second;
            DifferenceType = differenceType;
        }

        public string  TableName { get; }
        
        /// <summary>
        /// Holds the ID column value, or the rowid when the tables were paired by rowid.
        /// </summary>
        public long Id { get; }
        
        public string ColumnName { get; }

        /// <summary>
        /// Original and Second are null for missing-row items, and for any cell that is NULL.
        /// </summary>
        public string Original { get; }

        public string Second { get; }
        
        public DifferenceType DifferenceType { get; }

        /// <summary>
        /// A null value is written as empty text after "original -" or "second -".
        /// </summary>
        public override string ToString()
        {
            switch (DifferenceType)
            {
                case DifferenceType.MissedInOriginal:
                    return $"In table '{TableName}' row with id '{Id}' missed in original";
                case DifferenceType.MissedInSecond:
                    return $"In table '{TableName}' row with id '{Id}' missed in second";
                case DifferenceType.NotEqual:
                    return $"In table '{TableName}' row with id '{Id}' has different value for column '{ColumnName}' : original - {Original} <=> second - {Second}";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
