/*
 * In-place Fisher–Yates shuffle: from the last index down, each element swaps with a random index
 * at or below it, drawn from Util.Rnd.
 */
using System.Collections.Generic;

namespace Pos.Shared
{
    public static class IListExtensions
    {
        /// <summary>
        /// Shuffles the element order of the specified list.
        /// </summary>
        public static void Shuffle<T>(this IList<T> lst)
        {
            for (int i = lst.Count - 1; i >= 0; --i)
            {
                int newI = Util.Rnd.Next(i + 1);
                T old = lst[newI];
                T oldI = lst[i];
                lst[i] = old;
                lst[newI] = oldI;
            }
        }
    }
}
