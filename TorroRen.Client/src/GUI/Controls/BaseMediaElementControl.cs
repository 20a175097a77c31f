/*
 * Provides the shared playback logic for media element controls. Executions are queued under a
 * lock, Play moves the head of the queue into the current slot, and Stop, Pause and Resume drive
 * the element's timer and its visibility. Subclasses supply the name, the media type, platform
 * support and whether they double buffer. With double buffering the timer is set up at Enqueue
 * instead of at Play, so the next item is prepared while another is still showing. SetNewTimer
 * must run before Enqueue, Play, Stop, Pause or Resume, because each of these calls the timer
 * directly. Initialise needs a parent, since it copies Parent.Size to the inner panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.Logging;

using TorroRen.GUI.Utilities;
using TorroRen.GUI.Views;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;

namespace TorroRen.GUI.Controls
{
        public abstract class BaseMediaElementControl : Control, IMediaElement
        {
                protected static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                #region Fields
                protected static int StaticCounter = 0;
                /// <summary>
                /// Each instance takes the next counter value atomically, so elements built on
                /// different threads still get distinct numbers (1, 2, 3 and so on). The log lines
                /// below use it to tell elements apart.
                /// </summary>
                public int _elementInstanceNumber = Interlocked.Increment(ref StaticCounter);
                protected Stopwatch InitialisationWatch = new Stopwatch();
                private IMediaElementTimer _timer;

                /// <summary>
                /// Holds the last transition made by Enqueue, Play or Stop; Pause and Resume leave
                /// it unchanged.
                /// </summary>
                protected PlayState PlayState;
                /// <summary>
                /// The execution being shown. Play replaces it only when the queue holds something,
                /// so with an empty queue it stays and is played again.
                /// </summary>
                protected IExecution _currentExecution;

                /// <summary>
                /// Inner panel that holds the rendered media; subclasses size and position it
                /// inside this control.
                /// </summary>
                protected Panel _container = new Panel();
                protected Queue<IExecution> Executions = new Queue<IExecution>();
                /// <summary>
                /// Guards Executions; every read or write of the queue in this class takes it,
                /// while PlayState and _currentExecution are written outside it.
                /// </summary>
                protected object ExecutionsLock = new Object();
                #endregion

                #region Constructor
                protected BaseMediaElementControl()
                {
                        // Elements start hidden and become visible only through Play, Resume or
                        // ShowElement.
                        Visible = false;
                }
                #endregion

                #region IMediaElement Implementation
                public abstract void OnPause();
                public abstract void OnResume();

                public IZone Zone { get; set; }
                public bool IsInitialised { get; set; }

                public virtual void Initialise()
                {
                        BackColor = Color.Black;
                        _container.Size = Parent.Size;
                        ReadyState = new MediaElementReadyState();
                        RequiresValidationBeforePlay = false;

                        Controls.Add(_container);

                        // Subclasses that report deferred initialisation keep IsInitialised false
                        // after this call.
                        if (!HasDeferredInitialisation) { IsInitialised = true; }
                }
                public virtual bool HasDeferredInitialisation { get { return false; } }

                public bool DisableTransitions { get; set; }
                public int TransitionDurationMs { get; set; }

                public IMediaElementTimer Timer { get { return _timer; } }

                public bool HasError { get { return Error != null; } }
                public Exception Error { get;  set; }

                public virtual void ClearQueue()
                {
                        lock (ExecutionsLock)
                        {
                                Executions.Clear();
                        }
                }
                public virtual void Enqueue(IExecution execution)
                {
                        if (execution == null) { throw new ArgumentNullException("execution"); }

                        // reset our error status
                        Error = null;

                        if (execution.Design != null) { Logger.Debug("Enqueuing design " + execution.Design.URN + " on " + _elementInstanceNumber); }
                        lock (ExecutionsLock) { Executions.Enqueue(execution); }
                        PlayState = PlayState.Enqueued;
                        if (execution.Design != null) { Logger.DebugFormat("Enqueued design on " + _elementInstanceNumber); }

                        // With double buffering the timer is loaded with this execution now, while
                        // another may still be playing; otherwise Play loads it once the item
                        // becomes current.
                        if (SupportsDoubleBuffering) { _timer.Set(execution); }

                        // The flag follows only the latest enqueued design; an execution without a
                        // design turns transitions back on.
                        if (execution.Design != null && execution.Design.DisableTransitions)
                        {
                                DisableTransitions = true;
                        }
                        else
                        {
                                DisableTransitions = false;
                        }
                }

                public virtual void Play()
                {
                        lock (ExecutionsLock)
                        {
                                // An empty queue leaves _currentExecution unchanged, so calling
                                // Play again restarts the same item.
                                if (Executions.Count > 0) { _currentExecution = Executions.Dequeue(); }
                        }

                        if (_currentExecution?.Design != null) { Logger.Debug("Playing design " + _currentExecution.Design.URN + " on " + _elementInstanceNumber + " from state " + PlayState); }

                        PlayState = PlayState.Playing;

                        if (!SupportsDoubleBuffering) { _timer.Set(_currentExecution); }

                        // A duration of Int32.MaxValue keeps the timer loaded but not started. A
                        // null current execution also leaves the timer stopped.
                        if (_currentExecution != null && _currentExecution.AdjustedDurationInMs != Int32.MaxValue) { _timer.Start(); }

                        // Visibility and z-order change inside InvokeSync, which raises this
                        // element above its siblings when it starts.
                        this.InvokeSync(() =>
                        {
                                Visible = true;
                                BringToFront();
                        });
                }

                public void RecognizeIsPlaying()
                {
                        _timer.RaiseExecutionRecognized();
                }

                public virtual void Stop(bool forceTriggeringDesignEvents)
                {
                        // Stopping an item that was queued but never played is only logged; the
                        // stop still goes ahead.
                        if (PlayState == PlayState.Enqueued)
                        {
                                Logger.Debug("Stop " + _elementInstanceNumber + ". From " + PlayState + " to Stopped unexpectedly");
                        }
                        _timer.Stop(forceTriggeringDesignEvents);
                        PlayState = PlayState.Stopped;

                        Hide();
                }
                public void StopTimers()
                {
                        _timer.Stop(true);
                }
                public void Pause()
                {
                        // Passing false keeps design events from being forced, unlike StopTimers,
                        // which passes true.
                        _timer.Stop(false);

                        OnPause();
                }
                public void Resume()
                {
                        // A timer flagged as an infinite interrupt is not resumed, but the element
                        // is still shown and the subclass still resumes its media.
                        if (!_timer.IsInfiniteInterruptTimer) { _timer.Resume(); }

                        this.InvokeSync(() =>
                        {
                                Visible = true;
                                BringToFront();
                        });
                        OnResume();
                }

                public IExecution CurrentExecution
                {
                        get
                        {
                                lock (ExecutionsLock)
                                {
                                        // While an item waits in the queue it is reported ahead of
                                        // the one on screen, so with double buffering this returns
                                        // the next item as soon as it is enqueued.
                                        if (Executions.Count > 0) { return Executions.Peek(); }
                                        return _currentExecution;
                                }
                        }
                }
                public void TerminatePlay()
                {
                        _timer.TerminateTimer();
                }

                public virtual void Hide()
                {
                        this.InvokeSync(() => { Visible = false; });
                }
                public virtual void ShowElement()
                {
                        this.InvokeSync(() => { Visible = true; });
                }


                public virtual bool RequiresValidationBeforePlay { get; set; }
                public virtual MediaElementReadyState ReadyState { get; set; }

                public virtual void ChangeSize(Size size)
                {
                        // Equal sizes return early, so repeated layout calls leave the inner panel
                        // alone.
                        if (Size == size) { return; }

                        Size = size;
                        _container.Size = size;
                }

                public virtual void Reposition()
                {}

                public void SetNewTimer()
                {
                        // The previous timer is not disposed here; DisposeTimer releases it.
                        _timer = new SimpleMediaElementTimer();
                }
                public void DisposeTimer()
                {
                        (_timer as IDisposable)?.Dispose();
                }

                public virtual int SourceRegistrationOrder
                {
                        get
                        {
                                // The key is built from the element's Name, for example
                                // MpVideoMediaElement.SourceRegistrationOrder, and is read from
                                // the TorroRen.GUI.Controls section with "0" as the default. A
                                // non-numeric value makes Convert.ToInt32 throw.
                                // MediaElementFactory picks the lowest value for each media type.
                                string configId = Name + ".SourceRegistrationOrder";
                                return Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("TorroRen.GUI.Controls", configId, "0"));
                        }

                }
                #endregion

                #region Abstract / Virtual Members
                public abstract string Name { get; }
                public abstract Library.MediaType SourceType { get; }
                public abstract bool Supported { get; }
                public abstract bool SupportsDoubleBuffering { get; }
                #endregion

                #region Protected Helper Methods
                protected Stretch? GetCurrentStretchMode()
                {
                        // With double buffering the queued item has already been prepared, so its
                        // stretch mode wins. Otherwise, or when the queue is empty or its head has
                        // no design, the current execution's mode is used; null means no mode is
                        // known.
                        lock (ExecutionsLock)
                        {
                                if (SupportsDoubleBuffering && Executions.Count > 0 && Executions.Peek().Design != null) { return Executions.Peek().Design.Stretch; }
                        }
                        return _currentExecution?.Design?.Stretch;
                }
                protected override void Dispose(bool disposing)
                {
                        // Only the timer is released here, and it may be null if SetNewTimer never
                        // ran.
                        if (disposing) { (_timer as IDisposable)?.Dispose(); }
                        base.Dispose(disposing);
                }
                #endregion
        }
}
