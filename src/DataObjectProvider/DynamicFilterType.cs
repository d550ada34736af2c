/*
 * Kinds of dynamic filter; Regular, value zero, is the default for an unset field.
 */
namespace FTM.Data.DF.DataObjectProvider
{
	public enum DynamicFilterType
	{
		Regular = 0,
		CurrentPerson = 1,
		Ancestors = 2,
		Descendants = 3,
		FourColorAncestors = 4,
		AncestorsDescendants = 5,
		FourColorAncestorsDescendants = 6,
	}
}
