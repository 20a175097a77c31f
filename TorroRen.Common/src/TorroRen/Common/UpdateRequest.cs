using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Reports the player's software version and hardware. Unlike the Elnero.Splash.Player.Common
    /// type of the same name, it also sends Platform and ProcessType, which are nullable so they
    /// can stay unset.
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

        [DataMember]
        public PlatformID? Platform { get; set; }

        [DataMember]
        public ProcessType? ProcessType { get; set; }
    }
}
