/*
 * Returns the list of AdDTO for an ad request, along with the inherited response fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    public class AdProviderAdResponse : BasePlayerResponse
    {
        [DataMember]
        public List<AdDTO> Ads { get; set; }
    }
}
