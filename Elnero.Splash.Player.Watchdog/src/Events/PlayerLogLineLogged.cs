/*
 * Event for one line written to the player log, carried in both Line and RawLine forms.
 */
namespace Elnero.Splash.Player.Watchdog.Events
{
    public class PlayerLogLineLogged : Event<PlayerLogLineLogged.Payload>
    {
        public class Payload : EventPayload
        {
            public string Line { get; set; }
            public string RawLine { get; set; }
        }
    }
}
