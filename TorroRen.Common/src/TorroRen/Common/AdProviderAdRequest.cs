/*
 * Two player requests to an ad provider that share a playback context and a header dictionary. The
 * first names the ad server through an AdServerDTO, and the generic one gives only a URL.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    public class AdProviderAdRequest : BasePlayerRequest
    {
        [DataMember]
        public AdServerDTO AdServer { get; set; }

        [DataMember]
        public PlaybackContextDTO Context { get; set; }

        [DataMember]
        public IDictionary<string, string> Headers { get; set; }
    }

    public class AdProviderAdGenericRequest : BasePlayerRequest
    {
        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public PlaybackContextDTO Context { get; set; }

        [DataMember]
        public IDictionary<string, string> Headers { get; set; }
    }
}
