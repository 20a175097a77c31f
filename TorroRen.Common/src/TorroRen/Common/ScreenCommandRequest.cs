/*
 * Pairs a request that adds no members with a response that carries per-screen serial command
 * configurations, next to a public boolean field that is still serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    public class ScreenCommandRequest : BasePlayerRequest
    {
    }

    [DataContract]
    public sealed class ScreenCommandResponse : BasePlayerResponse
    {
        /// <summary>
        /// As a public field marked DataMember, it is serialized like the properties.
        /// </summary>
        [DataMember]
        public bool WasProcessed; //deprecated no longer in use. required to support models < 7.31

        [DataMember]
        public List<ScreenRS232CommandConfiguration> Rs232CommandConfigurations { get; set; }
    }
}
