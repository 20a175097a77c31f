/*
 * Response that carries the operating-time windows. The list stays null unless it is set or
 * deserialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public sealed class OperatingHoursResponse : BasePlayerResponse
    {
        [DataMember]
        public List<OperatingTime> OperatingTimes { get; set; }
    }
}
