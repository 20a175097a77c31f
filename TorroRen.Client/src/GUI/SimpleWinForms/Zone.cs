/*
 * A WinForms control that plays one screen region. It keeps reusable media elements for each media
 * type, loads the next execution onto one of them, and swaps that element in when Play is called.
 * Queue relies on Initialise having built the elements: double-buffered types get two alternating
 * elements, other types share one. Queue stamps the execution's expected display time and parks
 * the element in ZoneQueue, or in PendingValidation until MovePendingValidationToQueue. Play then
 * takes the head, switches full-screen layout if the design asks, and stops the previous element.
 * UI work is mostly marshalled through InvokeSync, while timing state is mostly changed under
 * TimeQueryLock.
 */
namespace TorroRen.GUI.SimpleWinForms
{
    #region Imports

    using System.Linq;

    using Elnero.Playback.Client.Shared.Collections;
    using Elnero.Playback.Client.Shared.Extensions;
    using Elnero.Playback.Client.Shared.Logging;

    using TorroRen.Library;
    using TorroRen.GUI.Presenters;
    using TorroRen.Client.Exceptions;
    using TorroRen.GUI.Controls;
    using TorroRen.GUI.Utilities;
    using TorroRen.GUI.Views;
    using TorroRen.Layout;
    using TorroRen.Playlist.Interfaces;
    using TorroRen.ServiceStack;

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using IZone = TorroRen.GUI.Views.IZone;

    #endregion

    public class Zone : Control, IZone, IMediaElementContainable
    {
        #region Variables
        protected static readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly ZonePresenter _presenter;
        /// <summary>
        /// Reachable only through TimeCalculationLock, whose getter refuses to hand it out on the
        /// UI thread.
        /// </summary>
        private object _timeCalculationLock = new object();

        /// <summary>
        /// Elements loaded with their next execution and waiting for Play. Queue refuses to add a
        /// second one while this is non-empty, so it normally holds at most one element.
        /// </summary>
        protected BlockingQueue<IMediaElement> ZoneQueue;

        /// <summary>
        /// An element whose execution is loaded but is held out of ZoneQueue until validation
        /// succeeds (MovePendingValidationToQueue) or is dropped (InvalidateExecution).
        /// </summary>
        protected IMediaElement PendingValidation;
        /// <summary>
        /// Set together with StoredTimeToQueueInMs by PauseContentForInterrupt and cleared by
        /// ResumeContentAfterInterrupt or Stop; while both are set, timing queries report the
        /// interrupted spot's frozen remaining time.
        /// </summary>
        protected IMediaElement OldPlayingNow;
        protected Int32 StoredTimeToQueueInMs;

        protected Size FullScreenSize;
        protected Size NormalSize;
        /// <summary>
        /// Changed only in ChangeSize; Play compares it with the next design's full-screen flag to
        /// pick the enter, exit or unchanged path.
        /// </summary>
        private Boolean _isFullScreen;
        /// <summary>
        /// Set only in ChangeSize when the elements are resized at once, and never cleared in this
        /// class, so after one such resize every later play re-applies the size instead of calling
        /// Reposition.
        /// </summary>
        private Boolean _changedSize;
        private readonly Boolean _canGoFullscreen;
        
        /// <summary>
        /// Double-buffered types map to a two-element queue that is rotated on each use, so one
        /// element can be prepared while the other is showing.
        /// </summary>
        private readonly Dictionary<MediaType, BlockingQueue<IMediaElement>> _bufferedMediaElements = new Dictionary<MediaType, BlockingQueue<IMediaElement>>();
        /// <summary>
        /// Types without double buffering have exactly one element here, reused for every execution
        /// of that type.
        /// </summary>
        private readonly Dictionary<MediaType, IMediaElement> _mediaElements = new Dictionary<MediaType, IMediaElement>();
        /// <summary>
        /// Supplies the display time for a queued execution when the presenter has no current
        /// execution. It defaults to GetFirstQueuedSpotDisplayDate, which returns the current time,
        /// and can be replaced through DefaultQueuedSpotDisplayTimeFunction.
        /// </summary>
        private GetDefaultQueuedSpotDisplayTimeDelegate _getDefaultQueuedSpotDisplayTime;
        #endregion
        #region Properties
        public ControlCollection ControlGroup => Controls;
        public Object TimeCalculationLock
        {
            get
            {
                // InvokeRequired is false on the thread that owns the handle (or before any handle
                // exists), so this throws there. Callers must take this lock from a worker thread.
                if (!InvokeRequired)
                    throw new DeadLockDetectionException("locking for time calculation from the UI thread");

                return _timeCalculationLock;
            }
        }

        public Boolean IsHiddenZone { get; protected set; }
        public ZonePresenter Presenter => _presenter;

        /// <summary>
        /// This displays what is currently playing.
        /// </summary>
        public IMediaElement PlayingNow { get; protected set; }

        public Guid ZoneID { get; protected internal set; }

        public Boolean EnableSynchronization { get; protected internal set; }

