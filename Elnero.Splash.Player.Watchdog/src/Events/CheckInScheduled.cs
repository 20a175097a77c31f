/*
 * Event announcing the next scheduled check-in; CheckInScheduledMonitor always fills
 * NextCheckInTime with a UTC value parsed from a player log line.
 */
using System;

namespace Elnero.Splash.Player.Watchdog.Events
{
    public class CheckInScheduled : Event<CheckInScheduled.Payload>
    {
        public class Payload : EventPayload
        {
            private DateTime _nextCheckInTime;

            public DateTime NextCheckInTime
            {
                get { return _nextCheckInTime; }
                set { _nextCheckInTime = value; }
            }
        }
    }
}
