using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Response carrying a single Version data member declared with serialization order 0.
    /// </summary>
    [DataContract]
    public sealed class UpdateResponse : BasePlayerResponse
    {
        [DataMember(Order = 0)]
        public Version Version { get; set; }
    }
}
