/*
 * Event published when no playout was seen within the timeout; LastPlayout holds the last played
 * time.
 */
using System;

namespace Elnero.Splash.Player.Watchdog.Events
{
    public class PlayoutFrozen : Event<PlayoutFrozen.Payload>
    {
        public class Payload : EventPayload
        {
            public DateTime LastPlayout { get; set; }
        }
    }
}
