/*
 * Base for monitors that test each published player log line against one regex and, on a match,
 * publish their own event with a payload the subclass builds from the line and the match.
 */
using System.Text.RegularExpressions;
using Elnero.Splash.Player.Watchdog.Events;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public abstract class PlayerLogLineLoggedBasedMonitor<TEvent, TPayload> : IMonitor
        where TEvent : Event<TPayload>, new()
    {
        private readonly Regex _regex;

        protected PlayerLogLineLoggedBasedMonitor(Regex regex)
        {
            _regex = regex;
        }

        public void Start()
        {
            EventAggregator.GetEvent<PlayerLogLineLogged>().Subscribe(OnEvent);
        }

        private void OnEvent(PlayerLogLineLogged.Payload payload)
        {
            // The regex runs on Line, which is the text after the timestamp when one was parsed,
            // not on RawLine.
            var match = _regex.Match(payload.Line);
            if (match.Success)
            {
                EventAggregator.GetEvent<TEvent>().Publish(GetPayload(payload, match));
            }
        }

        protected abstract TPayload GetPayload(PlayerLogLineLogged.Payload line, Match match);
    }
}
