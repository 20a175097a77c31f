using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Elnero.Playback.Client.Shared.Collections {
    /// <summary>
    /// A list whose members lock it; enumeration walks a copy taken under the lock.
    /// </summary>
    public class ThreadSafeList<T> : IList<T> {
        private readonly List<T> items;
        private readonly object mutex = new object();

        public ThreadSafeList() {
            items = new List<T>();
        }

        public ThreadSafeList(IEnumerable<T> collection) {
            items = new List<T>(collection);
        }

        public T this[int index] {
            get { lock (mutex) { return items[index]; } }
            set { lock (mutex) { items[index] = value; } }
        }

        public int Count { get { lock (mutex) { return items.Count; } } }

        public bool IsReadOnly { get { return false; } }

        public void Add(T item) { lock (mutex) { items.Add(item); Monitor.PulseAll(mutex); } }

        public void AddRange(IEnumerable<T> collection) { lock (mutex) { items.AddRange(collection); Monitor.PulseAll(mutex); } }

        /// <summary>
        /// Removes the first item only when it is this one, so a consumer never drops an item another
        /// thread put in front of it.
        /// </summary>
        public bool RemoveFirstIfSpecific(T item) {
            lock (mutex) {
                if (items.Count == 0 || !EqualityComparer<T>.Default.Equals(items[0], item)) {
                    return false;
                }

                items.RemoveAt(0);
                return true;
            }
        }

        /// <summary>
        /// The first item, waiting up to timeoutMs for one to be added; default when none comes.
        /// </summary>
        public T Peek(int timeoutMs) {
            lock (mutex) {
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (items.Count == 0) {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(mutex, left)) {
                        return default(T);
                    }
                }

                return items[0];
            }
        }

        public void Clear() { lock (mutex) { items.Clear(); } }

        public bool Contains(T item) { lock (mutex) { return items.Contains(item); } }

        public void CopyTo(T[] array, int arrayIndex) { lock (mutex) { items.CopyTo(array, arrayIndex); } }

        public int IndexOf(T item) { lock (mutex) { return items.IndexOf(item); } }

        public void Insert(int index, T item) { lock (mutex) { items.Insert(index, item); Monitor.PulseAll(mutex); } }

        public bool Remove(T item) { lock (mutex) { return items.Remove(item); } }

        public void RemoveAt(int index) { lock (mutex) { items.RemoveAt(index); } }

        public IEnumerator<T> GetEnumerator() {
            lock (mutex) {
                return new List<T>(items).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
