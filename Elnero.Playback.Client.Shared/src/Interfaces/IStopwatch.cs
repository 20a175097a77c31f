/*
 * A timer that can be started, stopped and reset, with readable Elapsed time.
 */
using System;

namespace Elnero.Playback.Client.Shared.Interfaces {
    public interface IStopwatch {
        bool IsRunning { get; }

        TimeSpan Elapsed { get; }

        void Start();

        void Stop();

        void Reset();
    }
}
