/*
 * A System.Timers.Timer that can also be fired on demand. The timer's own Elapsed is routed
 * through one private handler, which raises this class's Elapsed event and then signals an
 * AutoResetEvent. Tick runs that handler on a fresh thread and waits for the signal.
 */
namespace Elnero.Playback.Client.Shared.Timers {
    public class TickableTimer : System.Timers.Timer, ITickableTimer, System.IDisposable {
        /// <summary>
        /// Hides the base event. Subscribers attach here and are raised by TickableTimer_Elapsed
        /// for both timer and manual ticks.
        /// </summary>
        public event System.Timers.ElapsedEventHandler Elapsed;

        /// <summary>
        /// Default interval of 100 milliseconds.
        /// </summary>
        public TickableTimer() : this(100d)
        {
        }

        /// <summary>
        /// Starts unsignalled, so Tick's WaitOne blocks until a handler run sets it.
        /// </summary>
        private readonly System.Threading.AutoResetEvent _autoResetEvent = new System.Threading.AutoResetEvent(false);

        public TickableTimer(double interval) : base(interval)
        {
            base.Elapsed += this.TickableTimer_Elapsed;
        }

        /// <summary>
        /// Runs the handler on a new thread and blocks until it has run.
        /// Subscribers get a null ElapsedEventArgs on a manual tick.
        /// </summary>
        public void Tick()
        {
            // The lambda matches ParameterizedThreadStart, and Start() passes null as its unused
            // argument.
            global::System.Threading.Thread thread = new global::System.Threading.Thread((object sender) => {
                this.TickableTimer_Elapsed(this, null);
            });

            thread.Start();

            this._autoResetEvent.WaitOne();
        }

        private void TickableTimer_Elapsed(object sender, global::System.Timers.ElapsedEventArgs e)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot cause
            // a NullReferenceException.
            System.Timers.ElapsedEventHandler elapsed = this.Elapsed;

            if (elapsed != null) {
                elapsed(sender, e);
            }

            // Signalled once subscribers have run, so a waiting Tick() returns after its handler.
            this._autoResetEvent.Set();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                this._autoResetEvent?.Close();
            }

            base.Dispose(disposing);
        }

        double ITickableTimer.Interval {
            get {
                return base.Interval;
            }

            set {
                base.Interval = value;
            }
        }

        bool ITickableTimer.AutoReset {
            get {
                return base.AutoReset;
            }

            set {
                base.AutoReset = value;
            }
        }

        bool ITickableTimer.Enabled {
            get {
                return base.Enabled;
            }

            set {
                base.Enabled = value;
            }
        }

        void ITickableTimer.Stop()
        {
            base.Stop();
        }

        void ITickableTimer.Start()
        {
            base.Start();
        }
    }
}
