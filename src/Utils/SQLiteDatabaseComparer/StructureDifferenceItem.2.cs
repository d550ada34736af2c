/*
 * Reports a schema object of one type that exists in only one of the two files. Its text is built
 * from the type and the name, for example "Index "idx_a" missed in second".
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

        /// <summary>
        /// Only the two "missed" kinds are handled; NotEqual, or any other value, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public override string ToString()
        {
            switch (DifferenceType)
            {
                case DifferenceType.MissedInOriginal:
                    return $"{Type.FirstCharToUpper()} \"{Name}\" missed in original";
                case DifferenceType.MissedInSecond:
                    return $"{Type.FirstCharToUpper()} \"{Name}\" missed in second";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
