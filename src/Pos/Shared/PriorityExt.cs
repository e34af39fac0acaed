/*
 * Sorts IPriority items ascending by Priority, with PrioritySecondary breaking ties.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pos.Shared
{
  public static class PriorityExt
  {
    /// <summary>
    /// By Priority, then by PrioritySecondary.
    /// </summary>
    public static IEnumerable<T> OrderByPriority<T>(this IEnumerable<T> items) where T : IPriority
    {
      // LINQ sorting is stable and deferred: items equal on both keys keep their input order, and
      // nothing sorts until enumeration.
      return items.OrderBy(i => i.Priority).ThenBy(i => i.PrioritySecondary);
    }
  }
}
