/*
 * Implements IPlaceDataObject with no data behind it: each of its four properties throws
 * NotSupportedException on both get and set, so any read or write of a place through this type
 * fails at run time.
 */
using FTM.Data.DF.DataObjects;
using System;

namespace FTM.Data.DF.SQLiteImpl.DataObjects
{
    internal class SQLitePlaceDataObject : IPlaceDataObject
    {
        public DateTime CreateDate { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public string DisplayName { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public string Name { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public DateTime UpdateDate { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    }
}
