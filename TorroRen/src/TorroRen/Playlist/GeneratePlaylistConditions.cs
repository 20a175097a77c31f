using System;

namespace TorroRen.Playlist
{
    /// <summary>
    /// When the zone must generate its next loop.
    /// </summary>
    public static class GeneratePlaylistConditions
    {
        /// <summary>
        /// True when the last queued spot is due before the threshold (now plus the largest
        /// pre-emption), so the playlist must be extended.
        /// </summary>
        public static bool IsBelowThreshold(DateTime lastSpotEstimatedDisplayDateTime, DateTime threshold)
        {
            return lastSpotEstimatedDisplayDateTime < threshold;
        }
    }
}
