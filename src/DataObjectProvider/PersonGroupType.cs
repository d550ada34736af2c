/*
 * Group kinds numbered 0 to 8; Custom is the zero default, and FourColor variants pair with
 * ancestor, descendant and subgroup forms.
 */
namespace FTM.Data.DF.DataObjectProvider
{
    public enum PersonGroupType
    {
        Custom = 0,
        SinglePerson = 1,
        Ancestors = 2,
        Descendants = 3,
        FourColorAncestors = 4,
        FourColorSubgroups = 5,
        AncestorsDescendants = 6,
        FourColorAncestorsDescendants = 7,
        FourColorAncestorsDescendantsSubGroups = 8
    }
}
