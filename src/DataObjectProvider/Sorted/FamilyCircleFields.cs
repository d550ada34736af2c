/*
 * Column title constants for family circle data: ID, name, age and IsNew.
 */
namespace FTM.Data.DF.DataObjectProvider.Sorted
{
	public static class FamilyCircleFields
	{
		public readonly static string IDTitle = "Id";
		public readonly static string NameTitle = "Name";
		public readonly static string AgeTitle = "Age";
		public readonly static string NewTitle = "IsNew";
	}
}
