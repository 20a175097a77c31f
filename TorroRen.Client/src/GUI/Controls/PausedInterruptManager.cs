/*
 * Keeps paused interrupt media elements, at most one per execution priority, in a dictionary
 * guarded by one lock. Storing under a priority that already has an element replaces it. Every
 * retrieval removes the element it returns, either for a given priority or in the fixed order
 * EventAlert, PollItOn, Interrupt.
 */
using TorroRen.Playlist.Models;
using System.Collections.Generic;
using System.Linq;

namespace TorroRen.GUI.Controls
{
    internal class PausedInterruptManager
    {
        #region fields

        readonly Dictionary<ExecutionPriority, IMediaElement> pausedMediaElements = new Dictionary<ExecutionPriority, IMediaElement>();
        readonly object pausedElementLocker = new object();

        #endregion


        #region public methods

        public bool AreTherePausedInterrupts
        {
            // Counts elements under every priority, including ones the highest-priority lookup
            // never returns.
            get { lock (pausedElementLocker) return pausedMediaElements.Count > 0; }
        }

        public void StorePausedInterruptMediaElement(ExecutionPriority interruptPriority, IMediaElement interruptElement)
        {
            lock (pausedElementLocker)
            {
                // The indexer silently overwrites any element already stored for this priority.
                this.pausedMediaElements[interruptPriority] = interruptElement;
            }
        }

        /// <summary>
        /// Searches the paused media element dictionary to see if the media element exists.
        /// </summary>
        public bool IsMediaElementPaused(IMediaElement mediaElement)
        {
            lock (pausedElementLocker)
            {
                // A match means the same instance is stored under any priority.
                return this.pausedMediaElements.Any(x => x.Value == mediaElement);
            }
        }

        /// <summary>
        /// Checks EventAlert, then PollItOn, then Interrupt, and removes and returns the first one
        /// found. Returns null if none of these three is stored; elements under other priorities
        /// stay in the dictionary.
        /// </summary>
        public IMediaElement ReturnHighestPriorityPausedInterruptElement()
        {
            lock (pausedElementLocker)
            {
                if (this.pausedMediaElements.ContainsKey(ExecutionPriority.EventAlert))
                    return this.ReturnAndRemoveMediaElementFromDict(ExecutionPriority.EventAlert);

                if (this.pausedMediaElements.ContainsKey(ExecutionPriority.PollItOn))
                    return this.ReturnAndRemoveMediaElementFromDict(ExecutionPriority.PollItOn);

                if (this.pausedMediaElements.ContainsKey(ExecutionPriority.Interrupt))
                    return this.ReturnAndRemoveMediaElementFromDict(ExecutionPriority.Interrupt);

                return null;
            }
        }

        public IMediaElement GetPausedInterruptByExecutionPriority(ExecutionPriority interruptPriority)
        {
            lock (pausedElementLocker)
            {
                // Removes the element as it is returned; null if this priority has nothing stored.
                return this.ReturnAndRemoveMediaElementFromDict(interruptPriority);
            }
        }

        #endregion


        #region private methods

        private IMediaElement ReturnAndRemoveMediaElementFromDict(ExecutionPriority priority)
        {
            IMediaElement mediaElementToRemove;

            // Callers already hold this lock; C# lock is re-entrant, so locking again here does
            // not deadlock.
            lock (pausedElementLocker)
            {
                if (this.pausedMediaElements.TryGetValue(priority, out mediaElementToRemove))
                    this.pausedMediaElements.Remove(priority);
            }

            // TryGetValue leaves this null when the priority is absent, so a missing entry returns
            // null.
            return mediaElementToRemove;
        }

        #endregion
    }
}
