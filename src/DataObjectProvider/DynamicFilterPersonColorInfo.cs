/*
 * Immutable value holding one item's dynamic-filter color data: a color index, a colors string,
 * the item ID, a numeric type, and frozen and ready flags, all set once in the constructor.
 */
namespace FTM.Data.DF.DataObjectProvider
{
  public struct DynamicFilterPersonColorInfo
  {

    public DynamicFilterPersonColorInfo(
      long colorIndex,
      string colors,
      long itemID,
      int type,
      bool itemIsFrozen,
      bool itemIsReady)
    {
      this.ColorIndex = colorIndex;
      this.Colors = colors;
      this.ItemID = itemID;
      this.Type = type;
      this.ItemIsFrozen = itemIsFrozen;
      this.ItemIsReady = itemIsReady;
    }

    public long ColorIndex { get; }

    public string Colors { get; }

    public long ItemID { get; }

    public int Type { get; }

    public bool ItemIsFrozen { get; }

    public bool ItemIsReady { get; }
  }
}
