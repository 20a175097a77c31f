/*
 * Kills the player by calling Player.Kill whenever either freeze event arrives; both overloads
 * ignore their payload, so a playout freeze and a complete player freeze are handled alike.
 */
using Elnero.Splash.Player.Watchdog.Events;
using Elnero.Splash.Player.Watchdog.Monitors;

namespace Elnero.Splash.Player.Watchdog.Actions
{
    public class KillPlayerAction : EventMonitor<CompletePlayerFreezeDetected, CompletePlayerFreezeDetected.Payload,
        PlayoutFrozen, PlayoutFrozen.Payload>
    {
        protected override void OnEvent(PlayoutFrozen.Payload payload)
        {
            Player.Kill();
        }

        protected override void OnEvent(CompletePlayerFreezeDetected.Payload payload)
        {
            Player.Kill();
        }
    }
}
