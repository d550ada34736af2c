/*
 * Describes one row difference between two tables: a row with a given id missing from one side, or
 * a column whose values differ. ToString formats it as a message.
 */
using System;
using FTM.Shared;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public class TableRowDifferenceItem : ICompareItem
    {
        /// <summary>
        /// ColumnName, Original and Second appear only in the NotEqual message. The missing-row
        /// messages print just the table and the id.
        /// </summary>
        public TableRowDifferenceItem(string tableName, long id, string columnName,
            string original, string second, DifferenceType differenceType)
        {
            TableName = tableName;
            Id = id;
            ColumnName = columnName;
            Original = original;
            Second = second;
            DifferenceType = differenceType;
        }

        public string TableName { get; }

        public long Id { get; }

        public string ColumnName { get; }

        public string Original { get; }

        public string Second { get; }

        public DifferenceType DifferenceType { get; }

        public override string ToString()
        {
            switch (DifferenceType)
            {
                case DifferenceType.MissedInOriginal:
                    return $"In table '{TableName}' row with id '{Id}' missed in original";
                case DifferenceType.MissedInSecond:
                    return $"In table '{TableName}' row with id '{Id}' missed in second";
                case DifferenceType.NotEqual:
                    // For example, table Person, id 5, column Name with "Ann" and "Anna" reads: In
                    // table 'Person' row with id '5' has different value for column 'Name' :
                    // original - Ann <=> second - Anna.
                    return
                        $"In table '{TableName}' row with id '{Id}' has different value for column '{ColumnName}' : original - {Original} <=> second - {Second}";
                default:
                    // Any other value throws when printed.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
