/*
 * Exposes a Stopwatch through IStopwatch so callers can depend on the interface. Each explicit
 * member forwards to the base Stopwatch, so the class still behaves as a plain Stopwatch.
 */
using System;
using System.Diagnostics;

namespace Elnero.Playback.Client.Shared.Interfaces {
    public class StopWatchWrapper : Stopwatch, IStopwatch {
        void IStopwatch.Stop()
        {
            base.Stop();
        }

        bool IStopwatch.IsRunning {
            get {
                return base.IsRunning;
            }
        }

        TimeSpan IStopwatch.Elapsed {
            get {
                return base.Elapsed;
            }
        }

        void IStopwatch.Reset()
        {
            base.Reset();
        }

        void IStopwatch.Start()
        {
            base.Start();
        }
    }
}