        public String SynchronizationGroupName { get; protected internal set; }

        public Boolean EnableClockSynchronization { get; protected internal set; }

        public IExecution PlayingNowExecution => PlayingNow?.CurrentExecution;

        public Size OriginalSize { get; }

        protected Object TimeQueryLock = new Object();
        #endregion

        #region Events
        public event OnLoadedHandler OnLoaded;

        public event OnStartedHandler OnStarted;

        public event OnStoppedHandler OnStopped;

        public Control Control => this;

        public event OnExecutionProgressEventHandler OnExecutionProgress;

        public event OnExecutionErrorHandler OnExecutionError;

        public event OnEnteringFullScreenHandler OnEnteringFullScreen;

        public event OnExitingFullScreenHandler OnExitingFullScreen;
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the synchronization and sizing settings and creates the presenter with the port
        /// range and master flag. It does not create media elements; Initialise must be called
        /// separately. NormalSize is left unset until Initialise or ChangeSize records it.
        /// </summary>
        public Zone(Guid zoneID, Boolean enableSynchronization, String synchronizationGroupName, Int32 frameSynchPortRangeStart, Rectangle bounds, Size originalSize, Size fullScreenSize,
            Boolean isHiddenZone, Boolean enableClockSynchronization, Boolean canGoFullscreen, Boolean canBeMaster, Dictionary<String, String> attributes)
        {
            ZoneID = zoneID;
            EnableSynchronization = enableSynchronization;
            SynchronizationGroupName = synchronizationGroupName;
            FullScreenSize = fullScreenSize;
            IsHiddenZone = isHiddenZone;
            EnableClockSynchronization = enableClockSynchronization;
            _canGoFullscreen = canGoFullscreen;

            Bounds = bounds;
            OriginalSize = originalSize;
            _presenter = new ZonePresenter(this, frameSynchPortRangeStart, canGoFullscreen, canBeMaster, attributes);
            
            InitializeComponent();

            // OnLoaded is raised each time a window handle is created for the zone, which can
            // happen more than once if the handle is recreated.
            HandleCreated += (s, e) => { var h = Handle; RaiseOnLoaded(); };

            ZoneQueue = new BlockingQueue<IMediaElement>();
            _getDefaultQueuedSpotDisplayTime = GetFirstQueuedSpotDisplayDate;
        }
        #endregion

        public DateTime GetFirstQueuedSpotDisplayDate()
        {
            return DateTime.Now;
        }

        public GetDefaultQueuedSpotDisplayTimeDelegate DefaultQueuedSpotDisplayTimeFunction
        {
            set => _getDefaultQueuedSpotDisplayTime = value;
        }

        #region Methods

        /// <summary>
        /// For every MediaType value, asks the factory for an element. A double-buffered element
        /// gets a second, separately created sibling, and both go into that type's rotating queue;
        /// otherwise the single element is stored. Each element is sized, added as a child control
        /// and initialised. Calling this twice adds two more buffered elements per type but keeps
        /// the first single element.
        /// </summary>
        public virtual void Initialise()
        {
            BackColor = Color.Black;

            // The zone's current size becomes the size used for non-full-screen plays in
            // EnforceProperSize.
            NormalSize = Size;

            foreach (MediaType mediaType in Enum.GetValues(typeof(MediaType)))
            {
                var mediaElement = MediaElementFactory.GetMediaElement(mediaType, this);

                if (mediaElement.SupportsDoubleBuffering)
                {
                    if (!_bufferedMediaElements.ContainsKey(mediaType))
                        _bufferedMediaElements.Add(mediaType, new BlockingQueue<IMediaElement>());

                    _bufferedMediaElements[mediaType].Enqueue(InitialiseMediaElement(mediaElement));
                    _bufferedMediaElements[mediaType].Enqueue(InitialiseMediaElement(MediaElementFactory.GetMediaElement(mediaType, this)));
                }
                else
                {
                    if (!_mediaElements.ContainsKey(mediaType))
                        _mediaElements.Add(mediaType, InitialiseMediaElement(mediaElement));
                }
            }
        }

        /// <summary>
        /// Executed once the preview range is hit and before the zone actually starts
        /// </summary>
        public void Start()
        {
            RaiseOnStarted();
        }

        /// <summary>
        /// With nothing playing, only OnStopped is raised and no UI-thread call is made. Otherwise,
        /// on the UI thread both the current and the interrupted element are stopped and forgotten,
        /// ZoneQueue is emptied, and OnStopped is raised after that work returns.
        /// </summary>
        public void Stop()
        {
            if (PlayingNow == null)
            {
                RaiseOnStopped();
                return;
            }
            
            _logger.Debug("Zone - Stop");
            this.InvokeSync(() =>
            {
                if (PlayingNow != null)
                {
                    PlayingNow.Stop();
                    PlayingNow = null;
                }

                if (OldPlayingNow != null)
                {
                    OldPlayingNow.Stop();
                    OldPlayingNow = null;
                }
                
                var lockTaken = false;
                try
                {
                    // The wait for TimeQueryLock is bounded to 1000 ms. The queue is cleared
                    // whether or not the lock was obtained, and Monitor.Exit runs only if it was
                    // taken.
                    Monitor.TryEnter(TimeQueryLock, 1000, ref lockTaken);
                    ZoneQueue.Clear();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(TimeQueryLock);
                }
            });

            RaiseOnStopped();
        }

