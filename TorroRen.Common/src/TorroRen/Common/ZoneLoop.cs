using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://www.torroren.net/torrorenplayer/")]
    public sealed class ZoneLoop : BaseDataTransferObject
    {
        [DataMember]
        public Guid ZoneLoopID { get; set; }
        [DataMember]
        public Guid ZoneID { get; set; }
        [DataMember]
        public long Start { get; set; }
        [DataMember]
        public long End { get; set; }
        [DataMember]
        public int LengthS { get; set; }
        [DataMember]
        public float Saturation { get; set; }
        [DataMember]
        public bool FixedSpots { get; set; }
        [DataMember]
        public bool Overbookable { get; set; }
        [DataMember]
        public int MinSpotLength { get; set; }
        [DataMember]
        public int MaxSpotLength { get; set; }
        [DataMember]
        public bool EnableAdServing { get; set; }
        [DataMember]
        public bool UseProgrammaticForUnsoldTime { get; set; }
        [DataMember]
        public int ReservedProgrammaticContentDurationInSeconds { get; set; }

        /// <summary>
        /// Maximum percentage of bonus plays requested (compared to booked number)
        /// </summary>
        [DataMember]
        public int BookedContentBonusPlaysMaxPercentage { get; set; }
        /// <summary>
        /// Maximum repetition desired.
        /// A bonus play is a 2nd, 3rd, etc. appearance of booked content in the playlist, played once all booked content for the loop has played at least once.
        /// Note: The default value of zero guarantees no bonus plays.
        /// </summary>
        [DataMember]
        public int BookedContentBonusPlaysMaxRepetition { get; set; }
    }
}
