/*
 * Immutable record of one channel's duration, order and ID, all set once through the constructor.
 */
using System;

namespace Elnero.Playback.LoopGenerator.Models
{
    public class ChannelSubLoop
    {
        public ChannelSubLoop(int duration, int channelOrder = 0, Guid? channelID = null)
        {
            ChannelDuration = duration;
            ChannelOrder = channelOrder;
            // A null channel ID becomes Guid.Empty, so ChannelID is never null.
            ChannelID = channelID ?? Guid.Empty;
        }

        public int ChannelDuration { get; }
        public Guid ChannelID { get; }
        public int ChannelOrder { get; }
    }
}
