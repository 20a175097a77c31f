/*
 * One configured ad server: a name, URLs for ad requests and creative pre-caching, an API key and
 * an integer Priority.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public class AdServerConfiguration
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string AdRequestUrl { get; set; }

        [DataMember]
        public string CreativePreCachingUrl { get; set; }

        [DataMember]
        public string ApiKey { get; set; }

        [DataMember]
        public int Priority { get; set; }
    }
}
