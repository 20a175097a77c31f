/*
 * Pairs a sequence of candidate creatives with an epoch value in UTC for when the last call was
 * processed. The constructor only stores both values.
 */
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;

namespace Elnero.Playback.Client.Shared.Programmatic.Interfaces
{
    public struct CreativesAndTimestamp
    {
        public IEnumerable<CandidateCreative> Creatives;
        public long LastCallProcessedAtEpochUtc;

        public CreativesAndTimestamp(IEnumerable<CandidateCreative> creatives, long lastCallProcessedAtEpochUtc)
        {
            Creatives = creatives;
            LastCallProcessedAtEpochUtc = lastCallProcessedAtEpochUtc;
        }
    }
}
