/*
 * Plain mutable struct describing one person group: root person, filter type, member count, color
 * and name.
 */
using System.Drawing;

namespace FTM.Data.DF.DataObjectProvider
{
    public struct PersonGroup
    {
        public long RootPersonID;
        public DynamicFilterType Type;
        public long PersonsCount;
        public int ColorIndex;
        public long GroupID;
        public Color? groupColor;
        public string Name;
    }
}
