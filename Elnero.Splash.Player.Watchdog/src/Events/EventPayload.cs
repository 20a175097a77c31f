/*
 * Base payload for all events, carrying a timestamp that each publisher sets.
 */
using System;

namespace Elnero.Splash.Player.Watchdog.Events
{
    public class EventPayload
    {
        public DateTime Timestamp { get; set; }
    }
}
