/*
 * Records that a named schema object exists in one database but not the other, and renders it as a
 * sentence such as: Table "Person" missed in original.
 */
using System;

namespace FTM.Data.DF.Utils.SQLiteDatabaseComparer
{
    public class StructureDifferenceItem : ICompareItem
    {
        public StructureDifferenceItem(string name, string type, DifferenceType differenceType)
        {
            Name = name;
            Type = type;
            DifferenceType = differenceType;
        }

        public string Name { get; }

        public string Type { get; }

        public DifferenceType DifferenceType { get; }

        public override string ToString()
        {
            switch (DifferenceType)
            {
                case DifferenceType.MissedInOriginal:
                    return $"{Type.FirstCharToUpper()} \"{Name}\" missed in original";
                case DifferenceType.MissedInSecond:
                    return $"{Type.FirstCharToUpper()} \"{Name}\" missed in second";
                // A NotEqual item, or any other value, throws when printed.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
