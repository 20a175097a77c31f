/*
 * Answer to a candidate-creative request, giving the ad server host name, a list of
 * CandidateCreativeDTO and a long processing time. Each candidate has a media URL and optional
 * forward-and-store settings, the same type the ad contracts use.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    public class AdProviderCandidateCreativeResponse : BasePlayerResponse
    {
        [DataMember]
        public string AdServerHostName { get; set; }

        [DataMember]
        public List<CandidateCreativeDTO> CandidateCreatives { get; set; }

        [DataMember]
        public long TimeCallProcessed { get; set; }
    }

    [DataContract]
    public class CandidateCreativeDTO
    {
        [DataMember]
        public string MediaUrl { get; set; }

        #region Custom

        [DataMember]
        public ForwardAndStoreAttributesDTO ForwardAndStore { get; set; }

        #endregion
    }
}
