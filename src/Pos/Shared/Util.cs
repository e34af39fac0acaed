using System;

namespace Pos.Shared
{
  public static partial class Util
  {
    public static int StrToInt(this string value, int defaultValue = 0)
    {
      // Null, blank, non-numeric or out-of-range text gives defaultValue.
      return int.TryParse(value?.Trim(), out int result) ? result : defaultValue;
    }
  }
}
