/*
 * Kinds of playback tracking event an ad can report, plus an Unknown value.
 */
namespace Elnero.Playback.Client.Shared.Programmatic.Enumerations
{
    public enum TrackingEventType
    {
        Unknown,
        Start,
        CreativeView,
        FirstQuartile,
        Midpoint,
        ThirdQuartile,
        Complete
    }
}
