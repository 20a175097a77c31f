using System;

namespace Elnero.Playback.Client.Shared.Enumerations {
    /// <summary>
    /// Progress of a playing execution. The media timer raises Started, EverySecond, the quartiles and
    /// Designed (with SignalQueueUpForNext); the other names are the same values as the GUI, design
    /// events and add-ins call them.
    /// </summary>
    [Flags]
    public enum ExecutionProgress {
        None = 0,
        Before = 1,
        Started = 2,
        EverySecond = 4,
        FirstQuartile = 8,
        Midpoint = 16,
        ThirdQuartile = 32,
        Designed = 64,
        SignalQueueUpForNext = 128,

        ReadyToPlay = Started,
        DesignStartPlaying = Started,
        Playing = EverySecond,
        ReachedMiddle = FirstQuartile,
        ReachedMiddleA = Midpoint,
        ReachedMiddleB = ThirdQuartile,
        Complete = Designed,
        Finished = Designed,
        DesignEndPlaying = Designed
    }
}
