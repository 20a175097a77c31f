using TorroRen.Common;
using System;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.Common
{
    /// <summary>
    /// Has the same members as TorroRen.Common.UpdateRequest except Platform and ProcessType.
    /// Both types share a name, so qualify them when both namespaces are in scope.
    /// </summary>
    [DataContract]
    public sealed class UpdateRequest : BasePlayerRequest
    {
        [DataMember]
        public Version SoftwareVersion { get; set; }

        [DataMember]
        public int HDCapacity { get; set; }

        [DataMember]
        public int RAMQuantity { get; set; }

        [DataMember]
        public string RAMType { get; set; }

        [DataMember]
        public string CPUType { get; set; }

        [DataMember]
        public int CPUSpeed { get; set; }

        [DataMember]
        public string OS { get; set; }

        [DataMember]
        public string OSVersion { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string NetworkName { get; set; }

        [DataMember]
        public string IPAddress { get; set; }

        [DataMember]
        public string MACAddress { get; set; }

        [DataMember]
        public string HardwareKey { get; set; }
    }
}
