/*
 * Request naming an ad server endpoint plus a preferred width and height; both sizes are plain
 * ints, so unset means 0.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public class AdServerCandidateCreativesRequest : BasePlayerRequest
    {
        [DataMember]
        public string EndpointUrl { get; set; }

        [DataMember]
        public int PreferredWidth { get; set; }

        [DataMember]
        public int PreferredHeight { get; set; }
    }
}
