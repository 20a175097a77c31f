/*
 * Public booking kinds; Unknown comes first, so it is the default value.
 */
namespace Elnero.Playback.LoopGenerator.Enumerations
{
    public enum ContentBookingType
    {
        Unknown,
        Advertising,
        Editorial,
        Filler,
        Programmatic
    }
}