        /// <summary>
        /// Asks the current element to end its play on the UI thread. The null-conditional call
        /// covers PlayingNow being cleared between the outer check and the marshalled call.
        /// </summary>
        public void TerminatePlay()
        {
            if (PlayingNow == null)
                return;

            this.InvokeSync(() =>
            {
                PlayingNow?.TerminatePlay();
            });
        }

        public void ExternalPause()
        {
            _presenter.HandleExternalPause();
        }

        public void ExternalResume()
        {
            _presenter.HandleExternalResume();
        }

        /// <summary>
        /// Pauses the current element and, when hideScreen is true, hides both the zone and the
        /// element. The outer null check avoids a UI-thread round trip when nothing is playing, and
        /// the inner check guards against PlayingNow changing before the delegate runs.
        /// </summary>
        public void PausePlay(Boolean hideScreen = false)
        {
            if (PlayingNow == null)
                return;

            this.InvokeSync(() =>
            {
                if (PlayingNow != null)
                {
                    //pause actual play
                    PlayingNow.Pause();
                    if (hideScreen)
                    {
                        Visible = false;
                        PlayingNow.Hide();
                    }
                }
            });
        }

        /// <summary>
        /// Called if we are coming back from a pause, no execution queued for a possible aspect ratio change
        /// </summary>
        public void ResumePlay(Boolean showScreen = false)
        {
            // Mirror of PausePlay: with showScreen true the zone and element are made visible
            // before Resume is called, so the element resumes into a visible control.
            if (PlayingNow == null)
                return;

            this.InvokeSync(() =>
            {
                if (PlayingNow != null)
                {
                    if (showScreen)
                    {
                        Visible = true;
                        PlayingNow.ShowElement();
                    }
                    PlayingNow.Resume();
                }
            });
        }

        /// <summary>
        /// Returns how many milliseconds remain before the next spot should show. During an
        /// interrupt it returns the value frozen by PauseContentForInterrupt. Otherwise it returns
        /// the time left in the playing execution, and with nothing playing it echoes the caller's
        /// value.
        /// </summary>
        public Int32 GetNextQueuedSpotDisplayTimeFromNow(Int32 timeRemainingToQueueInMs)
        {
            //nothing playing;
            //have to get back spot remaining time, since we don't know what was running.
            //There could still be a spot queued, so the real value could be stored in the presenter
            lock (TimeQueryLock)
            {
                var execution = PlayingNow;
                // StoredTimeToQueueInMs of 0 or less is treated as not stored, so an interrupted
                // spot that had already overrun falls through to the live calculation.
                if (OldPlayingNow != null && StoredTimeToQueueInMs > 0)
                    return StoredTimeToQueueInMs;
                if (execution?.CurrentExecution != null)
                    return GetMsUntilEndOfExecution(execution);
            }

            _logger.Debug("No running spot found, using previous remaining time");
            return timeRemainingToQueueInMs;
        }


        /// <summary>
        /// End time is DisplayDateTime plus AdjustedDurationInMs, minus now. Example: shown at
        /// 10:00:00 with 15000 ms, queried at 10:00:05, gives 10000. An execution already past its
        /// end gives a negative value.
        /// </summary>
        protected Int32 GetMsUntilEndOfExecution(IMediaElement execution)
        {
            return (Int32)(execution.CurrentExecution.DisplayDateTime.AddMilliseconds(execution.CurrentExecution.AdjustedDurationInMs) - DateTime.Now).TotalMilliseconds;
        }
        
        /// <summary>
        /// Picks the end time of the first execution found, in this order: the element in
        /// ZoneQueue, then the one pending validation, then, only in interrupt mode, the
        /// presenter's current execution. With none of these it returns the current time.
        /// </summary>
        public DateTime GetNextSpotDisplayTime()
        {
            lock (TimeQueryLock)
            {
                // Peek here is expected to yield null on an empty queue, which is what lets the
                // fallbacks below run.
                var queueExecution = this.ZoneQueue.Peek()?.CurrentExecution;

                if (queueExecution != null)
                    return queueExecution.DisplayDateTime.AddMilliseconds(queueExecution.AdjustedDurationInMs);

                var pendingExecution = PendingValidation?.CurrentExecution.DisplayDateTime.AddMilliseconds(PendingValidation.CurrentExecution.AdjustedDurationInMs);
                if (pendingExecution.HasValue)
                    return pendingExecution.Value;

                //start the zone now, without waiting for the previous spot to finish playing
                if (_presenter.CurrentExecution != null && _presenter.InterruptMode)
                {
                    // In interrupt mode the presenter's execution end is used even if no element
                    // is queued or pending, so the zone can start now without waiting for the
                    // previous spot.
                    return _presenter.CurrentExecution.DisplayDateTime.AddMilliseconds(_presenter.CurrentExecution.AdjustedDurationInMs);
                }
            }

            return DateTime.Now;
        }

