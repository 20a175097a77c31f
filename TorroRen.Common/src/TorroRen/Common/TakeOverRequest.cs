using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Data-contract request that adds no members to the base player request.
    /// </summary>
    [DataContract]
    public sealed class TakeOverRequest : BasePlayerRequest
    {
    }
}
