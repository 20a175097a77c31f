/*
 * A thread-safe FIFO queue whose readers can block until an item arrives. Every member takes the
 * same private lock. The adding methods and Clear call Monitor.PulseAll, so threads parked in
 * Dequeue wake and check the queue again. A timed Dequeue returns default(T) when nothing arrives
 * in time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Elnero.Playback.Client.Shared.Collections {
    public class BlockingQueue<T> {
        private readonly Queue<T> _queue;
        /// <summary>
        /// The single lock object for the queue. Monitor.Wait and PulseAll must use this same
        /// object, or waiting readers are never woken.
        /// </summary>
        private readonly object _syncRoot;

        public BlockingQueue()
        {
            this._queue = new Queue<T>();
            this._syncRoot = new Object();
        }

        public int Count()
        {
            lock (_syncRoot) {
                return _queue.Count;
            }
        }

        public void Clear()
        {
            lock (_syncRoot) {
                _queue.Clear();
                // Waiting readers wake, find the queue still empty and wait again.
                Monitor.PulseAll(_syncRoot);
            }
        }

        public void Enqueue(T value)
        {
            lock (_syncRoot) {
                _queue.Enqueue(value);
                Monitor.PulseAll(_syncRoot);
            }
        }

        public void EnqueueRange(T[] values)
        {
            lock (_syncRoot) {
                foreach (T value in values) {
                    _queue.Enqueue(value);
                }

                Monitor.PulseAll(_syncRoot);
            }
        }

        public T Dequeue()
        {
            return this.Dequeue(System.Threading.Timeout.Infinite);
        }

        public T Dequeue(int millisecondsTimeout)
        {
            lock (_syncRoot) {
                // This is a loop rather than an if because a pulse from Clear, or a reader that
                // got there first, can leave the queue empty on wake-up. Each new wait restarts
                // the full timeout.
                while (_queue.Count == 0) {
                    if (!Monitor.Wait(_syncRoot, millisecondsTimeout)) {
                        // The wait timed out. default(T) cannot be told apart from a stored
                        // default value such as null or 0.
                        return default(T);
                    }
                }

                return _queue.Dequeue();
            }
        }

        public bool RemoveIfSame(T element)
        {
            lock (_syncRoot) {
                if (_queue.Count == 0) {
                    return false;
                }

                T item = _queue.Peek();

                // Only the head is compared. A null element throws NullReferenceException when the
                // queue is not empty.
                if (element.Equals(item)) {
                    _queue.Dequeue();
                    return true;
                }

                return false;
            }
        }

        public T Peek()
        {
            lock (_syncRoot) {
                return this._queue.Count != 0 ? this._queue.Peek() : default(T);
            }
        }

        public T[] DequeueAll()
        {
            lock (_syncRoot) {
                // Copying and clearing under one lock means no item is lost or returned twice
                // between the two steps.
                T[] values = this._queue.ToArray();
                this._queue.Clear();

                return values;
            }
        }
    }
}
