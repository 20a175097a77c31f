using TorroRen.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.OperatingHours
{
    /// <summary>
    /// Response that carries a list of operating times; the list may be null because nothing
    /// initialises it.
    /// </summary>
    [DataContract]
    public sealed class OperatingHoursResponse : BasePlayerResponse
    {
        [DataMember]
        public List<OperatingTime> OperatingTimes { get; set; }
    }
}
