using TorroRen.Common;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.LocationAwareness
{
    /// <summary>
    /// Response that wraps one location info object, which is null when unset.
    /// </summary>
    [DataContract]
    public sealed class LocationAwarenessResponse : BasePlayerResponse
    {
        [DataMember]
        public LocationInfo LocationInfo { get; set; }
    }
}
