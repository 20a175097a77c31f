/*
 * Delivers a whole playlist as six parallel flat lists: zone loops, spots, designs, design events,
 * content categories and channel sub-loops. The lists relate through shared Guid fields such as
 * ZoneLoopID and DesignID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Used to transfer playlist data from the playout service.
    /// End point: Playlist
    /// </summary>
    [DataContract]
    public sealed class PlaylistResponse : BasePlayerResponse
    {
        /// <summary>
        /// Each list is null unless set or deserialized, because nothing here creates them.
        /// </summary>
        [DataMember]
        public List<ZoneLoop> ZoneLoops { get; set; }

        [DataMember]
        public List<ZoneLoopSpot> ZoneLoopSpots { get; set; }

        [DataMember]
        public List<Design> Designs { get; set; }

        [DataMember]
        public List<DesignEvent> DesignEvents { get; set; }
        
        [DataMember]
        public List<DesignContentCategory> DesignContentCategories { get; set; }

        [DataMember]
        public List<ChannelSubLoop> ChannelSubLoops { get; set; }
    }
}
