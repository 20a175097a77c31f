using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.Programmatic.Interfaces;
using Elnero.Playback.Client.Shared.Programmatic.Models;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.GenericVast
{
    public partial class AdProvider
    {
        /// <summary>
        /// A generic VAST server has no list of candidate creatives to cache ahead: nothing is returned.
        /// Providers that have one (Hivestack) override this.
        /// </summary>
        public virtual CreativesAndTimestamp SendCandidateCreativeRequest(ZoneContext context, IDictionary<string, string> headers, long lastCallProcessedAtEpochUtc)
        {
            return new CreativesAndTimestamp(Enumerable.Empty<CandidateCreative>(), lastCallProcessedAtEpochUtc);
        }
    }
}
