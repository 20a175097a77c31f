using System.Text.RegularExpressions;
using Elnero.Splash.Player.Watchdog.Events;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    /// <summary>
    /// The player saves a play log for every design it plays (not for its default or fallback
    /// content), and logs "Saving playlog" as it does.
    /// </summary>
    public class DesignPlayedMonitor : PlayerLogLineLoggedBasedMonitor<DesignPlayed, DesignPlayed.Payload>
    {
        private static readonly Regex Regex = new Regex(@".*TorroRen\.Library\.LibraryManager\s+-\s+Saving\s+playlog",
            RegexOptions.Compiled);

        public DesignPlayedMonitor() : base(Regex)
        {
        }

        protected override DesignPlayed.Payload GetPayload(PlayerLogLineLogged.Payload line, Match match)
        {
            return new DesignPlayed.Payload
            {
                Timestamp = line.Timestamp,
                PlayedTime = line.Timestamp
            };
        }
    }
}
