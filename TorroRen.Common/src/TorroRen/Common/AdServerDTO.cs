/*
 * Identifies an ad server by name, URL and API key inside ad provider requests.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public class AdServerDTO
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public string ApiKey { get; set; }
    }
}
