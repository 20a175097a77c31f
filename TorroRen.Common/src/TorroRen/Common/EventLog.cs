/*
 * A single logged event. It holds event and source IDs, three integer classifiers, free-text data
 * and exception text, a long UTC timestamp, and optional design, zone and booking references.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://contracts.example/displayplayer/")]
    public sealed class EventLog : BaseDataTransferObject
    {
        [DataMember]
        public Guid EventID { get; set; }

        [DataMember]
        public Guid SourceID { get; set; }

        [DataMember]
        public int Log { get; set; }

        [DataMember]
        public int Level { get; set; }

        [DataMember]
        public int Code { get; set; }

        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public string Exception { get; set; }

        [DataMember]
        public long LoggedUtc { get; set; }

        /// <summary>
        /// These three IDs are nullable, so an event need not belong to a design, zone or booking.
        /// </summary>
        [DataMember]
        public Guid? DesignID { get; set; }

        [DataMember]
        public Guid? ZoneID { get; set; }

        [DataMember]
        public Guid? BookingID { get; set; }
    }
}
