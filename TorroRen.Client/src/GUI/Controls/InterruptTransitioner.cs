/*
 * Fades a separate interrupt form in over regular content and back out. WinForms timers tick every
 * 33 ms and set the form's opacity from elapsed wall-clock time. Starting either fade disposes the
 * other fade's timer, so the opposite fade stops changing opacity. The same form also hosts the
 * media elements built for the interrupt, and callers remove them again through this class.
 */
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.GUI.Views;
using TorroRen.GUI.Utilities;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

namespace TorroRen.GUI.Controls
{
    public class InterruptTransitioner : IInterruptTransitioner, IMediaElementContainable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly NotVisibleInAltTabForm _interruptElementForm;
        private readonly int _transitionDurationMs;
        /// <summary>
        /// Maps a client point to screen coordinates; used only to position the interrupt form.
        /// </summary>
        private Func<Point, Point> PointToScreen;

        public InterruptTransitioner(NotVisibleInAltTabForm interruptElementForm, Func<Point, Point> pointToScreen, int transitionDurationMs)
        {
            _transitionDurationMs = transitionDurationMs;
            _interruptElementForm = interruptElementForm;
            PointToScreen = pointToScreen;
        }

        private Timer _timerToTransitionToInterrupt;
        private Timer _timerToTransitionBackToRegularContent;
        
        public void PerformTransitionToInterrupt(bool areTransitionDisabled)
        {
            // A duration of 0 makes the first tick jump straight to the end opacity.
            var adjustedTransitionDurationMs = _transitionDurationMs;
            if (areTransitionDisabled)
            {
                adjustedTransitionDurationMs = 0;
            }

            // Opacity depends on elapsed time, not tick count, so delayed ticks still finish on
            // schedule.
            var fadeStart = DateTime.Now;
            // Stops a running fade-out so it cannot lower opacity while this fade-in raises it.
            _timerToTransitionBackToRegularContent?.Dispose();
            _timerToTransitionBackToRegularContent = null;
            _timerToTransitionToInterrupt = new Timer();
            _timerToTransitionToInterrupt.Tick += (o, i) =>
            {
                try
                {                    
                    var now = DateTime.Now;
                    var elapsedMs = (now - fadeStart).TotalMilliseconds;
                    // Example: a 500 ms duration and 250 ms elapsed give 0.5. A duration of 0
                    // gives 1 on the first tick.
                    var opacity = adjustedTransitionDurationMs == 0 ? 1 : elapsedMs / adjustedTransitionDurationMs;
                    _interruptElementForm.Opacity = opacity;

                    // Raised above other windows only once it is at least 10% visible. This call
                    // repeats on every later tick.
                    if (opacity >= .1) _interruptElementForm.BringToFront();

                    // Elapsed time usually overshoots the duration, so opacity is clamped to
                    // exactly 1 and the timer stops itself.
                    if (opacity >= 1)
                    {
                        _interruptElementForm.Opacity = 1;
                        _timerToTransitionToInterrupt.Enabled = false;
                        _timerToTransitionToInterrupt.Dispose();
                    }
                }
                catch (ObjectDisposedException)
                { 
                    // The form was disposed mid-fade; stop ticking so the handler does not throw
                    // again.
                    _timerToTransitionToInterrupt.Enabled = false;
                    _timerToTransitionToInterrupt.Dispose();
                }
            };

            // Only an animated fade starts from invisible. With no duration, the form keeps its
            // current opacity until the first tick.
            if (adjustedTransitionDurationMs != 0) _interruptElementForm.Opacity = 0;

            // 33 ms gives roughly 30 opacity updates per second.
            _timerToTransitionToInterrupt.Interval = 33;
            _timerToTransitionToInterrupt.Enabled = true;
            Logger.Debug("Transitioned fully");

        }
        
