using System;

namespace Pos.Shared
{
  public static class CommunicationFlagExt
  {
    /// <summary>
    /// The flags with flag set (value true) or cleared (value false).
    /// </summary>
    public static CommunicationFlag SetFlags(this CommunicationFlag flags, CommunicationFlag flag, bool value)
    {
      long current = Convert.ToInt64(flags);
      long bits = Convert.ToInt64(flag);
      current = value ? current | bits : current & ~bits;
      return (CommunicationFlag)Enum.ToObject(typeof(CommunicationFlag), current);
    }
  }
}
