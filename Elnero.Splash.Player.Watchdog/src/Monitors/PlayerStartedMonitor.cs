/*
 * Publishes a PlayerStarted event for the log line that reports the running version, taking the
 * version from the bracketed text.
 */
using System.Text.RegularExpressions;
using Elnero.Splash.Player.Watchdog.Events;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public class PlayerStartedMonitor : PlayerLogLineLoggedBasedMonitor<PlayerStarted, PlayerStarted.Payload>
    {
        /// <summary>
        /// The greedy .+ runs to the last ] on the line, so any later bracketed text ends up inside
        /// the version.
        /// </summary>
        private static readonly Regex Regex = new Regex(@".*Running\s+TorroRen\s*\[(?<version>.+)\]",
            RegexOptions.Compiled);

        public PlayerStartedMonitor() : base(Regex)
        {
        }

        protected override PlayerStarted.Payload GetPayload(PlayerLogLineLogged.Payload line, Match match)
        {
            var version = match.Groups["version"].Value;
            return new PlayerStarted.Payload
            {
                Timestamp = line.Timestamp,
                Version = version
            };
        }
    }
}
