/*
 * Event reporting a played design; PlayoutFrozenMonitor takes PlayedTime as its new last-played
 * time.
 */
using System;

namespace Elnero.Splash.Player.Watchdog.Events
{
    public class DesignPlayed : Event<DesignPlayed.Payload>
    {
        public class Payload : EventPayload
        {
            public DateTime PlayedTime { get; set; }
        }
    }
}