        /// <summary>
        /// Returns true when the execution was loaded or when a queued element already exists. It
        /// returns false when no element is available, the element is not initialised, or it
        /// reports an error. requiresValidationBeforePlay is set from the chosen element, and to
        /// false on the early exits that have no element.
        /// </summary>
        public virtual Boolean Queue(IExecution execution, out Boolean requiresValidationBeforePlay, Boolean doNotDequeueMediaElement, Boolean onlyQueueIfNoValidationRequired = false)
        {
            // An element is already waiting, so the call succeeds without loading anything. The
            // caller sees true with no validation required.
            if (ZoneQueue.Count() != 0)
            {
                _logger.Warn($"Double queuing was prevented, design {execution.Design.DesignID}, zone {ZoneID}");

                requiresValidationBeforePlay = false;

                return true;
            }

            // Peeking leaves the buffered rotation untouched; ConsumeQueuedMediaElement can rotate
            // it later once the peeked element is the one queued.
            var playingNext = doNotDequeueMediaElement ? this.PeekMediaElement(execution.Design.MediaType) : this.DequeueMediaElement(execution.Design.MediaType);//only peek if we are performing a validation

            if (playingNext == null)
            {
                _logger.WarnFormat($"Could not dequeue a media element for design '{execution.Design.DesignID}'");

                requiresValidationBeforePlay = false;
                return false;
            }

            requiresValidationBeforePlay = playingNext.RequiresValidationBeforePlay;

            if (!playingNext.IsInitialised)
            {
                _logger.InfoFormat($"Media Element '{playingNext.Name}' was not initialized yet, could not queue the design '{execution.Design.DesignID}'.");

                return false;
            }
            
            //now that this design is in the zone, perform these actions before queuing if it's not been done already
            if (execution.Design.PlayExternalFileAsDesign)
            {
                // A PlayExternalFileAsDesign execution is switched to the object returned by Clone
                // before its forward and play info is updated, so later changes apply to that
                // object.
                execution.ChangeDesign(execution.Design.Clone());
                execution.Design.UpdateForwardAndPlayInfo();
            }

            return this.InvokeSync(() =>
            {
                // Only double-buffered elements are resized here, ahead of play. Full screen
                // applies only when the design forces it and the zone allows it.
                if (playingNext.SupportsDoubleBuffering)
                {
                    if (execution.Design.ForceFullScreen && _canGoFullscreen)
                    {
                        _logger.DebugFormat($"Queuing fullscreen. Design {execution.Design.DesignID}, Media {playingNext.Name}, Zone {ZoneID}");
                    }

                    EnforceProperSize(execution.Design.ForceFullScreen && _canGoFullscreen, playingNext);
                }

                // The queued execution is expected to show when the presenter's current execution
                // ends (DisplayDateTime plus AdjustedDurationInMs), or at the default delegate's
                // time when there is none. Play later overwrites this with the actual start time.
                execution.DisplayDateTime = _presenter.CurrentExecution?.DisplayDateTime.AddMilliseconds(_presenter.CurrentExecution.AdjustedDurationInMs) ??
                                            _getDefaultQueuedSpotDisplayTime();

                SetNewTimerAndEnqueue(playingNext, execution);

                // Every element is assumed to be a BaseMediaElementControl. On error the execution
                // stays loaded on the element, but the element is placed in neither ZoneQueue nor
                // PendingValidation.
                if (((BaseMediaElementControl)playingNext).HasError)
                {
                    _logger.Error("Error queueing execution", ((BaseMediaElementControl)playingNext).Error);
                    return false;
                }

                lock (TimeQueryLock)
                {
                    // Validation holds the element back only when the caller asks for it through
                    // onlyQueueIfNoValidationRequired; otherwise a validating element is queued
                    // directly.
                    if (playingNext.RequiresValidationBeforePlay && onlyQueueIfNoValidationRequired)
                    {
                        PendingValidation = playingNext;
                    }
                    else
                    {
                        ZoneQueue.Enqueue(playingNext);
                    }
                }

                return true;
            });
        }

        /// <summary>
        /// Drops the element waiting for validation and clears its loaded execution, so
        /// GetNextSpotDisplayTime and MediaElementReadyState stop considering it.
        /// </summary>
        public void InvalidateExecution()
        {
            lock (TimeQueryLock)
            {
                PendingValidation?.ClearQueue();
                PendingValidation = null;
            }
        }

        /// <summary>
        /// Empties ZoneQueue and clears the execution each removed element had loaded.
        /// </summary>
        public void RemoveFromQueue()
        {
            //make sure any overlay or processing is queued up for removal
            foreach (var mediaElement in ZoneQueue.DequeueAll())
            {
                mediaElement.ClearQueue();
            }
        }