        /// <summary>
        /// stopInterruptMediaElement receives false once the form is fully transparent. It is not
        /// invoked if the form was disposed during the fade.
        /// </summary>
        public void PerformTransitionBackToRegularContent(bool areTransitionDisabled, Action<bool> stopInterruptMediaElement)
        {
            if (_interruptElementForm == null)
            {
                return;
            }

            Logger.Debug("Transitioning back to content");

            // Always fades from fully opaque, so a fade-in still in progress jumps to 1 first.
            _interruptElementForm.Opacity = 1;

            var adjustedTransitionDurationMs = _transitionDurationMs;
            if (areTransitionDisabled)
            {
                adjustedTransitionDurationMs = 0;
            }

            var fadeStart = DateTime.Now;
            // Stops a running fade-in so it cannot raise opacity while this fade-out lowers it.
            _timerToTransitionToInterrupt?.Dispose();
            _timerToTransitionToInterrupt = null;
            _timerToTransitionBackToRegularContent = new Timer();
            _timerToTransitionBackToRegularContent.Tick += (o, i) =>
            {
                try
                {
                    var now = DateTime.Now;
                    var elapsedMs = (now - fadeStart).TotalMilliseconds;
                    // Example: a 500 ms duration and 100 ms elapsed give 1 − 0.2 = 0.8. A duration
                    // of 0 gives 0 on the first tick.
                    var opacity = 1 - (adjustedTransitionDurationMs == 0 ? 1 : elapsedMs / adjustedTransitionDurationMs);
                    _interruptElementForm.Opacity = opacity;

                    if (opacity <= 0)
                    {
                        _interruptElementForm.Opacity = 0;
                        _timerToTransitionBackToRegularContent.Enabled = false;
                        _timerToTransitionBackToRegularContent.Dispose();

                        // Runs only after the form is fully hidden, so the interrupt element stops
                        // out of sight.
                        stopInterruptMediaElement?.Invoke(false);
                    }
                }
                catch (ObjectDisposedException)
                {
                    _timerToTransitionBackToRegularContent.Enabled = false;
                    _timerToTransitionBackToRegularContent.Dispose();
                }
            };

            _timerToTransitionBackToRegularContent.Interval = 33;
            _timerToTransitionBackToRegularContent.Enabled = true;
            Logger.Debug("Transitioned fully");
        }

        public void SkipTransition()
        {
            // Shows the form at once without stopping any running fade timer.
            _interruptElementForm.Opacity = 1;
            _interruptElementForm.BringToFront();
        }

        /// <summary>
        /// The interrupt form, not the zone's own container, hosts the element; the size comes from
        /// the zone's current width and height.
        /// </summary>
        public IMediaElement InitialiseInterruptMediaElementForTransitions(IZone zone, TorroRen.Library.MediaType type)
        {
            return MediaElementFactory.GetInitializedMediaElement(new MediaElementFactory.MediaElementInitializationInfo
            {
                MediaType = type,
                Zone = zone,
                MediaElementContainer = _interruptElementForm,
                MediaElementSize = new Size(zone.Width,zone.Height),
                TransitionDurationMs = _transitionDurationMs
            });
        }

        public void DisposeInterruptMediaElementsForTransition(IMediaElement me)
        {
            try
            {
                // Only detaches the element from the form; the element itself is not disposed
                // here. A non-Control argument throws InvalidCastException, which the catch below
                // logs.
                _interruptElementForm.Controls.Remove((Control)me);
            }
            catch (Exception e)
            {    
                // A failure while logging is swallowed as well, so this method does not throw.
                try
                {
                    Logger?.Error(e);
                }
                catch (Exception)
                {
                    
                }
            }
        }
        
        public void Dispose()
        {
            _interruptElementForm?.Dispose();
        }

        public void CenterInterruptFormInZone()
        {
            // Places the form's top-left corner at the screen point the delegate maps (0,0) to.
            _interruptElementForm.Location = PointToScreen(Point.Empty);
        }

        /// <summary>
        /// Media elements created with this transitioner as their container are added to this
        /// collection, which is the interrupt form's own.
        /// </summary>
        public Control.ControlCollection ControlGroup => _interruptElementForm.Controls;
    }
}
