using TorroRen.Common;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.OperatingHours
{
    /// <summary>
    /// Data-contract request that adds no members to the base player request.
    /// </summary>
    [DataContract]
    public sealed class OperatingHoursRequest : BasePlayerRequest
    {
    }
}
