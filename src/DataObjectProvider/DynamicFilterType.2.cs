/*
 * Enumerations for dynamic filters with fixed numeric values: ColorIndex gives four color indexes
 * plus an invalid zero, and DynamicFilterType gives the filter kinds.
 */
namespace FTM.Data.DF.DataObjectProvider {

  public enum ColorIndex {
    ColorIndexInvalid = 0,
    ColorIndexFF = 1,
    ColorIndexFM = 2,
    ColorIndexMF = 3,
    ColorIndexMM = 4
  }

  /// <summary>
  /// Тип динамического фильтра
  /// </summary>
  public enum DynamicFilterType {
    Regular = 0,
    CurrentPerson = 1,
    Ancestors = 2,
    Descendants = 3,
    FourColorAncestors = 4,
    AncestorsDescendants = 5,
    FourColorAncestorsDescendants = 6
  }
}
