/*
 * Turns log lines that announce the next check-in, in either of two forms, into CheckInScheduled
 * events with a UTC time.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Elnero.Splash.Player.Watchdog.Events;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public class CheckInScheduledMonitor : PlayerLogLineLoggedBasedMonitor<CheckInScheduled, CheckInScheduled.Payload>
    {
        /// <summary>
        /// IgnorePatternWhitespace drops the line break and the indentation between the two
        /// alternatives from the pattern, which is why every literal space is written as \s+.
        /// </summary>
        private static readonly Regex Regex = new Regex(@"(.*TorroRen\.Network\.NetworkService\s+-\s+Next\s+check\s+in\s+scheduled\s+\(UTC\s+\[(?<universalTime>.+)\]\).*)
                    |(.*Pending\s+job\s+\[NetworkServiceCheckIn\]\s+due\s+at\s+\[(?<time>.+)\].*)", RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

        public CheckInScheduledMonitor() : base(Regex)
        {
        }

        protected override CheckInScheduled.Payload GetPayload(PlayerLogLineLogged.Payload line, Match match)
        {
            // The universalTime form is parsed with the invariant culture and is taken as UTC when
            // it has no zone. The time form uses the current culture, is taken as local when it
            // has no offset, and is then converted to UTC.
            var nextCheckInTime = match.Groups["universalTime"].Success
                ? DateTime.Parse(match.Groups["universalTime"].Value, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal)
                        .ToUniversalTime()
                : DateTimeOffset.Parse(match.Groups["time"].Value, CultureInfo.CurrentCulture).UtcDateTime;

            return new CheckInScheduled.Payload
            {
                Timestamp = line.Timestamp,
                NextCheckInTime = nextCheckInTime
            };
        }
    }
}
