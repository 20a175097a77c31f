/*
 * Data-contract message for a takeover carrying a trigger code. It holds takeover, zone and bundle
 * Guids, a spot length and a duration.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public sealed class TakeOverEventMessage : BaseDataTransferObject
    {
        [DataMember]
        public Guid TakeOverID { get; set; }

        [DataMember]
        public Guid ZoneID { get; set; }

        /// <summary>
        /// Start and end are stored as long integers; nothing here fixes their unit.
        /// </summary>
        [DataMember]
        public long StartUTC { get; set; }

        [DataMember]
        public long EndUTC { get; set; }

        [DataMember]
        public Guid BundleID { get; set; }

        [DataMember]
        public int SpotLength { get; set; }

        [DataMember]
        public string TriggerCode { get; set; }

        [DataMember]
        public int Duration { get; set; }
    }
}
