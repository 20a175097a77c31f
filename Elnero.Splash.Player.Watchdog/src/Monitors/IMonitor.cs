/*
 * Contract for watchdog monitors, each started through a single Start call.
 */
namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public interface IMonitor
    {
        void Start();
    }
}
