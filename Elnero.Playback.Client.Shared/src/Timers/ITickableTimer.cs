/*
 * Timer contract with the System.Timers.Timer members listed here, plus a Tick method that callers
 * can invoke directly.
 */
namespace Elnero.Playback.Client.Shared.Timers {
    public interface ITickableTimer : System.IDisposable {
        event System.Timers.ElapsedEventHandler Elapsed;

        double Interval { get; set; }

        bool AutoReset { get; set; }

        bool Enabled { get; set; }

        void Start();

        void Stop();

        void Tick();
    }
}
