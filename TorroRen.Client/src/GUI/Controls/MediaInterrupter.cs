/*
 * Overrides a zone's regular content with interrupt executions, and returns to that content when
 * no interrupt is left at play. Interrupt pauses the zone's content, then picks a media element:
 * the queued one, a bank element while paused interrupts exist, or the primary element for the
 * media type. It enqueues the execution through the zone, plays it, and preloads the next spot
 * through QueueNextOverrideSpot. StopInterrupt and RemoveFromPlay update the at-play and
 * do-not-play Guid lists, then replay a displaced execution, resume the highest-priority paused
 * interrupt, or call ResumeToNormalPlay. Most element work runs through _zone.Control.InvokeSync.
 * The shared state is InterruptElement, QueuedInterruptElement, the three lists and the
 * double-buffer dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.GUI.Utilities;
using TorroRen.GUI.Views;
using TorroRen.Library;
using TorroRen.Management;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using Hyena;

namespace TorroRen.GUI.Controls
{
    public class MediaInterrupter : IMediaInterrupter, IDisposable
    {
        /// <summary>
        /// The zone whose content is paused and resumed around interrupts, whose Control runs
        /// element work through InvokeSync, and which loads executions into elements through
        /// SetNewTimerAndEnqueue.
        /// </summary>
        private readonly IZone _zone;
        private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Interrupt Media Element - used to override the content
        /// </summary>
        private IMediaElement InterruptElement;
        /// <summary>
        /// Element already loaded with the next execution, ready for Interrupt or
        /// InterruptWithQueuedSpot to take over. It is null when nothing is queued.
        /// </summary>
        private IMediaElement QueuedInterruptElement;

        /// <summary>
        /// Source IDs of interrupts that were stopped or removed. Interrupt and
        /// InterruptWithQueuedSpot refuse executions carrying these IDs until
        /// ClearStoredInterruptInfo empties the list.
        /// </summary>
        private List<Guid> _doNotPlayInterrupts = new List<Guid>();
        /// <summary>
        /// Source IDs of interrupts treated as currently playing. StopInterrupt returns to regular
        /// content only when this list is empty after blocked IDs are filtered out.
        /// </summary>
        private List<Guid> _interruptAtPlay = new List<Guid>();
        /// <summary>
        /// Executions displaced by a same-priority interrupt from a different source, kept in
        /// arrival order so StopAndReplaceInterruptElement can replay the oldest first.
        /// </summary>
        private List<IExecution> _previousExecution = new List<IExecution>();
        /// <summary>
        /// Set by DoubleBufferInterruptMediaElements. While false, InterruptWithQueuedSpot returns
        /// null at once, and DisposeMediaElementIfFromMediaElementBank does not look at the
        /// double-buffered sets.
        /// </summary>
        private bool _doubleBufferOverrides;
        /// <summary>
        /// A second per-media-type set of elements for each double-bufferable interrupt type. It is
        /// created on demand and removed by TearDownInterruptDoubleBufferingElement once no
        /// interrupt element remains.
        /// </summary>
        private readonly Dictionary<DoubleBufferableInterruptType, Dictionary<MediaType, IMediaElement>> DoubleBufferedInterruptMediaElements = new Dictionary<DoubleBufferableInterruptType, Dictionary<MediaType, IMediaElement>>();

        /// <summary>
        /// keeps track of whether to use a Media Element for the particular media type, 
        /// since Interrupts are double buffered two media elements are initially created, 
        /// but only one can be used at a given time. 
        /// </summary>
        private Dictionary<DoubleBufferableInterruptType, bool> DoubleBufferMediaSwitches = new Dictionary<DoubleBufferableInterruptType, bool> { { DoubleBufferableInterruptType.ProgrammaticTrigger, true }, { DoubleBufferableInterruptType.LightbulbAudience, true } };

        /// <summary>
        /// Optional. When null, elements come from InitializeMediaElement, transitions are skipped,
        /// and disposal removes controls from the zone's control group directly.
        /// </summary>
        private IInterruptTransitioner _interruptTransitionHandler;

        /// <summary>
        /// Holds elements of interrupts set aside by a higher-priority one or enqueued while a
        /// higher one plays. StopInterrupt resumes them highest priority first.
        /// </summary>
        private readonly PausedInterruptManager _pausedInterruptManager;

        /// <summary>
        /// Source of fresh elements while paused interrupts exist, so a paused element is not
        /// reused for new content.
        /// </summary>
        private IInitializedMediaElementBank _mediaElementBankForInterrupts;

        /// <summary>
        /// Primary elements, one per MediaType, created once and reused for every interrupt. Only
        /// Dispose releases them; DisposeMediaElementIfFromMediaElementBank always skips them.
        /// </summary>
        private readonly Dictionary<MediaType, IMediaElement> InterruptMediaElements;

        public bool InterruptMode { get; private set; }
        public InterruptState CurrentInterruptState { get; private set; }
        public IExecution InterruptExecution
        {
            // Null whenever no interrupt element is assigned, for example after
            // ResumeToNormalPlay.
            get { return InterruptElement?.CurrentExecution; }
        }

        /// <summary>
        /// False only for a WbUrlMediaElement on Linux; in that case transitions into and out of
        /// the interrupt are not performed.
        /// </summary>
        private bool InterruptIsNotWebUrlOROSIsNotLinux
        {
            get
            {
                return (!(InterruptElement is WbUrlMediaElement) ||
                        !PlatformDetection.IsLinux);
            }
        }

        /// <param name="mediaElementBankForInterrupts">Bank used to create the paused interrupt media elements mid interrupt. 
        /// Should be used instead of directly initializing the paused interrupt elements.</param>
        public MediaInterrupter(IZone zone, IInitializedMediaElementBank mediaElementBankForInterrupts, IInterruptTransitioner interruptTransitioner = null)
        {
            // The transitioner must be assigned before CreateMediaElementsForOverrides runs,
            // because element creation asks it first and only falls back to InitializeMediaElement
            // when it is absent or returns null.
            _zone = zone;
            InterruptMode = false;
            _interruptTransitionHandler = interruptTransitioner;
            _mediaElementBankForInterrupts = mediaElementBankForInterrupts;

            _pausedInterruptManager = new PausedInterruptManager();
            InterruptMediaElements = CreateMediaElementsForOverrides();
        }

        /// <summary>
        /// Plays an execution over the zone. It either enqueues it as paused because it has lower
        /// priority, pre-empts a running interrupt, replaces a same-priority one, or starts
        /// interrupt mode from regular content. It then preloads futureExecution as the next spot.
        /// </summary>
        public void Interrupt(IExecution execution, InterruptState interruptState, IExecution futureExecution, ExecutionPriority? currentExecutionPriority)
        {
            // A null execution is only logged; no state changes.
            if (execution == null)
            {
                Logger.Error("Execution was null.");
                return;
            }

            // Determine whether we are allowed to play this Execution (has it been stopped?)
            if (execution.InterruptSourceID != null)
            {
                // A source that was stopped earlier stays blocked until stored interrupt info is
                // cleared.
                if (_doNotPlayInterrupts.Contains((Guid)execution.InterruptSourceID))
                {
                    Logger.Debug("Stop interrupt element and block interrupt element execution");
                    return;
                }
            }

            // All element and state changes below run synchronously through the zone control.
            _zone.Control.InvokeSync(() =>
            {
                // A lifted nullable comparison, so it is false when no current priority is given.
                // If the running priority ranks above the new one, the new execution is loaded
                // into a bank element and stored as paused, not played. StopInterrupt can resume
                // it later.
                if (currentExecutionPriority != null && currentExecutionPriority > execution.ExecutionPriority)
                {
                    Logger.DebugFormat("Interrupt of lower priority: [{0}] was called. It will be added to the interrupt queue to play after higher priority ones: [{1}].", execution.ExecutionPriority, currentExecutionPriority);
                    var pausedInterruptMediaElement = _mediaElementBankForInterrupts.GetInitializedMediaElementByType(execution.Design.MediaType);
                    _zone.SetNewTimerAndEnqueue(pausedInterruptMediaElement, execution);
                    _pausedInterruptManager.StorePausedInterruptMediaElement(execution.ExecutionPriority, pausedInterruptMediaElement);
                    return;
                }

                Logger.Debug("Initiating interrupt");
                CurrentInterruptState = interruptState;
                // Reached only if the lower-priority case did not return. A different, non-Custom
                // priority while in interrupt mode pre-empts the running interrupt: its element is
                // stored, hidden and paused, the lists are reset, and the queued spot is dropped,
                // since it was prepared for the pre-empted interrupt.
                if (InterruptMode && currentExecutionPriority != execution.ExecutionPriority && execution.ExecutionPriority != ExecutionPriority.Custom)
                {
                    Logger.DebugFormat("Interrupt of higher priority: [{0}] was called. Pausing current interrupt and starting new Interrupt: [{1}]", currentExecutionPriority, execution.ExecutionPriority);
                    _pausedInterruptManager.StorePausedInterruptMediaElement(InterruptExecution.ExecutionPriority, InterruptElement);
                    InterruptElement.Hide();
                    InterruptElement.Pause();
                    ClearStoredInterruptInfo();
                    DequeueInterruptSpot();
                }

                // Regular content is paused only on the first entry into interrupt mode; nested
                // interrupts leave it paused.
                if (!InterruptMode && _zone.PlayingNow != null)
                {
                    Logger.Debug("Pausing current content");
                    _zone.PauseContentForInterrupt();
                    Logger.Debug("Paused running content");
                }

                var oldMediaElement = (IMediaElement)null;
                var updatingInterruptToHigherPriority = false;

                // When already interrupting, the old element is kept so it can be stopped after
                // the switch, and the transition is skipped. A same-priority execution from
                // another source saves the current one for later replay.
                if (InterruptMode)
                {
                    updatingInterruptToHigherPriority = true;
                    oldMediaElement = InterruptElement;
                    if (currentExecutionPriority == execution.ExecutionPriority && InterruptExecution.InterruptSourceID != execution.InterruptSourceID)
                    {
                        _previousExecution.Add(InterruptExecution);
                    }
                }
                else
                {
                    InterruptMode = true;
                }

                // The preloaded element is used only when no interrupts are paused. Otherwise the
                // new execution gets a fresh bank element, because a paused element may be one of
                // the primary elements.
                if (QueuedInterruptElement != null && !_pausedInterruptManager.AreTherePausedInterrupts)
                {
                    InterruptElement = QueuedInterruptElement;
                    QueuedInterruptElement = null;
                    Logger.DebugFormat("Interrupting with {0} from queued spot", InterruptElement);
                }
                else
                {
                    InterruptElement = _pausedInterruptManager.AreTherePausedInterrupts
                        ? _mediaElementBankForInterrupts.GetInitializedMediaElementByType(execution.Design.MediaType)
                        : InterruptMediaElements[execution.Design.MediaType];

                    Logger.DebugFormat("Interrupting with {0}, queuing spot right now", InterruptElement);

                    // A newly chosen element has not been loaded with this execution yet, so it is
                    // enqueued here; the queued element was loaded by QueueNextOverrideSpot.
                    _zone.SetNewTimerAndEnqueue(InterruptElement, execution);
                }

                _interruptTransitionHandler?.CenterInterruptFormInZone();
                Logger.Debug($"Should play {execution.Design.DesignID}");

                // If the element is not ready within the polling window, Play is skipped, but
                // interrupt mode and the chosen element stay in place.
                if (isInterruptElementLoaded())
                {
                    InterruptElement.Play();
                }

                if (execution.InterruptSourceID != null)
                {
                    var id = (Guid)execution.InterruptSourceID;
                    // The source is recorded once and never while blocked. StopInterrupt relies on
                    // this list to decide whether anything is still playing.
                    if (!_interruptAtPlay.Contains(id) && !_doNotPlayInterrupts.Contains(id))
                        _interruptAtPlay.Add(id);
                }

                // Skipped while paused interrupts exist, because in the pre-emption case the old
                // element was just stored as paused and must stay resumable.
                if (oldMediaElement != null && InterruptElement != oldMediaElement && !_pausedInterruptManager.AreTherePausedInterrupts)
                {
                    oldMediaElement.Stop(false);
                }

                // Switching between interrupts happens without a visible transition; only entry
                // from regular content animates.
                if (updatingInterruptToHigherPriority)
                {
                    _interruptTransitionHandler?.SkipTransition();
                }
                else if (InterruptIsNotWebUrlOROSIsNotLinux)
                {
                    _interruptTransitionHandler?.PerformTransitionToInterrupt(InterruptElement.DisableTransitions);
                }

                // Preloads the following spot into the other buffer; a null futureExecution queues
                // nothing.
                QueueNextOverrideSpot(futureExecution);
            });
        }

        /// <summary>Interrupt immediately with the next spot</summary>
        public IExecution InterruptWithQueuedSpot(IExecution futureExecution, ExecutionPriority priority)
        {
            // Returns the execution that moved from the queued slot into play, or null when double
            // buffering is off, nothing is queued, the source is blocked, or the priority differs.
            IExecution previouslyQueuedInterruptExecution = null;

            // This does nothing if  _doubleBufferOverrides is false because there is never a queued interrupt spot.
            // This is only used for the double buffering of audience AIEs.
            if (!_doubleBufferOverrides)
            {
                return null; 
            }

            _zone.Control.InvokeSync(() =>
            {
                // Without a queued element there is nothing to switch to; the current interrupt
                // keeps playing.
                if (QueuedInterruptElement == null)
                {
                    Logger.Warn("Expected queued interrupt but found none");
                    return;
                }

                // Determine whether we are allowed to play this Execution (has it been stopped?)
                if (QueuedInterruptElement.CurrentExecution.InterruptSourceID != null)
                {
                    if (_doNotPlayInterrupts.Contains((Guid)QueuedInterruptElement.CurrentExecution.InterruptSourceID))
                    {
                        Logger.Debug("Stop queued interrupt element and block interrupt element execution");
                        return;
                    }
                }

                var queuedExec = QueuedInterruptElement.CurrentExecution;

                // A queued spot prepared for another priority is discarded instead of played, and
                // null is returned.
                if (queuedExec.ExecutionPriority != priority)
                {
                    Logger.Debug($"Switching from {queuedExec.ExecutionPriority} to {priority}");
                    // Just dequeue.  Unless we switch types often, we'll never reach this code.
                    DequeueInterruptSpot();
                    return;
                }

                Logger.Debug("Initiating interrupt");
                var oldMediaElement = InterruptElement;
                // The queued element was already loaded by QueueNextOverrideSpot, so Play is
                // called without enqueueing or a readiness check.
                InterruptElement = QueuedInterruptElement;
                previouslyQueuedInterruptExecution = queuedExec;
                QueuedInterruptElement = null;

                Logger.DebugFormat("Interrupting with {0} from queued spot", InterruptElement);

                _interruptTransitionHandler?.CenterInterruptFormInZone();
                Logger.Debug($"Should play {previouslyQueuedInterruptExecution.Design.DesignID}");
                InterruptElement.Play();
                Logger.Debug("Switched to interrupt content");

                // Switching to a queued spot always sets AudienceFound, whatever state was set
                // before.
                CurrentInterruptState = InterruptState.AudienceFound;

                // The element that was playing is stopped only if it is not the one now in use.
                if ((oldMediaElement != null) && (InterruptElement != oldMediaElement))
                {
                    oldMediaElement.Stop(false);
                }

                // This is a switch between interrupts, so no transition animation runs.
                _interruptTransitionHandler?.SkipTransition();

                // Determine whether we are allowed to play this Execution (has it been stopped?)
                if (futureExecution.InterruptSourceID != null)
                {
                    // A blocked future execution is replaced by null, so QueueNextOverrideSpot
                    // queues nothing and the current spot becomes the last one.
                    if (_doNotPlayInterrupts.Contains((Guid)futureExecution.InterruptSourceID))
                    {
                        Logger.Debug("Cancel upcoming execution");
                        futureExecution = null;
                    }
                }

                QueueNextOverrideSpot(futureExecution);
            });

            return previouslyQueuedInterruptExecution;
        }

        /// <summary>
        /// This sets the Override back to false, disposes of the 
        /// Interrupt media element & causes us to begin playing the 
        /// current content in the SpotQueue [_contentTimer] after the current spot has ended.
        /// </summary>
        public void StopInterrupt()
        {
            // Outside interrupt mode this is a no-op.
            if (!InterruptMode) return;

            Logger.Debug("Stopping an interrupted element");

            // The stopping interrupt's source is moved from at-play to blocked, so queued or later
            // executions from it are refused.
            if (InterruptExecution.InterruptSourceID != null)
            {
                _interruptAtPlay.Remove((Guid) InterruptExecution.InterruptSourceID);
                _doNotPlayInterrupts.Add((Guid) InterruptExecution.InterruptSourceID);
                _previousExecution.Remove(InterruptExecution);
            }

            // If same-priority executions were displaced, the oldest is replayed before deciding
            // what else to do.
            if (_previousExecution.Count > 0)
            {
                StopAndReplaceInterruptElement();
            }

            // A paused interrupt takes priority over returning to regular content. The current
            // element is stopped, the highest-priority paused element is shown and resumed, and
            // the old element is disposed only if it came from the bank.
            if (_pausedInterruptManager.AreTherePausedInterrupts)
            {
                _zone.Control.InvokeSync(() =>
                {
                    InterruptElement.Stop(false);
                    var previousInterruptElement = InterruptElement;

                    InterruptElement = _pausedInterruptManager.ReturnHighestPriorityPausedInterruptElement();
                    Logger.Debug($"The previous interrupt of type {InterruptElement.CurrentExecution.ExecutionPriority} will be resumed");

                    InterruptElement.ShowElement();
                    InterruptElement.Resume();
                    CurrentInterruptState = InterruptState.AudienceFound;

                    DisposeMediaElementIfFromMediaElementBank(previousInterruptElement);
                    // The resumed interrupt's source counts as at play again, so a later
                    // StopInterrupt finds it.
                    if (InterruptExecution.InterruptSourceID != null)
                    {
                        _interruptAtPlay.Add((Guid)InterruptExecution.InterruptSourceID);
                    }
                });
                return;
            }

            if (_doNotPlayInterrupts.Count > 0) //filter out the upcoming interrupt (potentially in the element queue)
            {
                // Blocked IDs are removed, so a stopped upcoming interrupt does not keep interrupt
                // mode alive.
                _interruptAtPlay = _interruptAtPlay.Where(x => !_doNotPlayInterrupts.Contains(x)).ToList();
            }

            // Another interrupt is still at play, so regular content is not resumed.
            if (_interruptAtPlay.Count != 0) // there is another interrupt being played
                return;

            _zone.Control.InvokeSync(() =>
            {
                if (QueuedInterruptElement == null)
                {
                    return;
                }
                Logger.Debug("Dequeuing double buffered media elements for " + InterruptElement.CurrentExecution.ExecutionPriority);
                // Nothing remains at play, so the preloaded next spot is stopped and dropped
                // before returning to content.
                DequeueInterruptSpot();
            });

            ResumeToNormalPlay();
        }



        /// <summary>
        /// Acts only on a source currently at play: that source is blocked and its displaced
        /// execution entry dropped. Whenever the at-play list is empty afterwards, even for a null
        /// or unknown ID, regular content is resumed.
        /// </summary>
        public void RemoveFromPlay(Guid? interruptSourceId)
        {
            if ((interruptSourceId != null) && (_interruptAtPlay.Contains((Guid)interruptSourceId)))
            {
                Logger.Debug("Removing interrupt element from play");
                _doNotPlayInterrupts.Add((Guid)interruptSourceId);
                _interruptAtPlay.Remove((Guid)interruptSourceId);
                _previousExecution.Remove(InterruptExecution);
            }

            if (_interruptAtPlay.Count == 0)
            {
                ResumeToNormalPlay();
            }
        }

        /// <summary>
        /// Replays the oldest displaced execution if its source is still at play. It clears the
        /// current element's timer and queue, then calls Interrupt with the current priority, which
        /// takes the same-priority replacement path. The oldest entry is removed whether or not it
        /// was replayed.
        /// </summary>
        private void StopAndReplaceInterruptElement()
        {
            _zone.Control.InvokeSync(() =>
            {
                var id = _previousExecution.First().InterruptSourceID;
                if (!(id == null) && _interruptAtPlay.Contains((Guid)id) && _interruptAtPlay.Count > 0)
                {
                    Logger.Debug("Stopping and replacing interrupted element");

                    InterruptElement.DisposeTimer();
                    InterruptElement.ClearQueue();
                    Interrupt(_previousExecution.First(), CurrentInterruptState, null,
                        InterruptExecution?.ExecutionPriority);
                }
                _previousExecution.RemoveAt(0);
            });
        }

        #region Helper Methods

        /// <summary>
        /// Polls readiness five times with 20 ms sleeps, blocking the calling thread for up to
        /// about 100 ms. It logs the element's reason and returns false if the element never
        /// becomes ready.
        /// </summary>
        private bool isInterruptElementLoaded()
        {
            for (var i = 0; i < 5; i++)
            {
                Thread.Sleep(20);
                if (InterruptElement.ReadyState.State == ReadyState.Ready)
                {
                    return true;
                }
            }
            Logger.Info("Skipping spot. Reason: " + InterruptElement.ReadyState.Reason);

            return false;
        }

        /// <summary>
        /// This sets the Override back to false, disposes of the 
        /// Interrupt media element & causes us to begin playing the 
        /// current content in the SpotQueue [_contentTimer] after the current spot has ended.
        /// </summary>
        private void ResumeToNormalPlay()
        {
            // Captured before InterruptElement is set to null below, so the double-buffer teardown
            // still knows which interrupt type ended.
            var executionPriorityOfInterruptToStop = InterruptElement?.CurrentExecution.ExecutionPriority;
            _zone.Control.InvokeSync(() =>
            {
                // With neither element present there is nothing to stop, and interrupt mode is
                // left unchanged.
                if (InterruptElement == null && QueuedInterruptElement == null)
                {
                    return;
                }

                Logger.DebugFormat("Stopping interrupt, switching from [{0}] to [{1}] ", CurrentInterruptState, InterruptState.None);
                InterruptMode = false;
                if (InterruptElement == null)
                {
                    return;
                }

                // Stop is passed as a callback, so the transition back can finish before the
                // element stops. Without a transition the element stops immediately.
                if (InterruptIsNotWebUrlOROSIsNotLinux && _interruptTransitionHandler != null)
                {
                    _interruptTransitionHandler.PerformTransitionBackToRegularContent(
                        InterruptElement.DisableTransitions,
                        InterruptElement.Stop);
                }
                else
                {
                    InterruptElement.Stop(false);
                }

                // The element's timer is disposed and the reference cleared. The element itself is
                // not disposed, because it is normally one of the reusable primary elements.
                InterruptElement.DisposeTimer();
                InterruptElement = null;
            });

            /* Resume content after interrupt */
            _zone.ResumeContentAfterInterrupt();
            CurrentInterruptState = InterruptState.None;
            ClearStoredInterruptInfo();

            _zone.Control.InvokeSync(() =>
            {
                // Teardown runs only if an interrupt had been playing;
                // TearDownInterruptDoubleBufferingElement also checks that no element remains
                // assigned.
                if (executionPriorityOfInterruptToStop.HasValue)
                {
                    TearDownInterruptDoubleBufferingElement(executionPriorityOfInterruptToStop.Value);
                }
            });

            Logger.Debug("Switched back to content");
        }

        /// <summary>
        /// Resets all three lists together. After this, previously blocked sources may play again.
        /// </summary>
        private void ClearStoredInterruptInfo()
        {
            _doNotPlayInterrupts.Clear();
            _interruptAtPlay.Clear();
            _previousExecution.Clear();
        }

        /// <summary>
        /// Ends a paused interrupt of the given priority without resuming it. Its element is
        /// disposed only if it came from the bank; if none is stored for that priority, nothing
        /// happens.
        /// </summary>
        public void TerminatePausedInterrupt(ExecutionPriority interruptPriority)
        {
            _zone.Control.InvokeSync(() =>
            {
                var pausedInterruptMediaElement =
                    _pausedInterruptManager.GetPausedInterruptByExecutionPriority(interruptPriority);

                if (pausedInterruptMediaElement == null)
                {
                    return;
                }

                DisposeMediaElementIfFromMediaElementBank(pausedInterruptMediaElement);
                Logger.Debug($"A paused interrupt of priority {interruptPriority} has ended and has been removed from the paused interrupt stack");
            });
        }

        /// <summary>
        /// Disposes only elements this class does not reuse. Primary elements are always kept, and
        /// for a double-bufferable priority the double-buffered set is kept while double buffering
        /// is on, so in practice only bank elements are disposed.
        /// </summary>
        private void DisposeMediaElementIfFromMediaElementBank(IMediaElement oldMediaElement)
        {
            if (oldMediaElement.CurrentExecution.ExecutionPriority.IsDoubleBufferableInterruptType())
            {
                var doubleBufferableInterruptType = oldMediaElement.CurrentExecution.ExecutionPriority.GetDoubleBufferableInterruptType();
                if (InterruptMediaElements.Any(x => oldMediaElement == x.Value) ||
                    (_doubleBufferOverrides && DoubleBufferedInterruptMediaElements[doubleBufferableInterruptType].Any(x => oldMediaElement == x.Value)))
                {
                    return;
                }
            }
            else if (InterruptMediaElements.Any(x => oldMediaElement == x.Value))
            {
                return;
            }

            DisposeInterruptElement(oldMediaElement);
        }

        /// <summary>
        /// Handles disposing of the double buffered interrupt media elements that are used for the audience AIE interrupts.
        /// </summary>
        private void TearDownInterruptDoubleBufferingElement(ExecutionPriority executionPriority)
        {
            //only dispose of double buffered interrupt media elements if there are no more interrupt elements running
            if (InterruptElement != null || QueuedInterruptElement != null)
            {
                return;
            }

            //Only want to trigger this for Audience Projection elements which are double buffered
            if (!executionPriority.IsDoubleBufferableInterruptType())
            {
                return;
            }

            var doubleBufferableInterruptType = executionPriority.GetDoubleBufferableInterruptType();

            if (!DoubleBufferedInterruptMediaElements.ContainsKey(doubleBufferableInterruptType))
            {
                return;
            }

            // The following line effectively resets the double buffering operation such that
            // roles are swapped when the media elements are again invoked through interrupt.
            DoubleBufferMediaSwitches[doubleBufferableInterruptType] = true;

            foreach (var interruptMediaElementBeingDoubleBuffered in DoubleBufferedInterruptMediaElements[doubleBufferableInterruptType])
            {
                DisposeInterruptElement(interruptMediaElementBeingDoubleBuffered.Value);
            }
            DoubleBufferedInterruptMediaElements.Remove(doubleBufferableInterruptType);
        }

        /// <summary>
        /// Always stores the flag, but creates the second element set only when enabling and when
        /// none exists for the type. Disabling does not dispose an existing set.
        /// </summary>
        public void DoubleBufferInterruptMediaElements(bool isDoubleBuffered, DoubleBufferableInterruptType interruptType)
        {
            _zone.Control.InvokeSync(() =>
            {
                _doubleBufferOverrides = isDoubleBuffered;
                if (DoubleBufferedInterruptMediaElements.ContainsKey(interruptType) || !_doubleBufferOverrides)
                {
                    return;
                }

                DoubleBufferedInterruptMediaElements.Add(interruptType, CreateMediaElementsForOverrides());
            });
        }

        public bool IsDoubleBufferedForOverrides(DoubleBufferableInterruptType interruptType)
        {
            // Reports true only when a set exists for the type and double buffering is currently
            // enabled.
            return _zone.Control.InvokeSync(() =>
            {
                return DoubleBufferedInterruptMediaElements.ContainsKey(interruptType) && _doubleBufferOverrides;
            });
        }

        /// <summary>Helper for disposing of the interrupt media element.</summary>
        /// <param name="element">The interrupt media element that should be disposed.</param>
        private void DisposeInterruptElement(IMediaElement element)
        {
            // With a transitioner, it handles removal of the element's transition wrapping.
            // Otherwise a Control element is removed from the zone's control group before being
            // disposed.
            if (_interruptTransitionHandler != null)
            {
                _interruptTransitionHandler.DisposeInterruptMediaElementsForTransition(element);
            }
            else
            {
                var control = element as Control;
                if (control != null)
                {
                    // Remove the Control from the Zone so it is disposed of in the zone's normal destructor
                    ((IMediaElementContainable)_zone)?.ControlGroup.Remove(control);
                }
            }
            (element as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Create Media Elements (one for each MediaType) that are used to override the content.
        /// </summary>
        private Dictionary<MediaType, IMediaElement> CreateMediaElementsForOverrides()
        {
            // The ContainsKey check means duplicate values from Enum.GetValues, from enum members
            // sharing a value, create only one element.
            var mediaElements = new Dictionary<MediaType, IMediaElement>();
            foreach (MediaType type in Enum.GetValues(typeof(MediaType)))
            {
                if (!mediaElements.ContainsKey(type))
                {
                    // The transitioner's element is preferred; InitializeMediaElement is used when
                    // no transitioner is set or it returns null.
                    mediaElements.Add(type, _interruptTransitionHandler?.InitialiseInterruptMediaElementForTransitions(_zone, type) ?? InitializeMediaElement(type));
                }
            }
            return mediaElements;
        }


        /// <summary>Settings and initializations for the next override IAE, which is streaming in at the moment.</summary>
        /// <param name="futureExecution">The execution that is set to interrupt a current running spot.</param>
        private void QueueNextOverrideSpot(IExecution futureExecution)
        {
            // Alternates the queued element between the double-buffered set and the primary or
            // bank elements, so the next spot loads into an element other than the playing one.
            // For example, spot A goes to the double-buffered Video element and sets the switch
            // false, spot B goes to the primary Video element and sets it true, and spot C returns
            // to the double-buffered one.
            if (futureExecution == null)
            {
                return;
            }
            Logger.Debug($"Queuing next \"interrupt\" spot {futureExecution.Design.DesignID}");
            try
            {
                var interruptType = futureExecution.ExecutionPriority.GetDoubleBufferableInterruptType();
                if (DoubleBufferMediaSwitches[interruptType])
                {
                    // If the double-buffered set does not exist yet, it is created, when double
                    // buffering is enabled, but this spot is not queued.
                    if (!DoubleBufferedInterruptMediaElements.ContainsKey(interruptType))
                    {
                        Logger.Debug("Interrupt double buffering was not up, starting it");
                        DoubleBufferInterruptMediaElements(_doubleBufferOverrides, futureExecution.ExecutionPriority.GetDoubleBufferableInterruptType());
                        return;
                    }

                    QueuedInterruptElement = DoubleBufferedInterruptMediaElements[interruptType][futureExecution.Design.MediaType];
                    DoubleBufferMediaSwitches[interruptType] = false;
                    Logger.Debug($"Queued next {interruptType} interrupt using its double buffered elements");
                }
                else
                {
                    // While interrupts are paused, a bank element is used, so a paused primary
                    // element is not overwritten.
                    if (_pausedInterruptManager.AreTherePausedInterrupts)
                    {
                        QueuedInterruptElement =
                            _mediaElementBankForInterrupts.GetInitializedMediaElementByType(
                                futureExecution.Design.MediaType);
                        Logger.Debug(
                            $"Queued next {interruptType} interrupt using media element bank since there are paused interrupts");
                    }
                    else
                    {
                        QueuedInterruptElement = InterruptMediaElements[futureExecution.Design.MediaType];
                        Logger.Debug($"Queued next {interruptType} interrupt using primary interrupt elements");
                    }
                    DoubleBufferMediaSwitches[interruptType] = true;
                }

                // An uninitialised element cannot take the spot, so the queue is emptied. The
                // switch is set false, so the next attempt uses the primary or bank elements.
                if (!QueuedInterruptElement.IsInitialised)
                {
                    Logger.InfoFormat("Media Element '{0}' was not initialized yet, could not queue the design '{1}'.", ((BaseMediaElementControl)QueuedInterruptElement).Name, futureExecution.Design.DesignID);
                    QueuedInterruptElement = null;
                    DoubleBufferMediaSwitches[interruptType] = false;
                    return;
                }
            }
            catch (ArgumentException argmentException)
            {
                Logger.Error("Unable to Queue Next Override Spot: " + argmentException.Message);
                return;
            }
            // The execution is loaded into the chosen element only after every check passes.
            _zone.SetNewTimerAndEnqueue(QueuedInterruptElement, futureExecution);
        }

        /// <summary>
        /// Stops and empties the queued element before releasing the reference, so it does not keep
        /// its loaded spot.
        /// </summary>
        private void DequeueInterruptSpot()
        {
            QueuedInterruptElement?.Stop(false);
            QueuedInterruptElement?.ClearQueue();
            QueuedInterruptElement = null;
        }

        /// <summary>
        /// Virtual so element creation can be replaced. Elements are sized to the zone and use a
        /// zero transition duration.
        /// </summary>
        public virtual IMediaElement InitializeMediaElement(MediaType type)
        {
            return MediaElementFactory.GetInitializedMediaElement(new MediaElementFactory.MediaElementInitializationInfo
            {
                MediaType = type,
                Zone = _zone,
                MediaElementContainer = _zone,
                MediaElementSize = new Size(_zone.Width, _zone.Height),
                TransitionDurationMs = 0
            });
        }

        #endregion

        /// <summary>
        /// Disposes only the primary elements and the transitioner. Each element's exception is
        /// logged, and failures while logging are ignored, so the remaining elements are still
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (var element in InterruptMediaElements)
            {
                try
                {
                    (element.Value as IDisposable)?.Dispose();
                }
                catch (Exception e)
                {
                    try
                    {
                        Logger.Error(e);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            _interruptTransitionHandler?.Dispose();
        }

    }
}
