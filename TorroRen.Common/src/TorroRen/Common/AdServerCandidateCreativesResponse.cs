/*
 * Response echoing the endpoint URL, with the candidate creatives carried as one string rather
 * than a list.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public sealed class AdServerCandidateCreativesResponse : BasePlayerResponse
    {
        [DataMember]
        public string EndpointUrl { get; set; }

        [DataMember]
        public string CandidateCreatives { get; set; }
        
    }
}
