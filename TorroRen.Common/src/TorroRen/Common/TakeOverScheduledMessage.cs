using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Data-contract message for a scheduled takeover: takeover, zone and bundle Guids, an
    /// override-loop flag, start and end UTC values stored as long, and a spot length, without the
    /// event message's trigger code or duration.
    /// </summary>
    [DataContract]
    public sealed class TakeOverScheduledMessage : BaseDataTransferObject
    {
        [DataMember]
        public Guid TakeOverID { get; set; }

        [DataMember]
        public Guid ZoneID { get; set; }

        [DataMember]
        public bool IsOverrideLoop { get; set; }

        [DataMember]
        public long StartUTC { get; set; }

        [DataMember]
        public long EndUTC { get; set; }

        [DataMember]
        public Guid BundleID { get; set; }

        [DataMember]
        public int SpotLength { get; set; }
    }
}
