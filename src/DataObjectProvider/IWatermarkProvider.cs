/*
 * Declares lookup of watermark option strings by name, plus a default name.
 */
namespace FTM.Data.DF.DataObjectProvider
{
  public interface IWatermarkProvider : IDataObjectProvider
  {
    string DefaultWatermarkName { get; }
    string GetWatermarkOptionsByName(string name);
  }
}