        /// <summary>
        /// Resizes the given element to FullScreenSize or NormalSize on the UI thread. A null
        /// element, such as PlayingNow when nothing plays, is ignored.
        /// </summary>
        protected virtual void EnforceProperSize(Boolean forceFullScreen, IMediaElement playingNext)
        {
            if (forceFullScreen && _canGoFullscreen)
            {
                this.InvokeSync(() => playingNext?.ChangeSize(FullScreenSize));
            }
            else
            {
                // Sets the size to normalized size
                this.InvokeSync(() => playingNext?.ChangeSize(NormalSize));
            }
        }       

        /// <summary>
        /// Chooses what Play should start. It takes the head of ZoneQueue without removing it,
        /// flagged as from the queue, or, when the queue is empty, replays PlayingNow flagged as
        /// not from the queue. In both same-element cases PlayingNow is cleared, so the later
        /// stop-previous step has no previous element to stop.
        /// </summary>
        private PeekedMediaElement SetPlayingNext()
        {
            PeekedMediaElement playingNext = null;
            var dequeued = this.ZoneQueue.Peek();

            if (dequeued != null)
            {
                playingNext = new PeekedMediaElement(dequeued, true);

                //we are about to play the same video that we were playing, about to exit with no transition
                if (PlayingNow != null && dequeued == PlayingNow)
                {
                    // The queued element is the one already playing. Its timers are stopped when
                    // clock synchronization is on, and PlayingNow is cleared so Play treats it as
                    // a fresh start.
                    _logger.Debug("Play - Dequeued exact same spot as previous");
                    this.InvokeSync(() =>
                    {
                        if (this.EnableClockSynchronization)
                        {
                            PlayingNow?.StopTimers();
                        }

                        lock (TimeQueryLock)
                        {
                            PlayingNow = null;
                        }

                        return playingNext;
                    });
                }
            }
            else if (PlayingNow != null)//we have dequeued the same execution as the one currently queued - this happens only when the same design is playing several times in a row and nobody queued anything new
            {
                // With nothing queued the current element is wrapped as not-from-queue, so Play
                // will not try to remove it from ZoneQueue.
                _logger.Debug("Play - Nothing in the playlist, playing the same spot");

                this.InvokeSync(() =>
                {
                    if (this.EnableClockSynchronization)
                    {
                        PlayingNow?.StopTimers();
                    }

                    playingNext = new PeekedMediaElement(PlayingNow, false);

                    lock (TimeQueryLock)
                    {
                        PlayingNow = null;
                    }
                });
            }
            
            return playingNext;
        }
        /// <summary>
        /// Starts the element chosen by SetPlayingNext. It uses the plain path when the full-screen
        /// state does not change, or the enter or exit handler when it does. RecognizeIsPlaying is
        /// called afterwards on the UI thread. In interrupt mode the content is then paused. It
        /// returns whether an element is now playing.
        /// </summary>
        public virtual Boolean Play()
        {
            var playingNextAndIfFromQueue = SetPlayingNext();
            IMediaElement wasPlaying = null;
            var playingNext = playingNextAndIfFromQueue?.MediaElement;

            if (playingNext != null)
            {
                var isNextSpotFullScreen = playingNext.CurrentExecution.Design.ForceFullScreen && _canGoFullscreen;

                if (_isFullScreen == isNextSpotFullScreen)
                {//no change
                    this.InvokeSync(() =>
                    {
                        // Reposition is enough for a double-buffered element that was already
                        // sized ahead in Queue; otherwise, or after a zone resize, the size is
                        // applied again now.
                        if (playingNext.SupportsDoubleBuffering && !_changedSize)
                            playingNext.Reposition();
                        else
                        {
                            // If for some reason the size changed since the last time the element was played
                            EnforceProperSize(isNextSpotFullScreen, playingNext);
                        }                        

                        if (this.EnableClockSynchronization)
                        {
                            PlayingNow?.StopTimers();
                        }

                        // Plays the design
                        playingNext.Play();

                        lock (TimeQueryLock)
                        {
                            // DisplayDateTime is reset to the real start moment, so end-time
                            // queries like GetMsUntilEndOfExecution measure from when play
                            // actually began.
                            playingNext.CurrentExecution.DisplayDateTime = DateTime.Now;
                            wasPlaying = PlayingNow;

                            // If the design was dequeued, remove its queue reference
                            if (playingNextAndIfFromQueue.IsFromQueue)
                                this.ZoneQueue.RemoveIfSame(playingNext);

                            // Sets the new design
                            PlayingNow = playingNext;

                            // Stops the previous design
                            MasterPlay_StopPreviousExecution(wasPlaying, playingNext);
                        }
                    });
                }
                else if (isNextSpotFullScreen && !_isFullScreen)
                {
                    HandleEnteringFullScreenMode(playingNextAndIfFromQueue);
                }
                else if (!isNextSpotFullScreen && _isFullScreen)
                {
                    HandleExitingFullScreenMode(playingNextAndIfFromQueue);
                }

                this.InvokeSync(() =>
                {
                    playingNext.RecognizeIsPlaying();
                });
            }
            // Runs whether or not anything was started, so with interrupt mode on any element
            // playing ends this call paused and hidden.
            if (_presenter.InterruptMode)
            {
                _logger.Debug("Play - InterruptMode - PrepareInterrupt");
                this.PauseContentForInterrupt();
            }

            return PlayingNow != null;
        }

