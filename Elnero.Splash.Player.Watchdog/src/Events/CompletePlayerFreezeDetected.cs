/*
 * Event reporting a complete player freeze, with the last time the player was known to work.
 */
using System;

namespace Elnero.Splash.Player.Watchdog.Events
{
    public class CompletePlayerFreezeDetected : Event<CompletePlayerFreezeDetected.Payload>
    {
        public class Payload : EventPayload
        {
            public DateTime LastKnownWorkingTime { get; set; }
        }
    }
}
