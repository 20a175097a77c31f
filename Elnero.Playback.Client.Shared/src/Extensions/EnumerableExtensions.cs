/*
 * Sequence helpers that wrap one item as a sequence or run an action on each item eagerly.
 */
using System;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.Extensions {
    public static class EnumerableExtensions {
        public static IEnumerable<T> AsEnumerable<T>(this T item)
        {
            yield return item;
        }

        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> list, Action<T> act)
        {
            foreach (T item in list) {
                act(item);
            }

            // Returns the source itself, so a lazy source is enumerated again by whoever reads the
            // result.
            return list;
        }
    }
}
