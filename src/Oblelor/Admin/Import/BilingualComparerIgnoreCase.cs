using System;
using System.Collections.Generic;
using Pos.Shared;

namespace Oblelor.Admin.Import
{
  /// <summary>
  /// Two texts are equal when their French and their English texts are, ignoring case (a null text equals an empty one).
  /// </summary>
  public class BilingualComparerIgnoreCase : IEqualityComparer<Bilingual>
  {
    private static readonly StringComparer Comparer = StringComparer.CurrentCultureIgnoreCase;

    public bool Equals(Bilingual x, Bilingual y)
    {
      if (ReferenceEquals(x, y)) return true;
      if (x == null || y == null) return false;
      return Comparer.Equals(x.Fr ?? string.Empty, y.Fr ?? string.Empty) && Comparer.Equals(x.En ?? string.Empty, y.En ?? string.Empty);
    }

    public int GetHashCode(Bilingual obj)
    {
      if (obj == null) return 0;
      unchecked
      {
        return Comparer.GetHashCode(obj.Fr ?? string.Empty) * 397 ^ Comparer.GetHashCode(obj.En ?? string.Empty);
      }
    }
  }
}
