namespace TorroRen.Client.Sync
{
    /// <summary>
    /// What the queue thread does with a spot that needs validation before play when little time is
    /// left: queue it anyway, replay the previous spot, or play the fallback spot. The validator
    /// names the last two PlayPrevious and DisregardNextAndDoNotFallback.
    /// </summary>
    public enum FallbackDecision
    {
        DoNotFallback,
        PlayPreviousSpot,
        PlayFallback,

        PlayPrevious = PlayPreviousSpot,
        DisregardNextAndDoNotFallback = PlayFallback
    }
}
