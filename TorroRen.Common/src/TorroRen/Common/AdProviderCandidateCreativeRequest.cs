/*
 * Player request for candidate creatives, addressed by an AdServerDTO and a zone context.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    public class AdProviderCandidateCreativeRequest : BasePlayerRequest
    {
        [DataMember]
        public AdServerDTO AdServer { get; set; }

        [DataMember]
        public ZoneContextDTO Context { get; set; }

        [DataMember]
        public IDictionary<string, string> Headers { get; set; }

        /// <summary>
        /// Matches TimeCallProcessed in AdProviderCandidateCreativeResponse by name and type.
        /// </summary>
        [DataMember]
        public long LastTimeCallProcessed { get; set; }
    }
}
