using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Used to transfer playlist request parameters to the playout service.
    /// </summary>
    [DataContract]
    public sealed class PlaylistRequest : BasePlayerRequest
    {
        /// <summary>
        /// Behaviors of the service:
        /// Do we need to activate the presence of category in booking dto? If so, do we double check to make sure bundle summaries are sending categories
        /// </summary>
        [DataMember]
        public bool IsBookingSeparationCategoriesEnabled { get; set; }
    }
}
