using TorroRen.Common;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.LocationAwareness
{
    /// <summary>
    /// Data-contract request that adds no members to the base player request.
    /// </summary>
    [DataContract]
    public sealed class LocationAwarenessRequest : BasePlayerRequest
    {
    }
}
