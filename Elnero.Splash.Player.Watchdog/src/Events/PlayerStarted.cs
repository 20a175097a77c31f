/*
 * Event reporting that the player started, with the version text read from its log.
 */
namespace Elnero.Splash.Player.Watchdog.Events
{
    public class PlayerStarted : Event<PlayerStarted.Payload>
    {
        public class Payload : EventPayload
        {
            public string Version { get; set; }
        }
    }
}
