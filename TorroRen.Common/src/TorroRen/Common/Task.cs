/*
 * A task instance sent to a player: the instance Guid, a string task ID, a long Run value, an
 * Immediately flag and free-form parameters.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://contracts.example/displayplayer/")]
    public sealed class Task : BaseDataTransferObject
    {
        [DataMember]
        public Guid TaskInstanceID { get; set; }

        [DataMember]
        public string TaskID { get; set; }

        [DataMember]
        public long Run { get; set; }

        [DataMember]
        public bool Immediately { get; set; }

        [DataMember]
        public string Parameters { get; set; }
    }
}
