using System.Collections.Generic;
using Oblelor;

namespace Pos.Shared
{
  public static class GiftCardInfoExt
  {
    /// <summary>
    /// Adds the gift card to the collection behind the enumerable (a List once it is created).
    /// </summary>
    public static void Add(this IEnumerable<GiftCardInfo> gifts, GiftCardInfo gift)
    {
      if (gifts is ICollection<GiftCardInfo> collection)
      {
        collection.Add(gift);
        return;
      }
      throw new OblelorException("The gift card list cannot be added to");
    }
  }
}
