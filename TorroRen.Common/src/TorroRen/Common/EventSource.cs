/*
 * Names an event source; its SourceID has the same Guid type as EventLog.SourceID.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://contracts.example/displayplayer/")]
    public sealed class EventSource : BaseDataTransferObject
    {
        [DataMember]
        public Guid SourceID { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
