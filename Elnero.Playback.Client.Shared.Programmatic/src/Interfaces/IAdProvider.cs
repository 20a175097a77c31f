/*
 * Contract for ad sources: fetch ads for a playback context, or fetch candidate creatives for a
 * zone since the last processed call's UTC epoch time.
 */
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;

namespace Elnero.Playback.Client.Shared.Programmatic.Interfaces
{
    public interface IAdProvider
    {
        IEnumerable<Ad> SendAdRequest(PlaybackContext context, IDictionary<string, string> headers);
        CreativesAndTimestamp SendCandidateCreativeRequest(ZoneContext context, IDictionary<string, string> headers, long lastCallProcessedAtEpochUtc);
    }
}
