/*
 * Acknowledgement request that adds one flag telling whether the check-in was full.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public sealed class PlayerCheckinAckRequest : BasePlayerOneWayRequest
    {
        [DataMember]
        public bool IsFullCheckin { get; set; }
    }
}
