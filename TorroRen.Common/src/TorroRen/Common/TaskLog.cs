/*
 * Reports the outcome of one task instance, keyed by the same TaskInstanceID type as Task, with a
 * long Ran value, integer status, result and exception text.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://contracts.example/displayplayer/")]
    public sealed class TaskLog : BaseDataTransferObject
    {
        [DataMember]
        public Guid TaskInstanceID { get; set; }

        [DataMember]
        public long Ran { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string Result { get; set; }

        [DataMember]
        public string Exception { get; set; }
    }
}
