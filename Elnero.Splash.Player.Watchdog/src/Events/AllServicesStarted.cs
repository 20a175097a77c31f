/*
 * Event with only the base payload, which carries just a timestamp.
 */
namespace Elnero.Splash.Player.Watchdog.Events
{
    public class AllServicesStarted : Event<EventPayload>
    {
    }
}
