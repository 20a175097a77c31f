/*
 * Event with no data beyond the base payload's timestamp.
 */
namespace Elnero.Splash.Player.Watchdog.Events
{
    public class ClientStarted : Event<EventPayload>
    {
    }
}
