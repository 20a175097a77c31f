/*
 * Pairs a tracking event type with the URL tied to it.
 */
using Elnero.Playback.Client.Shared.Programmatic.Enumerations;

namespace Elnero.Playback.Client.Shared.Programmatic.Models
{
    public class TrackingEvent
    {
        public TrackingEventType Type { get; set; }
        public string Url { get; set; }
    }
}
