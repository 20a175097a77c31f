/*
 * Set that remembers first-insertion order: the HashSet answers membership while the List supplies
 * the order returned by Keys and by enumeration.
 */
using System.Collections;
using System.Collections.Generic;

namespace Elnero.Playback.LoopGenerator
{
    /// <summary>
    /// A set that keeps its items in insertion order, so that players generating the same loop (clock sync) get the same result
    /// </summary>
    public class GhettoHashSet<T> : IEnumerable<T>
    {
        private readonly HashSet<T> _set = new HashSet<T>();
        private readonly List<T> _items = new List<T>();

        public GhettoHashSet()
        {
        }

        public GhettoHashSet(IEnumerable<T> items)
        {
            UnionWith(items);
        }

        /// <summary>
        /// Returns the live list, so adding items while enumerating it throws.
        /// </summary>
        public IEnumerable<T> Keys
        {
            get { return _items; }
        }

        /// <summary>
        /// A duplicate returns false and leaves the order untouched, so adding B, A, B yields B, A.
        /// </summary>
        public bool Add(T item)
        {
            if (!_set.Add(item))
            {
                return false;
            }
            _items.Add(item);
            return true;
        }

        public void UnionWith(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public bool ContainsKey(T item)
        {
            return _set.Contains(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