        /// <summary>
        /// Stops the previous element when nothing is now playing, when its source type differs
        /// from the next element's, or when it is double-buffered. The condition reads as A or (B
        /// and C) or D. Example: with two alternating buffered elements, the previous one is always
        /// the other buffer and is stopped.
        /// </summary>
        private void MasterPlay_StopPreviousExecution(IMediaElement wasPlaying, IMediaElement playingNext)
        {
            if (wasPlaying == null)
                return;

            if (PlayingNow == null || playingNext != null && wasPlaying.SourceType != playingNext.SourceType || wasPlaying.SupportsDoubleBuffering)
                wasPlaying.Stop(false);
        }

        /// <summary>
        /// Tells the layout service the zone is leaving full screen and sizes the next element,
        /// logging but not rethrowing any error there. It then plays the element and records it as
        /// PlayingNow. The previous element is stopped only after ResumeLayout, and
        /// OnExitingFullScreen is raised once the UI work is done. It returns the element that was
        /// playing before.
        /// </summary>
        protected virtual IMediaElement HandleExitingFullScreenMode(PeekedMediaElement playingNextAndIsQueued)
        {
            var wasPlaying = this.InvokeSync(() =>
            {
                var previouslyPlayed = PlayingNow;
                var playingNext = playingNextAndIsQueued.MediaElement;

                try
                {
                    // Layout of the parent is suspended so the zone change and element resize are
                    // laid out once; the finally block resumes it even if play throws.
                    Parent.SuspendLayout();

                    try
                    {
                        ServiceManager.Get<LayoutService>().SetFullScreenZone(ZoneID, false);
                        if (playingNext.SupportsDoubleBuffering && !_changedSize)
                            playingNext.Reposition();
                        else
                            EnforceProperSize(false, playingNext);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error exiting fullscreen for zone {ZoneID}", ex);
                    }

                    if (this.EnableClockSynchronization)
                    {
                        PlayingNow?.StopTimers();
                    }

                    playingNext.Play();

                    lock (TimeQueryLock)
                    {
                        playingNext.CurrentExecution.DisplayDateTime = DateTime.Now;

                        if (playingNextAndIsQueued.IsFromQueue)
                            this.ZoneQueue.RemoveIfSame(playingNext);

                        PlayingNow = playingNext;
                    }
                }
                finally
                {
                    Parent.ResumeLayout();
                }

                MasterPlay_StopPreviousExecution(previouslyPlayed, playingNext);

                return previouslyPlayed;
            });

            RaiseOnExitingFullScreen();

            return wasPlaying;
        }

        /// <summary>
        /// Raises OnEnteringFullScreen before any UI work. Unlike the exit path, the next element
        /// is played and recorded first, and only then is the zone set full screen and the element
        /// repositioned or sized. _changedSize is not consulted here. It returns the previously
        /// playing element.
        /// </summary>
        protected virtual IMediaElement HandleEnteringFullScreenMode(PeekedMediaElement playingNextAndIsQueued)
        {
            RaiseOnEnteringFullScreen();

            var wasPlaying = this.InvokeSync(() =>
            {
                var previouslyPlayed = PlayingNow;

                try
                {
                    var playingNext = playingNextAndIsQueued.MediaElement;

                    this.Parent.SuspendLayout();

                    if (this.EnableClockSynchronization)
                    {
                        PlayingNow?.StopTimers();
                    }

                    playingNext.Play();

                    lock (TimeQueryLock)
                    {
                        playingNext.CurrentExecution.DisplayDateTime = DateTime.Now;

                        if (playingNextAndIsQueued.IsFromQueue)
                            this.ZoneQueue.RemoveIfSame(playingNext);

                        PlayingNow = playingNext;
                    }

                    _logger.Debug($"Playing fullscreen. Design {playingNext.CurrentExecution.Design.DesignID}, Media {playingNext.Name}, Zone {ZoneID}");
                    try
                    {
                        // A failure in the layout switch or resize is logged and the
                        // already-started element keeps playing.
                        ServiceManager.Get<LayoutService>().SetFullScreenZone(ZoneID, true);

                        if (playingNext.SupportsDoubleBuffering)
                            playingNext.Reposition();
                        else
                            EnforceProperSize(true, playingNext);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error entering fullscreen for zone {ZoneID} and design {playingNext.CurrentExecution.Design.DesignID}", ex);

                    }

                    MasterPlay_StopPreviousExecution(previouslyPlayed, playingNext);
                }
                finally
                {
                    Parent.ResumeLayout();
                }

                return previouslyPlayed;
            });

            return wasPlaying;
        }

        /// <summary>
        /// Rotates the buffered queue for the execution's media type as if an element had been
        /// used; for a single-element type it only looks the element up.
        /// </summary>
        public virtual void ConsumeMediaElement(IExecution execution)
        {
            this.DequeueMediaElement(execution.Design.MediaType);
        }

