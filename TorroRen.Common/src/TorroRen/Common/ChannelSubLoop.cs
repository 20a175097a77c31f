/*
 * Carries one channel's slot within a zone loop as a data-only serializable record: which channel,
 * its order and its duration. It holds no logic and checks none of these values.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://www.torroren.net/torrorenplayer/")]
    public sealed class ChannelSubLoop
    {
        #region Overbooking Channels (FMO)

        /// <summary>
        /// ID of the parent zone loop
        /// </summary>
        [DataMember]
        public Guid ZoneLoopID { get; set; }
        [DataMember]
        public Guid ChannelID { get; set; }
        [DataMember]
        public int ChannelOrder { get; set; }
        [DataMember]
        public int ChannelDuration { get; set; }

        #endregion
    }
}
