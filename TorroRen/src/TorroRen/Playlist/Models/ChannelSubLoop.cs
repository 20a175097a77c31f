/*
 * Links a channel to a zone loop, with the channel's place in the channel cycle and its duration.
 */
using System;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    class ChannelSubLoop : IChannelSubLoop
    {
        #region Properties
        public Guid ZoneLoopID { get; set; }
        public Guid ChannelID { get; set; }
        public int ChannelOrder { get; set; }
        public int ChannelDuration { get; set; }
        #endregion Properties
    }
}
