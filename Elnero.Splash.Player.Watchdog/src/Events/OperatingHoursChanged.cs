/*
 * Event carrying changed operating hours both as the raw string and as parsed windows;
 * PlayoutFrozenMonitor replaces its whole window list with OperatingTimes.
 */
using Elnero.Splash.Player.Watchdog.Classes;
using System.Collections.Generic;

namespace Elnero.Splash.Player.Watchdog.Events
{
    public class OperatingHoursChanged : Event<OperatingHoursChanged.Payload>
    {
        public class Payload : EventPayload
        {
            public string OperatingTimesString { get; set; }
            public IList<OperatingTime> OperatingTimes { get; set; }
        }
    }
}
