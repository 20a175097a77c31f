using System;
using System.Collections.Generic;

namespace Elnero.Playback.LoopGenerator.Models
{
    public class Loop
    {
        public DateTime Start { get; set; } // this is the target start of the loop, the actual start of the loop might differ due to synchronization requirements
        public DateTime End { get; set; } // this is the end after which no new content should be chosen, the actual end might be later in order to finish the content that is currently being played
        public int LengthS { get; set; }
        public bool FixedSpots { get; set; }
        public int MinSpotLength { get; set; }
        public bool UseProgrammaticForUnsoldTime { get; set; }
        public int ReservedProgrammaticContentDurationInSeconds { get; set; }
        public int BookedContentBonusPlaysMaxPercentage { get; set; }
        public int BookedContentBonusPlaysMaxRepetition { get; set; }
        public IList<Spot> Spots { get; set; }
        public IList<ChannelSubLoop> ChannelSubLoops { get; set; }
    }
}