        /// <summary>
        /// Completes a Queue call that only peeked. If ZoneQueue's head is also the head of its
        /// type's buffer, that buffer is rotated so the next Queue uses the other element. It
        /// returns false when nothing is queued, the type has no buffer, or the heads differ.
        /// </summary>
        public virtual Boolean ConsumeQueuedMediaElement()
        {
            var peeked = this.ZoneQueue.Peek();

            if (peeked == null)
            {
                _logger.Debug("Had nothing queued to cycle");
                return false;
            }

            var sourceType = peeked.SourceType;

            if (!_bufferedMediaElements.ContainsKey(sourceType))
            {
                _logger.Warn($"No media element queue found for {sourceType}");
                return false;
            }

            // A mismatch means the rotation already moved past the queued element, so rotating
            // again would hand it out twice.
            if (_bufferedMediaElements[sourceType].Peek() != peeked)
            {
                _logger.Warn($"Element type did not match queued element");
                return false;
            }

            var dequeued = _bufferedMediaElements[sourceType].Dequeue();

            _bufferedMediaElements[sourceType].Enqueue(dequeued);

            return true;
        }

        /// <summary>
        /// Moves the validated element into ZoneQueue under TimeQueryLock, so Play and
        /// GetNextSpotDisplayTime now see it, and clears the pending slot.
        /// </summary>
        public void MovePendingValidationToQueue()
        {
            this.InvokeSync(() =>
            {
                lock (TimeQueryLock)
                {
                    this.ZoneQueue.Enqueue(this.PendingValidation);
                    this.PendingValidation = null;
                }
            });
        }

        /// <summary>
        /// Reports the pending element's readiness while one awaits validation; otherwise the zone
        /// reports Ready.
        /// </summary>
        public MediaElementReadyState MediaElementReadyState
        {
            get
            {
                if (PendingValidation != null)
                    return PendingValidation.ReadyState;

                return new MediaElementReadyState(ReadyState.Ready);
            }
        }

        #endregion

        /// <summary>
        /// Stops every child control that is a media element, which covers all elements Initialise
        /// added. It leaves PlayingNow and the queues as they are.
        /// </summary>
        public void Clear()
        {
            foreach (var mediaElement in this.Controls)
            {
                var me = mediaElement as IMediaElement;

                if (me != null)
                    me.Stop();
            }
        }

