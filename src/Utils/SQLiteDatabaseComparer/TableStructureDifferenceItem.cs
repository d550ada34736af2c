/*
 * Describes one column difference in a table's structure: a column missing from one side, or a
 * column whose type differs. ToString formats it as a message.
 */
using System;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public class TableStructureDifferenceItem : ICompareItem
    {
        /// <summary>
        /// The two column types appear only in the NotEqual message. The missing-column messages
        /// print just the table and the column.
        /// </summary>
        public TableStructureDifferenceItem(string tableName, string columnName,
            string originalColumnType, string secondColumnType, DifferenceType differenceType)

        {
            TableName = tableName;
            ColumnName = columnName;
            OriginalColumnType = originalColumnType;
            SecondColumnType = secondColumnType;
            DifferenceType = differenceType;
        }

        public string TableName { get; }

        public string ColumnName { get; }

        public string OriginalColumnType { get; }

        public string SecondColumnType { get; }

        public DifferenceType DifferenceType { get; }

        public override string ToString()
        {
            switch (DifferenceType)
            {
                case DifferenceType.MissedInOriginal:
                    return $"In table '{TableName}' column '{ColumnName}' missed in original";
                case DifferenceType.MissedInSecond:
                    return $"In table '{TableName}' column '{ColumnName}' missed in second";
                case DifferenceType.NotEqual:
                    // For example, table Person, column Age, typed System.Int64 and System.String,
                    // reads: In table 'Person' column 'Age' has different type: original -
                    // System.Int64 <=> second - System.String.
                    return
                        $"In table '{TableName}' column '{ColumnName}' has different type: original - {OriginalColumnType} <=> second - {SecondColumnType}";
                default:
                    // Any other value throws when printed.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
