using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://www.torroren.net/torrorenplayer/")]
    public sealed class ZoneLoopSpot
    {
        [DataMember]
        public Guid ZoneLoopSpotID { get; set; }
        [DataMember]
        public Guid ZoneLoopID { get; set; }
        [DataMember]
        public Guid? BookingID { get; set; }
        [DataMember]
        public Guid BundleID { get; set; }
        [DataMember]
        public int LengthS { get; set; }
        [DataMember]
        public long Start { get; set; }
        [DataMember]
        public long End { get; set; }
        [DataMember]
        public int Order { get; set; }
        [DataMember]
        public float Saturation { get; set; }
        [DataMember]
        public Guid? FollowedByBookingID { get; set; }

        /// <summary>
        /// Can be used to distinguish identical spots with different channels in the same loop
        /// </summary>
        [DataMember]
        public int ChannelOrder { get; set; }

        /// <summary>
        /// The comma-delimited ids (up to 2) used to prevent the player from playing competitive ads next to each other
        /// </summary>
        [DataMember]
        public string SeparationCategoryIDs { get; set; }

        [DataMember]
        public bool IsBumpableByProgrammatic { get; set; }
    }
}
