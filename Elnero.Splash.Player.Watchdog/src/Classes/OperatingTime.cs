/*
 * Operating window: start in seconds after midnight, length in seconds, and an optional weekday
 * bit mask.
 */
namespace Elnero.Splash.Player.Watchdog.Classes
{
    public class OperatingTime
    {
        public int StartTimeS { get; set; }
        public int DurationS { get; set; }
        public int? DaysOfWeek { get; set; }
    }
}
