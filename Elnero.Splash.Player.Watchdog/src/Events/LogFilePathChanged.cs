/*
 * Event reporting a log file path change, with both the old and the new path.
 */
namespace Elnero.Splash.Player.Watchdog.Events
{
    public class LogFilePathChanged : Event<LogFilePathChanged.Payload>
    {
        public class Payload : EventPayload
        {
            public string OldPath { get; set; }
            public string NewPath { get; set; }
        }
    }
}
