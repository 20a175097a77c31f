/*
 * Settable link between a zone loop and a channel, with the channel's order and duration.
 */
using System;

namespace TorroRen.Playlist.Interfaces {
  public interface IChannelSubLoop {
    Guid ZoneLoopID { get; set; }
    Guid ChannelID { get; set; }
    int ChannelOrder { get; set; }
    int ChannelDuration { get; set; } // in milliseconds
  }
}
