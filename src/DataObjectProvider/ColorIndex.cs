/*
 * Color slots numbered 1 to 4, with zero, the default value, marking an invalid index.
 */
namespace FTM.Data.DF.DataObjectProvider
{
	public enum ColorIndex
	{
		ColorIndexInvalid = 0,
		ColorIndexFF = 1,
		ColorIndexFM = 2,
		ColorIndexMF = 3,
		ColorIndexMM = 4,
	}
}
