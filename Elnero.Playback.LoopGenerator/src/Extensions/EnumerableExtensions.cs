/*
 * Lazily yields every list item once in random order, without changing the list.
 */
using System;
using System.Collections.Generic;

namespace Elnero.Playback.LoopGenerator.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> Randomize<T>(this IList<T> list)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));
            // Slot-to-index remap: null means the slot still holds its own index.
            var dictionary = new int?[list.Count];
            int n = list.Count;
            if (n <= 0)
                yield break;
            var rnd = new Random();
            while (n > 1)
            {
                int k = rnd.Next(n);
                yield return list[dictionary[k] ?? k];
                n--;
                // Moves the last unpicked index into the drawn slot, e.g. n=3, k=0 leaves slot 0
                // pointing at index 2.
                dictionary[k] = dictionary[n] ?? n;
            }
            yield return list[dictionary[0] ?? 0];
        }
    }
}
