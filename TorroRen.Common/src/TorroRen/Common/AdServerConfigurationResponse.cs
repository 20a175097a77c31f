/*
 * Returns the AdServerConfiguration entries; the list is null when never assigned.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace TorroRen.Common
{
    [DataContract]
    public sealed class AdServerConfigurationResponse : BasePlayerResponse
    {
        [DataMember]
        public List<AdServerConfiguration> AdServerConfigurations { get; set; }
    }
}
