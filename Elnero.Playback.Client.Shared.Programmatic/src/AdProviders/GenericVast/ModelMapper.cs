/*
 * Converts a VAST tracking event value from the parsed VAST XML model into the player's own
 * TrackingEventType, so providers that build Ad objects from VAST responses store tracking events
 * in one shared form.
 */
using Elnero.Playback.Client.Shared.Programmatic.Enumerations;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Models;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.GenericVast
{
    public static class ModelMapper
    {
        public static TrackingEventType ConvertFrom(TrackingEvents_typeTrackingEvent eventType)
        {
            switch (eventType)
            {
                case TrackingEvents_typeTrackingEvent.start:
                    return TrackingEventType.Start;
                case TrackingEvents_typeTrackingEvent.creativeView:
                    return TrackingEventType.CreativeView;
                case TrackingEvents_typeTrackingEvent.firstQuartile:
                    return TrackingEventType.FirstQuartile;
                case TrackingEvents_typeTrackingEvent.midpoint:
                    return TrackingEventType.Midpoint;
                case TrackingEvents_typeTrackingEvent.thirdQuartile:
                    return TrackingEventType.ThirdQuartile;
                case TrackingEvents_typeTrackingEvent.complete:
                    return TrackingEventType.Complete;
                // Every other event value maps to Unknown instead of throwing, so events with no
                // counterpart here still pass through with their URL.
                default:
                    return TrackingEventType.Unknown;
            }
        }
    }
}
