using System.Text.RegularExpressions;
using Elnero.Splash.Player.Watchdog.Events;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public class ClientStartedMonitor : PlayerLogLineLoggedBasedMonitor<ClientStarted, EventPayload>
    {
        private static readonly Regex Regex = new Regex(@".*TorroRen\.ServiceStack\.Client\s+-\s+\[.*\]\s+client\s+started",
            RegexOptions.Compiled);

        public ClientStartedMonitor() : base(Regex)
        {
        }

        protected override EventPayload GetPayload(PlayerLogLineLogged.Payload line, Match match)
        {
            return new EventPayload { Timestamp = line.Timestamp };
        }
    }
}