        #region RaiseEvents
        protected void RaiseOnLoaded()
        {
            OnLoaded?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseOnStarted()
        {
            OnStarted?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseOnStopped()
        {
            OnStopped?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseOnEnteringFullScreen()
        {
            OnEnteringFullScreen?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseOnExitingFullScreen()
        {
            OnExitingFullScreen?.Invoke(this, EventArgs.Empty);
        }
        #endregion


        /// <summary>
        /// The element must be a Control, since it is cast and added as a child, sized to the
        /// zone's current width and height. Its transition duration is set to 0 after Initialise
        /// runs.
        /// </summary>
        public IMediaElement InitialiseMediaElement(IMediaElement me)
        {
            var c = me as Control;
            c.Size = new Size(Width, Height);
            Controls.Add(c);

            me.Initialise();
            me.TransitionDurationMs = 0;
            return me;
        }

        /// <summary>
        /// Each queueing gives the element a new timer, and this zone re-raises that timer's
        /// progress and error events with itself as sender. The execution is handed to the element
        /// after the handlers are attached.
        /// </summary>
        public void SetNewTimerAndEnqueue(IMediaElement mediaElement, IExecution execution)
        {
            mediaElement.SetNewTimer();
            mediaElement.Timer.OnExecutionProgress += MediaElement_OnExecutionProgress;
            mediaElement.Timer.OnExecutionError += MediaElement_OnExecutionError;
            mediaElement.Enqueue(execution);
        }

        /// <summary>
        /// Returns the head of the buffered rotation without rotating it, or the single element. A
        /// type in neither dictionary makes the indexer throw KeyNotFoundException.
        /// </summary>
        private IMediaElement PeekMediaElement(MediaType type)
        {
            if (_bufferedMediaElements.ContainsKey(type))
                return _bufferedMediaElements[type].Peek();

            return _mediaElements[type];
        }

        /// <summary>
        /// For buffered types the head is taken and put back at the tail. Example: with A,B queued,
        /// A is returned and the queue becomes B,A, so the next call returns B.
        /// </summary>
        protected virtual IMediaElement DequeueMediaElement(MediaType type)
        {
            if (_bufferedMediaElements.ContainsKey(type))
            {
                //keeping shuffling through the media elements
                var me = _bufferedMediaElements[type].Dequeue();
                _bufferedMediaElements[type].Enqueue(me);
                return me;
            }
            return _mediaElements[type];
        }

        /// <summary>
        /// Returns a double-buffered element to its source type's rotation; the indexer throws if
        /// that type has no buffer. Non-buffered elements need no action.
        /// </summary>
        protected virtual void EnqueueMediaElement(IMediaElement me)
        {
            if (me.SupportsDoubleBuffering)
                _bufferedMediaElements[me.SourceType].Enqueue(me);
        }

        protected void MediaElement_OnExecutionProgress(Object sender, OnExecutionProgressEventArgs e)
        {
            OnExecutionProgress?.Invoke(this, e);
        }

        protected void MediaElement_OnExecutionError(Object sender, OnExecutionErrorEventArgs e)
        {
            OnExecutionError?.Invoke(this, e);
        }

        /// <summary>
        /// Bringing the zone to the front of its parent's z-order makes the hidden zone visible
        /// over its siblings.
        /// </summary>
        public void ActivateHiddenZone()
        {
            this.InvokeSync(BringToFront);
        }

        public void DeactivateHiddenZone()
        {
            // The last child index is the back of the WinForms z-order, so this sends the zone
            // behind its siblings.
            this.InvokeSync(() => Parent.Controls.SetChildIndex(this, Parent.Controls.Count - 1));
        }

        /// <summary>
        /// Applies new bounds on the UI thread and does nothing if they are unchanged. The
        /// resulting size is recorded as NormalSize or FullScreenSize depending on
        /// goingFullScreenChange, and _isFullScreen is updated to match. Example: bounds of
        /// 1920x1080 with goingFullScreenChange true make FullScreenSize 1920x1080 and bring the
        /// zone to the front.
        /// </summary>
        public void ChangeSize(Rectangle newBounds, Boolean goingFullScreenChange, Boolean resizeElementNows)
        {
            this.InvokeSync(() =>
            {
                if (this.Bounds == newBounds)
                    return;

                _logger.DebugFormat($"Size change from {this.Bounds} to {newBounds} for zone {this.ZoneID}");

                this.Bounds = newBounds;

                if (!goingFullScreenChange)
                {
                    _isFullScreen = false;
                    NormalSize = Size;

                    if (resizeElementNows)
                    {
                        // Resizing now marks the size as changed, so later plays re-apply the size
                        // instead of only repositioning.
                        _changedSize = true;
                        EnforceProperSize(false, PlayingNow);
                    }
                }
                else
                {
                    _isFullScreen = true;
                    FullScreenSize = Size;

                    BringToFront();
                }
            });
        }

        /// <summary>
        /// Disposes the presenter, then every buffered and single media element. A failure
        /// disposing one element is logged and the rest are still disposed. Even a failure while
        /// logging is swallowed, so disposal always continues to base.Dispose.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
             
                _presenter?.Dispose(true);

	            // Each buffer is drained while disposing, so after this the rotations are empty.
	            this._bufferedMediaElements.ForEach(x =>
	            {
		            while (x.Value.Count() > 0)
		            {
			            try
			            {
				            (x.Value.Dequeue() as IDisposable)?.Dispose();
			            }
			            catch (Exception e)
			            {
				            try
				            {
					            _logger.Error(e);
				            }
				            catch (Exception)
				            { }
			            }
		            }
	            });

	            this._mediaElements.ForEach(x =>
	            {
		            try
		            {
			            (x.Value as IDisposable)?.Dispose();
		            }
		            catch (Exception e)
		            {
			            try
			            {
				            _logger.Error(e);
			            }
			            catch (Exception)
			            { }
		            }
	            });
            }
            
            base.Dispose(disposing);
        }
        protected void InitializeComponent()
        {
            SuspendLayout();
            ResumeLayout();
        }

        /// <summary>
        /// Virtual is needed here since we don't know exactly how to pause a spot.
        /// </summary>
        public virtual void PauseContentForInterrupt()
        {
            // The element is paused first, without hiding the zone. Then, under the lock, it is
            // hidden and remembered with its remaining time, which
            // GetNextQueuedSpotDisplayTimeFromNow reports while the interrupt lasts. PlayingNow
            // itself stays set.
            PausePlay();

            lock (TimeQueryLock)
            {
                if (PlayingNow == null)
                    return;

                PlayingNow.Hide();

                // Example: a spot with 12000 ms left is stored as 12000 here and reported
                // unchanged until the interrupt ends, however long the interrupt runs.
                OldPlayingNow = PlayingNow;
                //store the remaining time for the spot that we are currently playing
                StoredTimeToQueueInMs = GetMsUntilEndOfExecution(OldPlayingNow);
            }
        }

        /// <summary>
        /// Restores the remembered element as PlayingNow and clears the stored time so timing goes
        /// back to the live calculation. If nothing was interrupted, PlayingNow becomes null and
        /// ResumePlay does nothing. The element is resumed without calling ShowElement.
        /// </summary>
        public virtual void ResumeContentAfterInterrupt()
        {
            lock (TimeQueryLock)
            {
                PlayingNow = OldPlayingNow;
                OldPlayingNow = null;
                StoredTimeToQueueInMs = 0;
            }

            ResumePlay();
            _logger.Debug("Original content resumed.");


        }
              
    }
}
