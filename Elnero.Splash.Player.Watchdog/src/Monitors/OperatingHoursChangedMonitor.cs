/*
 * Turns a player log line announcing its operating times into an OperatingHoursChanged payload,
 * keeping both the bracketed text and its parsed form, stamped with the log line's own time.
 */
using System.Text.RegularExpressions;
using Elnero.Splash.Player.Watchdog.Events;
using Elnero.Splash.Player.Watchdog.Helpers;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public class OperatingHoursChangedMonitor : PlayerLogLineLoggedBasedMonitor<OperatingHoursChanged, OperatingHoursChanged.Payload>
    {
        /// <summary>
        /// Because .* is greedy, the times group runs from the first '[' after the prefix to the
        /// last ']' on the line, and the brackets stay in the captured text.
        /// </summary>
        private static readonly Regex Regex = new Regex(@".*Player\.Core\.Services\.OperatingHours\.OperatingTimesService\s+-\s+Operating\s+Times:\s*(?<times>\[.*\])",
            RegexOptions.Compiled);

        public OperatingHoursChangedMonitor() : base(Regex)
        {
        }

        protected override OperatingHoursChanged.Payload GetPayload(PlayerLogLineLogged.Payload line, Match match)
        {
            var times = match.Groups["times"].Value;
            return new OperatingHoursChanged.Payload
            {
                Timestamp = line.Timestamp,
                OperatingTimesString = times,
                OperatingTimes = OperatingHoursHelper.ParseOperationgTimes(times)
            };
        }
    }
}
