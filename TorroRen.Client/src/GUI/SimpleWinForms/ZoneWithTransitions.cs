/*
 * Runs a display zone on three rotating forms, each with its own set of media elements, and
 * animates the swap when the next item plays. Initialise must run first: it builds the forms and
 * their media dictionaries. DequeueMediaElement then hands out elements from the form at
 * _nextForm. Play shows that form, advances _nextForm and moves or fades the new form in while the
 * previous one moves or fades out. WinForms timers on the UI thread drive the animation, and a
 * later one-shot timer stops the element that was playing. PlayingNow and OldPlayingNow change
 * only under TimeQueryLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.GUI.Controls;
using TorroRen.GUI.Utilities;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;

using Timer = System.Windows.Forms.Timer;

namespace TorroRen.GUI.SimpleWinForms
{
    /// <summary>
    /// Zone with transitions functionality.
    /// </summary>
    public class ZoneWithTransitions : Zone
    {
        /// <summary>
        /// About this value: We need to have it set to three to avoid problems with the
        /// transistions being triggered in the middle of other transistions.
        /// For example, for multi-screen configuration, we don't want the green screen to be shows as the idle content
        /// is switched from screen to screen.
        /// However, we couldn't have a virtually "infinite" amount of forms due to memory requirements.
        /// So it was decided to experiment with 3 forms. If it works, it's a nice memory / optimization tradeoff.
        /// </summary>
        private const int FormsCount = 3;

        /// <summary>
        /// One dictionary per form, in the same order as _forms, so index i holds the media
        /// elements that live on form i.
        /// </summary>
        private readonly List<Dictionary<MediaType, IMediaElement>> _formMediaElements = new List<Dictionary<MediaType, IMediaElement>>();

        private readonly List<NotVisibleInAltTabForm> _forms = new List<NotVisibleInAltTabForm>();
        /// <summary>
        /// Index of the form the next Play call will show, which is also the form
        /// DequeueMediaElement draws media elements from. It cycles 0, 1, 2, 0 and so on.
        /// </summary>
        private int _nextForm;
        /// <summary>
        /// Length of a transition in milliseconds; zero turns transitions off (see
        /// TransitionsEnabled).
        /// </summary>
        public readonly int TransitionDurationMs;

        /// <summary>
        /// Tick interval of the animation timer, about 33 updates per second.
        /// </summary>
        private const int TransitionUpdateIntervalMs = 30;
        /// <summary>
        /// Transition modes parsed from the constructor argument, used in turn through
        /// _currentTransitionModeIndex; never left empty after construction.
        /// </summary>
        private readonly List<Guid> _transitionModes = new List<Guid>();
        /// <summary>
        /// Replaced in the constructor; an empty Guid argument falls back to Linear.
        /// </summary>
        private readonly Guid _transitionEasingModeID = TransitionEasingModes.Linear;
        private const bool UseSequentialTransitions = true;
        /// <summary>
        /// Position in _transitionModes of the mode the next transition uses; it wraps to 0 when it
        /// passes the end.
        /// </summary>
        private int _currentTransitionModeIndex;

        /// <summary>
        /// Event-log source passed by EnforceProperSize when a full-screen design cannot be
        /// honoured.
        /// </summary>
        protected static readonly Guid PlaybackIssueEventSourceID = new Guid("ae64a378-fbae-448e-8b6f-051e619437ad");

        private static class TransitionMode
        {
            public static readonly Guid None = new Guid("86B8D837-6FE6-48C0-9238-D684D1E08736"), Fading = new Guid("2316AC9E-B25F-40C4-AFB1-EA7884D5A3B6"), SlideBothUp = new Guid("E1A888B7-CD43-4BCF-84A0-83589CD47121"), SlideBothDown = new Guid("355A8387-E90F-4DE1-8EC0-DD0634708B79"), SlideBothLeft = new Guid("E160BBCB-096A-4D81-839F-D092AED81E13"), SlideBothRight = new Guid("17076404-A5E0-4679-A8FD-32BBEF1BBD48"), SlideUp = new Guid("3CCED028-902F-4A45-9166-3FC199E7A0CA"), SlideDown = new Guid("A21486EE-890A-4699-AB45-7BB5202F863B"), SlideLeft = new Guid("D3F25AB7-1FEA-4888-9641-AEB6A1B678D0"), SlideRight = new Guid("11E143E7-2D2D-4CEE-8276-BE739339CB81"), UnrollDown = new Guid("966D0039-F28C-4DF5-AA68-7FE40C21AE32"), UnrollRight = new Guid("5035F699-73A0-4E82-9C24-CE309DC5ADAC"), UnrollSlideHorizontal = new Guid("D7B35DC9-2EA8-443B-A1A3-0BC065453329"), UnrollSlideVertical = new Guid("2A8974B0-AE31-4CEE-9EFE-9D2B855A59ED"), UnrollSlideDiagonalCenter = new Guid("AC932239-FFC1-4C72-9210-033F296199DA"), UnrollSlideDiagonalCorner = new Guid("CE8ECF53-6B8B-4746-83CE-DB13A6C64045");
        }

        /// <summary>
        /// Keeps the zone's position but clamps each side to the full-screen size, e.g. a 2000x1200
        /// zone on a 1920x1080 screen becomes 1920x1080 at the same X and Y.
        /// </summary>
        private static Rectangle CalculateBounds(Rectangle zoneBounds, Size fullScreenSize)
        {
            return new Rectangle(zoneBounds.X, zoneBounds.Y, Math.Min(zoneBounds.Width, fullScreenSize.Width), Math.Min(zoneBounds.Height, fullScreenSize.Height));
        }

        private static class TransitionEasingModes
        {
            public static readonly Guid Linear = new Guid("E6BFBBA6-3FB4-4234-8D4A-7F377466F0CA");
            public static readonly Guid QuadraticEasingIn = new Guid("3BC462C5-58FB-4E7E-B9B2-D670FA24F3EB");
            public static readonly Guid QuadraticEasingOut = new Guid("768B2C80-D005-4188-91C5-DF5A6B84ED43");
            public static readonly Guid QuadraticEasingInOut = new Guid("CCF2D94C-2519-4799-8356-33437098B730");
            public static readonly Guid CubicEasingIn = new Guid("28D574D7-17A5-487C-841E-0451A5734490");
            public static readonly Guid CubicEasingOut = new Guid("3FB8DE35-D8E7-4E3F-A1CC-694FEEF72CB5");
            public static readonly Guid CubicEasingInOut = new Guid("F00917C5-E6E9-407A-B8BC-BE3EBB1B51F1");
        }

        /// <summary>
        /// Snapshot of a form's geometry and opacity, used as the start or end point of one
        /// transition for InterpolateZoneState.
        /// </summary>
        private class ZoneTransitionState
        {
            public int Left;
            public int Top;
            public int Width;
            public int Height;
            public double Opacity;
        }

        public ZoneWithTransitions(Guid zoneID,
            bool enableSynchronization,
            string synchronizationGroupName,
            int transitionDurationMs,
            int frameSynchPortRangeStart,
            string transitionModeIDsStringified,
            Guid transitionEasingModeID,
            Rectangle bounds,
            Size originalSize,
            Size fullScreenSize,
            bool isHiddenZone,
            bool enableClockSynchronization,
            bool canGoFullscreen,
            bool canBeMaster,
            Dictionary<string, string> attributes)
            : base(zoneID, enableSynchronization, synchronizationGroupName, frameSynchPortRangeStart, CalculateBounds(bounds, fullScreenSize), originalSize, fullScreenSize, isHiddenZone, enableClockSynchronization, canGoFullscreen, canBeMaster, attributes)
        {
            TransitionDurationMs = transitionDurationMs;

            // Each comma-separated entry is parsed as a Guid. An entry that fails to parse throws,
            // is logged, and is skipped, so valid entries around it are still kept.
            if (!string.IsNullOrEmpty(transitionModeIDsStringified))
            {
                foreach (var stringifiedGuid in transitionModeIDsStringified.Split(','))
                {
                    try
                    {
                        var g = new Guid(stringifiedGuid);
                        _transitionModes.Add(g);
                    }
                    catch (Exception)
                    {
                        _logger.Error("Invalid Transition Type: " + stringifiedGuid);
                    }
                }
            }

            // With no valid entry, or no text at all, fading is the only mode used.
            if (_transitionModes.Count == 0)
            {
                _transitionModes.Add(TransitionMode.Fading);
            }

            this._transitionEasingModeID = transitionEasingModeID;
            if (_transitionEasingModeID == Guid.Empty)
            {
                _transitionEasingModeID = TransitionEasingModes.Linear;
            }
        }

        /// <summary>
        /// Checked by Play both to decide whether to animate at all and whether the old element is
        /// stopped later by timer rather than at once.
        /// </summary>
        private bool TransitionsEnabled
        {
            get { return TransitionDurationMs != 0; }
        }

        /// <summary>
        /// Fills the dictionary with one initialized media element per MediaType value, all hosted
        /// on the given form and sized to the zone. Types already present are left as they are.
        /// </summary>
        private void InitializeMediaElements(Dictionary<MediaType, IMediaElement> mediaElements, NotVisibleInAltTabForm form)
        {
            foreach (MediaType mediaType in Enum.GetValues(typeof(MediaType)))
            {
                if (!mediaElements.ContainsKey(mediaType))
                {
                    mediaElements.Add(mediaType, MediaElementFactory.GetInitializedMediaElement(new MediaElementFactory.MediaElementInitializationInfo
                    {
                        MediaType = mediaType,
                        Zone = this,
                        MediaElementContainer = form,
                        MediaElementSize = new Size { Width = Width, Height = Height },
                        TransitionDurationMs = TransitionDurationMs,
                    }));
                }
            }
        }

        /// <summary>
        /// Builds the three forms and, for each, a full set of media elements, adding them at the
        /// same index of _forms and _formMediaElements. Play and DequeueMediaElement index these
        /// lists, so this must run before them.
        /// </summary>
        public override void Initialise()
        {
            for (int i = 0; i < FormsCount; i++)
            {
                NotVisibleInAltTabForm newForm = NotVisibleInAltTabForm.CreateFormWithTransitions(PointToScreen, Height, Width);
                var mediaElements = new Dictionary<MediaType, IMediaElement>();

                InitializeMediaElements(mediaElements, newForm);

                _forms.Add(newForm);
                _formMediaElements.Add(mediaElements);
            }
        }

        /// <summary>
        /// Passes false for dontDequeueMediaElement whatever the caller asked, so queuing always
        /// goes through DequeueMediaElement, which returns an element of the form at _nextForm.
        /// </summary>
        public override bool Queue(IExecution execution, out bool requiresValidationBeforePlay, bool dontDequeueMediaElement, bool onlyQueueIfNoValidationRequired)
        {
            return base.Queue(execution, out requiresValidationBeforePlay, false, onlyQueueIfNoValidationRequired);
        }

        /// <summary>
        /// Does not resize anything: a full-size request is only logged. When the element's
        /// execution has a design, the request is also written to the event log with the design,
        /// zone and booking IDs.
        /// </summary>
        protected override void EnforceProperSize(bool forceFullSize, IMediaElement playingNext)
        {
            if (forceFullSize)
            {
                _logger.Error("Full screen designs are not implemented for players with transitions enabled.");

                if (playingNext.CurrentExecution?.Design != null)
                {
                    ServiceManager.EventLogService.WriteEntry(PlaybackIssueEventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.FullTrace, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Warning,
                        0,
                        "Full screen designs are not implemented for players with transitions enabled.",
                        playingNext.CurrentExecution.Design.DesignID,
                        ZoneID,
                        playingNext.CurrentExecution.BookingID,
                        null);
                }
            }
        }

        public override void ResumeContentAfterInterrupt()
        {
            // Forms are moved back to the zone's screen origin first, because an interrupting
            // full-screen zone can have moved them.
            CenterFormsInZone(); //Zones can be moved after interruption (fullscreen zone)

            // Undoes PauseContentForInterrupt: the saved element becomes current again and the
            // stored remaining time is cleared.
            lock (TimeQueryLock)
            {
                PlayingNow = OldPlayingNow;
                OldPlayingNow = null;
                StoredTimeToQueueInMs = 0;
            }

            ResumePlay();
            _logger.Debug("Original content resumed.");
        }

        /// <summary>
        /// Pauses playback, then records the current element and the milliseconds left in its
        /// execution, so ResumeContentAfterInterrupt can restore both.
        /// </summary>
        public override void PauseContentForInterrupt()
        {
            PausePlay(false);

            lock (TimeQueryLock)
            {
                OldPlayingNow = PlayingNow;
                StoredTimeToQueueInMs = GetMsUntilEndOfExecution(OldPlayingNow);
            }
        }

        /// <summary>
        /// Peeks the next element, shows it on the form at _nextForm with an animated transition,
        /// then schedules the old element to stop. Returns whether something is playing afterwards.
        /// </summary>
        public override bool Play()
        {
            IMediaElement playingNext = null;

            // Peek, not dequeue: the element is removed from the queue only later, inside the
            // UI-thread block, once it has started playing.
            playingNext = ZoneQueue.Peek();

            if (playingNext != null)
            {
                // The queue holds the very element already playing, so PlayingNow is cleared. The
                // old element is then not stopped later as "was playing" while it plays again.
                if (PlayingNow != null && playingNext == PlayingNow)
                {
                    _logger.Debug("Play - Dequeued exact same spot as previous");

                    if (EnableClockSynchronization)
                    {
                        PlayingNow?.StopTimers();
                    } // Prevent time sync problem by stopping old playingnow right away.
                    lock (TimeQueryLock)
                    {
                        PlayingNow = null;
                    }
                }
            }
            else if (PlayingNow != null)
            {
                _logger.Debug("Play - Nothing in the playlist, playing the same spot");

                // An empty queue with something playing re-queues the current execution, so the
                // same content is shown again on the next form instead of the zone going idle.
                lock (TimeCalculationLock)
                {
                    bool shouldBeValidated;

                    if (this.Queue(PlayingNow.CurrentExecution, out shouldBeValidated, false, false))
                    {
                        playingNext = ZoneQueue.Peek();
                    }
                }

                if (EnableClockSynchronization)
                {
                    PlayingNow?.StopTimers();
                } // Prevent time sync problem by stopping old playingnow right away.
                lock (TimeQueryLock)
                {
                    PlayingNow = null;
                }
            }

            IMediaElement wasPlaying = null;
            if (playingNext != null)
            {
                // Store stuff in variable before invoking
                Form activeForm = _forms[_nextForm];
                // The previous form is the one shown last, one step behind in the cycle: with
                // _nextForm at 0 the active form is 0 and the previous form wraps to 2, and
                // _nextForm then moves on to 1.
                int previousFormIndex = _nextForm - 1;
                if (previousFormIndex < 0)
                {
                    previousFormIndex = FormsCount - 1;
                }
                Form previousForm = _forms[previousFormIndex];
                _nextForm++;
                if (_nextForm >= FormsCount)
                {
                    _nextForm = 0;
                }

                // All form and media work runs synchronously on the UI thread, so wasPlaying and
                // PlayingNow are set by the time the call returns.
                this.InvokeSync(() =>
                {
                    if (EnableClockSynchronization)
                    {
                        PlayingNow?.StopTimers();
                    } // Stop exiting stuff right before we start playing new stuff. this will prevent WP from getting too ahead in the calculation queue

                    playingNext.Play();
                    playingNext.CurrentExecution.DisplayDateTime = DateTime.Now;

                    // Web-URL elements on Linux skip moving and animating the forms. In that case
                    // only the previous form is hidden, in the else branch.
                    if (!(playingNext is WbUrlMediaElement) || !Hyena.PlatformDetection.IsLinux)
                    {
                        CenterFormsInZone();
                        if (TransitionsEnabled)
                        {
                            // An element that disables transitions still goes through the timer
                            // path, but with zero duration, so its first tick jumps straight to
                            // the end state.
                            int adjustedTransitionDurationMs = TransitionDurationMs;

                            if (playingNext.DisableTransitions)
                            {
                                adjustedTransitionDurationMs = 0; // instant transition
                            }

                            Guid transitionMode = TransitionMode.Fading;

                            // Modes are used in turn: with modes [A, B] successive plays use A, B,
                            // A, and so on. The index is reset here rather than after the
                            // increment, so it may sit one past the end between calls.
                            if (_transitionModes.Any())
                            {
                                if (_currentTransitionModeIndex >= _transitionModes.Count)
                                {
                                    _currentTransitionModeIndex = 0;
                                }

                                transitionMode = _transitionModes[_currentTransitionModeIndex];
                                _currentTransitionModeIndex++;
                            }

                            // All four states start as copies of the forms' current bounds at full
                            // opacity. Each mode then changes only the fields it animates, so the
                            // others stay put during the transition.
                            ZoneTransitionState previousFormInitialState = new ZoneTransitionState
                            {
                                Left = previousForm.Left,
                                Top = previousForm.Top,
                                Width = previousForm.Width,
                                Height = previousForm.Height,
                                Opacity = 1
                            };

                            ZoneTransitionState previousFormFinalState = new ZoneTransitionState
                            {
                                Left = previousForm.Left,
                                Top = previousForm.Top,
                                Width = previousForm.Width,
                                Height = previousForm.Height,
                                Opacity = 1
                            };

                            ZoneTransitionState activeFormInitialState = new ZoneTransitionState
                            {
                                Left = activeForm.Left,
                                Top = activeForm.Top,
                                Width = activeForm.Width,
                                Height = activeForm.Height,
                                Opacity = 1
                            };

                            ZoneTransitionState activeFormFinalState = new ZoneTransitionState
                            {
                                Left = activeForm.Left,
                                Top = activeForm.Top,
                                Width = activeForm.Width,
                                Height = activeForm.Height,
                                Opacity = 1
                            };

                            // Fading makes the new form start fully transparent. The previous form
                            // stays opaque underneath until the last tick hides it.
                            if (transitionMode == TransitionMode.Fading)
                            {
                                activeFormInitialState.Opacity = 0;
                            }
                            else if (transitionMode == TransitionMode.SlideBothUp)
                            {
                                // The new form starts just below the old one and rises into its
                                // place while the old one leaves upward. With Top 100 and Height
                                // 200, the new form goes from 300 to 100 and the old from 100 to
                                // -100.
                                activeFormInitialState.Top = previousForm.Bottom;
                                activeFormFinalState.Top = previousForm.Top;
                                previousFormFinalState.Top = previousForm.Top - previousForm.Height;
                            }
                            else if (transitionMode == TransitionMode.SlideBothDown)
                            {
                                // Mirror of SlideBothUp: the new form comes down from one height
                                // above while the old one moves down by one height.
                                activeFormInitialState.Top = previousForm.Top - previousForm.Height;
                                activeFormFinalState.Top = previousForm.Top;
                                previousFormFinalState.Top = previousForm.Bottom;
                            }
                            else if (transitionMode == TransitionMode.SlideBothLeft)
                            {
                                // Horizontal version of SlideBothUp: the new form enters from the
                                // right edge and the old one leaves by one width to the left.
                                activeFormInitialState.Left = previousForm.Right;
                                activeFormFinalState.Left = previousForm.Left;
                                previousFormFinalState.Left = previousForm.Left - previousForm.Width;
                            }
                            else if (transitionMode == TransitionMode.SlideBothRight)
                            {
                                // The new form enters from one width to the left and the old form
                                // leaves toward its own right edge.
                                activeFormInitialState.Left = previousForm.Left - previousForm.Width;
                                activeFormFinalState.Left = previousForm.Left;
                                previousFormFinalState.Left = previousForm.Right;
                            }
                            else if (transitionMode == TransitionMode.SlideUp)
                            {
                                // Single-slide modes move only the new form over the old one,
                                // which stays in place until it is hidden at the end.
                                activeFormInitialState.Top = previousForm.Bottom;
                                activeFormFinalState.Top = previousForm.Top;
                            }
                            else if (transitionMode == TransitionMode.SlideDown)
                            {
                                activeFormInitialState.Top = previousForm.Top - previousForm.Height;
                                activeFormFinalState.Top = previousForm.Top;
                            }
                            else if (transitionMode == TransitionMode.SlideLeft)
                            {
                                activeFormInitialState.Left = previousForm.Right;
                                activeFormFinalState.Left = previousForm.Left;
                            }
                            else if (transitionMode == TransitionMode.SlideRight)
                            {
                                activeFormInitialState.Left = previousForm.Left - previousForm.Width;
                                activeFormFinalState.Left = previousForm.Left;
                            }
                            else if (transitionMode == TransitionMode.UnrollDown)
                            {
                                // Unroll modes grow the new form from zero height or width up to
                                // its full size, keeping its top-left corner fixed.
                                activeFormInitialState.Height = 0;
                                activeFormFinalState.Height = activeForm.Height;
                            }
                            else if (transitionMode == TransitionMode.UnrollRight)
                            {
                                activeFormInitialState.Width = 0;
                                activeFormFinalState.Width = activeForm.Width;
                            }
                            else if (transitionMode == TransitionMode.UnrollSlideHorizontal)
                            {
                                // Grows from zero width while sliding left from a third of the way
                                // in. For a 900-pixel form it starts at Left + 297 and ends at
                                // Left with full width.
                                activeFormInitialState.Width = 0;
                                activeFormInitialState.Left = activeForm.Left + (int)(activeForm.Width * 0.33);
                            }
                            else if (transitionMode == TransitionMode.UnrollSlideVertical)
                            {
                                activeFormInitialState.Height = 0;
                                activeFormInitialState.Top = activeForm.Top + (int)(activeForm.Height * 0.33);
                            }
                            else if (transitionMode == TransitionMode.UnrollSlideDiagonalCenter)
                            {
                                // Grows from a point at the form's centre to full size, expanding
                                // outward toward the top-left as Left and Top return to their
                                // final values.
                                activeFormInitialState.Width = 0;
                                activeFormInitialState.Left = activeForm.Left + (int)(activeForm.Width * 0.5);
                                activeFormInitialState.Height = 0;
                                activeFormInitialState.Top = activeForm.Top + (int)(activeForm.Height * 0.5);
                            }
                            else if (transitionMode == TransitionMode.UnrollSlideDiagonalCorner)
                            {
                                // Like the centre variant, but growth starts from a point a fifth
                                // of the way in from the top-left corner.
                                activeFormInitialState.Width = 0;
                                activeFormInitialState.Left = activeForm.Left + (int)(activeForm.Width * 0.2);
                                activeFormInitialState.Height = 0;
                                activeFormInitialState.Top = activeForm.Top + (int)(activeForm.Height * 0.2);
                            }

                            // set initial transition dispositions
                            InterpolateZoneState(previousForm, previousFormInitialState, previousFormFinalState, 0, _transitionEasingModeID);
                            // Applying progress 0 to both forms puts them in their start positions
                            // right away, so nothing shows in its final place before the first
                            // timer tick.
                            InterpolateZoneState(activeForm, activeFormInitialState, activeFormFinalState, 0, _transitionEasingModeID);

                            // start transition timer
                            DateTime fadeStart = DateTime.Now;

                            // A WinForms timer ticks on the UI thread, so the tick handler can set
                            // form properties directly. Each transition gets its own timer, which
                            // disposes itself when done.
                            var timer = new System.Windows.Forms.Timer();
                            timer.Tick += (o, i) =>
                            {
                                try
                                {
                                    double milliseconds = (DateTime.Now - fadeStart).TotalMilliseconds;
                                    // Progress is elapsed time over duration, capped at 1. With
                                    // 1000 ms and 450 ms elapsed it is 0.45; a zero duration gives
                                    // 1 at once.
                                    double percent = adjustedTransitionDurationMs == 0 ? 1 : milliseconds / adjustedTransitionDurationMs;
                                    if (percent >= 1)
                                    {
                                        percent = 1;
                                    }

                                    InterpolateZoneState(previousForm, previousFormInitialState, previousFormFinalState, percent, _transitionEasingModeID);
                                    InterpolateZoneState(activeForm, activeFormInitialState, activeFormFinalState, percent, _transitionEasingModeID);

                                    _logger.DebugFormat("Opacity : {0}", percent.ToString(CultureInfo.InvariantCulture));
                                    // At the end the previous form is made fully transparent
                                    // whatever its final state was, and the new form fully opaque.
                                    if (percent >= 1)
                                    {
                                        previousForm.Opacity = 0;
                                        activeForm.Opacity = 1;
                                        timer.Enabled = false;
                                        timer.Dispose();
                                    }
                                }
                                catch (ObjectDisposedException)
                                {
                                    // A form disposed mid-transition stops the timer instead of
                                    // letting it keep firing.
                                    timer.Enabled = false;
                                    timer.Dispose();
                                }

                            };

                            timer.Interval = TransitionUpdateIntervalMs;
                            timer.Enabled = true;
                        }
                        // Raising the new form ensures it draws above the other two forms, which
                        // share the same screen location.
                        activeForm.BringToFront();
                    }
                    else if (previousForm.Opacity > 0 && TransitionsEnabled)
                    {
                        // Without moving the forms, the previous form is still hidden: at once
                        // when transitions are off for this element, otherwise after one
                        // transition length.
                        if (playingNext.DisableTransitions || TransitionDurationMs == 0)
                        {
                            previousForm.Opacity = 0; // instant transition
                        }
                        else
                        {
                            var timerOldForm = new Timer();
                            timerOldForm.Tick += (o, i) =>
                            {
                                previousForm.Opacity = 0;
                                timerOldForm.Enabled = false;
                                timerOldForm.Dispose();
                            };
                            timerOldForm.Interval = TransitionDurationMs;
                            timerOldForm.Enabled = true;
                        }
                    }

                    // Recorded on the UI thread just before PlayingNow is replaced, so the code
                    // below knows which element to stop.
                    wasPlaying = PlayingNow;

                    lock (TimeQueryLock)
                    {
                        // The element leaves the queue only if it is still at the front, and
                        // becomes PlayingNow under the same lock, so time queries never see it in
                        // both places.
                        ZoneQueue.RemoveIfSame(playingNext);
                        PlayingNow = playingNext;
                    }
                });

                if (wasPlaying != null)
                {
                    // The old element is stopped only after the transition plus a 500 ms margin,
                    // so it keeps drawing while its form animates out. The System.Timers timer
                    // fires once on a worker thread, so Stop is marshalled back to the UI thread.
                    if (TransitionsEnabled || _forms.Count >= FormsCount)
                    {
                        IMediaElement playingNowOriginalPointer = wasPlaying;
                        // the old media element is stopped once the transition is done
                        var timerCleanPlayingNow = new System.Timers.Timer { AutoReset = false };
                        // A zone already disposed when the timer fires raises
                        // ObjectDisposedException, which is ignored because there is nothing left
                        // to stop.
                        timerCleanPlayingNow.Elapsed += (o, i) =>
                        {
                            try
                            {
                                this.InvokeSync(() =>
                                {
                                    playingNowOriginalPointer.Stop();
                                });
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                        };
                        timerCleanPlayingNow.Interval = TransitionDurationMs + 500; // we let a bit of a margin, enough for the transitions to be done.
                        timerCleanPlayingNow.Enabled = true;
                    }
                    else if (PlayingNow == null || wasPlaying != PlayingNow)
                    {
                        // Otherwise the old element is stopped at once, unless it is again the
                        // current one.
                        this.InvokeSync(() =>
                        {
                            wasPlaying.Stop();
                        });
                    }
                }

                // Called only after the old element's stop was handled, to notify the new element
                // that it is now the one playing.
                this.InvokeSync(() =>
                {
                    playingNext.RecognizeIsPlaying();
                });
            }

            // In interrupt mode the new content is started and then paused right away, so the
            // paused state records its remaining time correctly.
            if (Presenter.InterruptMode)
            {
                PauseContentForInterrupt();
            } // Interrupt stuff after content should be back and running. in order to let the original content pause tick properly.
            // True when an element is current. False when the queue was empty and nothing was
            // playing to repeat.
            return (PlayingNow != null);
        }

        /// <summary>
        /// Puts every form at the zone's top-left corner in screen coordinates, on the UI thread.
        /// Each transition starts from there.
        /// </summary>
        private void CenterFormsInZone()
        {
            this.InvokeSync(() =>
            {
                foreach (var f in _forms)
                {
                    f.Location = PointToScreen(Point.Empty);
                }
            });
        }

        /// <summary>
        /// Does nothing: media elements here come from the per-form dictionaries through
        /// DequeueMediaElement.
        /// </summary>
        public override void ConsumeMediaElement(IExecution execution)
        {
        }

        /// <summary>
        /// Returns the element of the requested type on the form the next Play will show, without
        /// removing it. Repeated calls before Play return the same instance.
        /// </summary>
        protected override IMediaElement DequeueMediaElement(MediaType type)
        {
            return _formMediaElements[_nextForm][type];
        }

        /// <summary>
        /// Always reports that no queued media element was consumed.
        /// </summary>
        public override bool ConsumeQueuedMediaElement()
        {
            return false;
        }

        /// <summary>
        /// Does nothing: elements stay in the per-form dictionaries.
        /// </summary>
        protected override void EnqueueMediaElement(IMediaElement me)
        {
        }

        /// <summary>
        /// Disposes the presenter, every media element that implements IDisposable, and each form,
        /// then lets the base class clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Presenter?.Dispose(true);

                foreach (var mediaElements in _formMediaElements)
                {
                    mediaElements.ForEach(x => (x.Value as IDisposable)?.Dispose());
                }

                foreach (var form in _forms)
                {
                    form.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the form's bounds and opacity to the point reached at the given progress (0 to 1)
        /// between the two states. Each value uses the easing function chosen by easingMode, and an
        /// unknown mode falls back to linear.
        /// </summary>
        private void InterpolateZoneState(Form zone, ZoneTransitionState initialState, ZoneTransitionState finalState, double percentProgress, Guid easingMode)
        {
            Func<double, double, double, double, double> easingFunction = EasingLinear;

            if (easingMode == TransitionEasingModes.Linear)
            {
                easingFunction = EasingLinear;
            }
            else if (easingMode == TransitionEasingModes.QuadraticEasingIn)
            {
                easingFunction = EasingInQuadratic;
            }
            else if (easingMode == TransitionEasingModes.QuadraticEasingOut)
            {
                easingFunction = EasingOutQuadratic;
            }
            else if (easingMode == TransitionEasingModes.QuadraticEasingInOut)
            {
                easingFunction = EasingInOutQuadratic;
            }
            else if (easingMode == TransitionEasingModes.CubicEasingIn)
            {
                easingFunction = EasingInCubic;
            }
            else if (easingMode == TransitionEasingModes.CubicEasingOut)
            {
                easingFunction = EasingOutCubic;
            }
            else if (easingMode == TransitionEasingModes.CubicEasingInOut)
            {
                easingFunction = EasingInOutCubic;
            }

            zone.Left = Interpolate(initialState.Left, finalState.Left, percentProgress, easingFunction);
            zone.Top = Interpolate(initialState.Top, finalState.Top, percentProgress, easingFunction);
            zone.Width = Interpolate(initialState.Width, finalState.Width, percentProgress, easingFunction);
            zone.Height = Interpolate(initialState.Height, finalState.Height, percentProgress, easingFunction);
            zone.Opacity = Interpolate(initialState.Opacity, finalState.Opacity, percentProgress, easingFunction);
        }

        /// <summary>
        /// Calculates an interpolated value for an integer variable based on an easing function.
        /// This is useful for edge properties, such as the X and Y edges of a form.
        /// </summary>
        /// <param name="initial"></param>
        /// <param name="final"></param>
        /// <param name="percent"></param>
        /// <param name="easingFunction"></param>
        /// <returns></returns>
        private static int Interpolate(int initial, int final, double percent, Func<double, double, double, double, double> easingFunction)
        {
            // Rounds to the nearest pixel. With linear easing, Left going from 300 to 100 at 0.45
            // gives -200 * 0.45 + 300 = 210.
            return (int)Math.Round(easingFunction(percent, initial, final - initial, 1));
        }


        /// <summary>
        /// Calculates an interpolated value for a float or double point variable based on an easing function.
        /// This is useful for the opacity property.
        /// </summary>
        /// <param name="initial"></param>
        /// <param name="final"></param>
        /// <param name="percent"></param>
        /// <param name="easingFunction"></param>
        /// <returns></returns>
        private static double Interpolate(double initial, double final, double percent, Func<double, double, double, double, double> easingFunction)
        {
            // Not rounded, because opacity is fractional, e.g. 0 to 1 at 0.45 is 0.45 with linear
            // easing.
            return easingFunction(percent, initial, final - initial, 1);
        }

        /*
        * t = current time
        * b = beginning value of the property
        * c = change between the beginning and destination value of the property
        * d = total time of the tween
        */
        private static double EasingLinear(double t, double b, double c, double d)
        {
            // Constant speed: at t 0.5 with b 0 and c 100 the result is 50.
            return c * t / d + b;
        }

        private static double EaseInOut(double t, double b, double c, double d)
        {
            t /= d / 2;
            if (t < 1) return (c / 2) * t * t + b;
            t--;
            return -c / 2 * (t * (t - 2) - 1) + b;
        }

        /// <summary>
        /// Starts slowly: at t 0.5 with c 100 the result is 25.
        /// </summary>
        private static double EasingInQuadratic(double t, double b, double c, double d)
        {
            t /= d;
            return c * t * t + b;
        }

        /// <summary>
        /// Starts fast and slows down: at t 0.5 with c 100 the result is -100 * 0.5 * -1.5 = 75.
        /// </summary>
        private static double EasingOutQuadratic(double t, double b, double c, double d)
        {
            t /= d;
            return -c * t * (t - 2) + b;
        }

        /// <summary>
        /// Doubles t so each half of the time covers half the change. At t 0.75, t becomes 1.5 and
        /// then 0.5, giving -50 * (0.5 * -1.5 - 1) = 87.5 for c 100.
        /// </summary>
        private static double EasingInOutQuadratic(double t, double b, double c, double d)
        {
            t /= d / 2;
            if (t < 1) return c / 2 * t * t + b;
            t--;
            return -c / 2 * (t * (t - 2) - 1) + b;
        }

        /// <summary>
        /// At t 0.5 with c 100 the result is 12.5, slower at the start than the quadratic version.
        /// </summary>
        private static double EasingInCubic(double t, double b, double c, double d)
        {
            t /= d;
            return c * t * t * t + b;
        }

        /// <summary>
        /// Shifts t to run from -1 to 0, so the cube rises steeply first: at t 0.5, t becomes -0.5
        /// and the result is 100 * (1 - 0.125) = 87.5.
        /// </summary>
        private static double EasingOutCubic(double t, double b, double c, double d)
        {
            t /= d;
            t--;
            return c * (t * t * t + 1) + b;
        }

        /// <summary>
        /// Second half shifts t by 2 to run from -1 to 0. At t 0.75, t becomes 1.5 and then -0.5,
        /// giving 50 * (-0.125 + 2) = 93.75 for c 100.
        /// </summary>
        private static double EasingInOutCubic(double t, double b, double c, double d)
        {
            t /= d / 2;
            if (t < 1) return c / 2 * t * t * t + b;
            t -= 2;
            return c / 2 * (t * t * t + 2) + b;
        }
    }
}
