/*
 * Hosts the zones of one face as child controls and carries out face-level triggers on them.
 * CreateZone and DestroyZone keep the _zones dictionary and the control collection in step. Each
 * created zone's full-screen events pause or resume every sibling zone. TriggerZones handles
 * full-screen triggers by pausing or resuming the other zones and resizing the target. It handles
 * emergency triggers by moving every zone between its layout and alternate bounds, either at once
 * or through an animated resize. The IsTransitionInProgress flag, set by ResizeTransition and
 * cleared when its timer ends, stops new emergency resizes from starting while an animation is
 * still running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.GUI.Presenters;
using TorroRen.GUI.Utilities;
using TorroRen.GUI.Views;
using TorroRen.Layout;
using TorroRen.Layout.Events;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using IFace = TorroRen.GUI.Views.IFace;
using IZone = TorroRen.GUI.Views.IZone;

namespace TorroRen.GUI.SimpleWinForms
{
    public class Face : Control, IFace
    {
        #region fields
        /// <summary>
        /// Set while a ResizeTransition animation runs; TriggerZones reads it once per trigger,
        /// before its loop over the zones.
        /// </summary>
        bool IsTransitionInProgress;
        readonly FacePresenter _presenter;
        static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion fields

        #region events
        /// <summary>
        /// Occurs when the face graphical elements are ready to be interacted with (graphical elements are created or have a display handle)
        /// </summary>
        public event OnLoadedHandler OnLoaded;

        /// <summary>
        /// Occurs when the view is started
        /// </summary>
        public event OnStartedHandler OnStarted;

        /// <summary>
        /// Occurs when the view is stopped
        /// </summary>
        public event OnStoppedHandler OnStopped;


        #endregion events

        #region properties
        /// <summary>
        /// The face's presenter
        /// </summary>
        public BasePresenter Presenter { get { return _presenter; } }

        /// <summary>
        /// The face's identifier
        /// </summary>
        public Guid FaceID { get; protected internal set; }

        /// <summary>
        /// All the zone within the face
        /// </summary>
        public IEnumerable<IZone> Zones { get { return _zones.Values; } }

        /// <summary>
        /// Indicates if the face supports multiple zones.
        /// </summary>
        public bool SupportsMultipleZones { get { return true; } }
        #endregion properties

        #region members
        /// <summary>
        /// Keyed by zone ID; holds only zones made by CreateZone and not yet removed by
        /// DestroyZone.
        /// </summary>
        readonly Dictionary<Guid, IZone> _zones = new Dictionary<Guid, IZone>();
        #endregion members

        #region constructors
        public Face()
        {
            HandleCreated += (s, e) =>
            {
                _ = Handle;
                RaiseOnLoaded();
            };

            InitializeComponent();

            IsTransitionInProgress = false;
            _presenter = new FacePresenter(this);
        }
        #endregion constructors

        #region public methods
        public void Start()
        {
            RaiseOnStarted();
        }

        public void Stop()
        {
            RaiseOnStopped();
        }

        public void CreateZone(TorroRen.Layout.IZone zoneLayout, Size fullScreenSize, Boolean canGoFullscreen, Boolean canBeMaster)
        {
            Zone zone;

            // A duplicate zone ID throws before any control is created, so the dictionary and
            // Controls still match afterwards.
            if (_zones.ContainsKey(zoneLayout.ZoneID))
            {
                throw new InvalidOperationException("Cannot add the same zone multiple times");
            }

            // A visible zone starts at its layout bounds; a hidden zone starts at its alternate
            // bounds when it has them, otherwise at Rectangle.Empty.
            var initialBounds = Rectangle.Empty;
            if (!zoneLayout.IsHiddenZone)
            {
                initialBounds = zoneLayout.Bounds;
            }
            else if (zoneLayout.AlternateBounds != null)
            {
                initialBounds = zoneLayout.AlternateBounds.Value;
            }

            // Transitions need both the flag and a positive duration; transitions enabled with a
            // duration of 0 still give a plain Zone.
            if (zoneLayout.EnableTransitions && zoneLayout.TransitionDurationMs > 0)
            {
                zone = new ZoneWithTransitions(
                    zoneLayout.ZoneID,
                    zoneLayout.EnableSynchronization,
                    zoneLayout.SynchronizationGroupName,
                    zoneLayout.TransitionDurationMs,
                    zoneLayout.FrameSynchPortRangeStart,
                    zoneLayout.TransitionModeIDsStringified,
                    zoneLayout.TransitionEasingModeID,
                    initialBounds,
                    zoneLayout.Bounds.Size,
                    fullScreenSize,
                    zoneLayout.IsHiddenZone,
                    zoneLayout.EnableClockSynchronization,
                    canGoFullscreen,
                    canBeMaster,
                    zoneLayout.Attributes);
            }
            else
            {
                zone = new Zone(
                    zoneLayout.ZoneID,
                    zoneLayout.EnableSynchronization,
                    zoneLayout.SynchronizationGroupName,
                    zoneLayout.FrameSynchPortRangeStart,
                    initialBounds,
                    zoneLayout.Bounds.Size,
                    fullScreenSize,
                    zoneLayout.IsHiddenZone,
                    zoneLayout.EnableClockSynchronization,
                    canGoFullscreen,
                    canBeMaster,
                    zoneLayout.Attributes);
            }

            // When one zone enters or leaves full screen, every other zone of this face is
            // externally paused or resumed.
            zone.OnEnteringFullScreen += HandleZoneEnteringFullScreen;
            zone.OnExitingFullScreen += HandleZoneExitingFullScreen;

            // The child control is added first, and the dictionary entry is added only after that
            // call returns.
            this.InvokeSync(() => Controls.Add(zone));
            _zones.Add(zone.ZoneID, zone);
        }

        public void DestroyZone(IZone zone)
        {
            // A null zone is ignored, while a zone not held by this face throws.
            if (zone == null)
            {
                return;
            }

            if (!_zones.ContainsKey(zone.ZoneID))
            {
                throw new InvalidOperationException("Specified zone not in face");
            }

            // The zone is stopped and dropped from the dictionary before its control is removed
            // and disposed.
            zone.Stop();
            _zones.Remove(zone.ZoneID);

            this.InvokeSync(() =>
            {
                Controls.Remove((Control)zone);
                zone.Dispose();
            });
        }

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

        public void TriggerZones(FaceTriggerEventArgs eventArg, List<TorroRen.Layout.IZone> zoneLayouts)
        {
            this.InvokeSync(() =>
            {
                //Full screen zone scenario
                if (eventArg.Type == Elnero.Playback.Client.Shared.Enumerations.FaceTriggerType.FullScreenZone && eventArg.IsActive)
                {
                    if (eventArg is ZoneFullScreenFaceTriggerEventArgs fullScreenEventArg)
                    {
                        foreach (var zone in _zones)
                        {
                            if (zone.Key != fullScreenEventArg.ZoneID)
                            {
                                zone.Value.PausePlay(true);
                            }
                        }

                        // A zone ID that is not in _zones throws KeyNotFoundException here.
                        _zones[fullScreenEventArg.ZoneID].ChangeSize(
                            fullScreenEventArg.FullScreenBounds, true, false);
                    }
                }
                else if (eventArg.Type == Elnero.Playback.Client.Shared.Enumerations.FaceTriggerType.FullScreenZone && !eventArg.IsActive)
                {
                    if (eventArg is ZoneFullScreenFaceTriggerEventArgs fullScreenEventArg)
                    {
                        // The target's layout bounds are where it returns to; the other zones are
                        // resumed before the target is resized.
                        var zoneLayout = zoneLayouts.FirstOrDefault(z => z.ZoneID == fullScreenEventArg.ZoneID);
                        foreach (var zone in _zones)
                        {
                            if (zone.Key != fullScreenEventArg.ZoneID)
                            {
                                zone.Value.ResumePlay(true);
                            }
                        }

                        _zones[fullScreenEventArg.ZoneID].ChangeSize(
                            zoneLayout.Bounds, false, false);
                    }
                }
                else if (eventArg.Type == Elnero.Playback.Client.Shared.Enumerations.FaceTriggerType.EmergencyMode && eventArg.IsActive)
                {
                    Logger.Info("Starting emergency popup");

                    // Copied once, so an animation started for one zone in this loop does not stop
                    // the later zones from starting theirs.
                    var isTransitionInProgress = IsTransitionInProgress;
                    foreach (var zone in _zones)
                    {
                        // First throws when zoneLayouts has no entry for a zone, so the list must
                        // cover every zone of the face.
                        var zoneLayout = zoneLayouts.First(z => z.ZoneID == zone.Key);

                        // A visible zone with alternate bounds moves to them only when its width
                        // or height differs and no earlier animation was running; a hidden zone is
                        // activated instead.
                        if (zoneLayout.AlternateBounds.HasValue &&
                            !zoneLayout.IsHiddenZone &&
                            !isTransitionInProgress &&
                            DoesZoneNeedToResize(zone, zoneLayout.AlternateBounds))
                        {
                            // Only the value 1 selects the animated resize; any other value
                            // resizes the zone at once.
                            if (eventArg.EnableTransitionForAlternateDimensions == 1)
                            {
                                ResizeTransition(zone, zoneLayout.AlternateBounds.Value, eventArg.TransitionDuration);
                            }
                            else
                            {
                                zone.Value.ChangeSize(zoneLayout.AlternateBounds.Value, false, true);
                            }
                        }
                        else if (zoneLayout.IsHiddenZone)
                        {
                            zone.Value.ActivateHiddenZone();
                        }
                    }
                }
                else if (eventArg.Type == Elnero.Playback.Client.Shared.Enumerations.FaceTriggerType.EmergencyMode && !eventArg.IsActive)
                {
                    Logger.Info("Stopping emergency popup");

                    var isTransitionInProgress = IsTransitionInProgress;
                    foreach (var zone in _zones)
                    {
                        var zoneLayout = zoneLayouts.First(z => z.ZoneID == zone.Key);

                        // Leaving emergency mode mirrors the entry case. Zones that have alternate
                        // bounds go back to their layout bounds, and hidden zones are deactivated.
                        if (zoneLayout.AlternateBounds.HasValue &&
                            !zoneLayout.IsHiddenZone &&
                            !isTransitionInProgress &&
                            DoesZoneNeedToResize(zone, zoneLayout.Bounds))
                        {
                            if (eventArg.EnableTransitionForAlternateDimensions == 1)
                            {
                                ResizeTransition(zone, zoneLayout.Bounds, eventArg.TransitionDuration);
                            }
                            else
                            {
                                zone.Value.ChangeSize(zoneLayout.Bounds, false, true);
                            }
                        }
                        else if (zoneLayout.IsHiddenZone)
                        {
                            zone.Value.DeactivateHiddenZone();
                        }
                    }
                }
                else
                {
                    // Any other combination, such as an unknown trigger type, is only logged.
                    Logger.WarnFormat("Unknown face trigger detected for face {0}, isActive {1}, type {2}", eventArg.FaceID, eventArg.IsActive, eventArg.Type);
                }
            });

        }

        private void HandleZoneEnteringFullScreen(IZone sender, EventArgs e)
        {
            foreach (var zone in _zones)
            {
                if (zone.Key != sender.ZoneID)
                {
                    zone.Value.ExternalPause();
                }
            }
        }

        private void HandleZoneExitingFullScreen(IZone sender, EventArgs e)
        {
            foreach (var zone in _zones)
            {
                if (zone.Key != sender.ZoneID)
                {
                    zone.Value.ExternalResume();
                }
            }
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // The presenter is disposed only when the control is disposed explicitly.
                _presenter?.Dispose(true);
            }

            base.Dispose(disposing);
        }
        #endregion public methods


        #region private methods
        private void InitializeComponent()
        {
            SuspendLayout();
            ResumeLayout();
        }

        /// <summary>
        /// Animates one zone from its current size to the target's size over transitionDuration
        /// milliseconds. The position jumps to the target's top-left on the first tick, and only
        /// width and height change gradually.
        /// </summary>
        private void ResizeTransition(KeyValuePair<Guid, IZone> zone, Rectangle LayoutZone, int transitionDuration)
        {
            IsTransitionInProgress = true;
            var initialWidth = zone.Value.Width;
            var initialHeight = zone.Value.Height;

            var coefficientHeight = LayoutZone.Height - initialHeight;
            var coefficientWidth = LayoutZone.Width - initialWidth;
            var adjustedTransitionDurationMs = transitionDuration;

            DateTime resizeStart = DateTime.Now;
            // This is a WinForms timer, so each tick runs on the thread that owns the message
            // loop, like the other control changes.
            var timer = new Timer();
            timer.Tick += (o, i) =>
            {
                try
                {
                    var timeSinceFadeStart = (DateTime.Now - resizeStart).TotalMilliseconds;
                    // Example: going from 400x300 to 800x600 over 1000 ms, at 500 ms the fraction
                    // is 0.5, which gives 600x450. A duration of 0 jumps straight to the target
                    // size.
                    var percentage = adjustedTransitionDurationMs == 0
                                         ? 1
                                         : timeSinceFadeStart / adjustedTransitionDurationMs;
                    // The fraction is capped at 1, so the last tick lands exactly on the target
                    // size and the stop check below matches.
                    if (percentage >= 1)
                    {
                        percentage = 1;
                    }

                    var newHeight = (int)(((coefficientHeight * percentage) + initialHeight));
                    var newWidth = (int)(((coefficientWidth * percentage) + initialWidth));
                    var newBounds = new Rectangle(
                        LayoutZone.Left,
                        LayoutZone.Top,
                        newWidth,
                        newHeight);
                    zone.Value.ChangeSize(newBounds, false, true);

                    if (percentage == 1)
                    {
                        timer.Enabled = false;
                        timer.Dispose();
                        // Clearing the flag lets the next emergency trigger resize zones again.
                        IsTransitionInProgress = false;
                    }
                }
                catch (ObjectDisposedException)
                {
                    timer.Enabled = false;
                    timer.Dispose();
                    IsTransitionInProgress = false;
                }
            };

            timer.Interval = 8;
            timer.Enabled = true;
        }

        /// <summary>
        /// Compares size only, so a zone with the right size but a different position counts as not
        /// needing a resize; a null target gives false.
        /// </summary>
        private static bool DoesZoneNeedToResize(KeyValuePair<Guid, IZone> zone, Rectangle? expectedBounds)
        {
            return expectedBounds == null ? false : (zone.Value.Height != expectedBounds.Value.Height) || (zone.Value.Width != expectedBounds.Value.Width);
        }
        #endregion private methods
    }
}
