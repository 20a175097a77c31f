using System.Text.RegularExpressions;
using Elnero.Splash.Player.Watchdog.Events;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public class AllServicesStartedMonitor : PlayerLogLineLoggedBasedMonitor<AllServicesStarted, EventPayload>
    {
        private static readonly Regex Regex = new Regex(@".*TorroRen\.ServiceStack\.ServiceManager\s+-\s+All\s+services\s+are\s+started",
            RegexOptions.Compiled);

        public AllServicesStartedMonitor() : base(Regex)
        {
        }

        protected override EventPayload GetPayload(PlayerLogLineLogged.Payload line, Match match)
        {
            return new EventPayload { Timestamp = line.Timestamp };
        }
    }
}
