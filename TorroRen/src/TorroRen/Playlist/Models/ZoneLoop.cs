/*
 * Holds one zone's loop as loaded: its time span and length, spot-length limits, overbooking and
 * programmatic settings, and the channel sub-loops and spots it contains. Loop carries the same
 * settings but holds built spots in lists.
 */
using System;
using System.Collections.Generic;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    class ZoneLoop : IZoneLoop
    {
        #region Properties
        public Guid ZoneLoopID { get; set; }
        public Guid ZoneID { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int LengthS { get; set; }
        public bool FixedSpots { get; set; }
        public bool Overbookable { get; set; }
        public int MinSpotLength { get; set; }
        public int MaxSpotLength { get; set; }
        public bool EnableAdServing { get; set; }
        public bool UseProgrammaticForUnsoldTime { get; set; }
        public int ReservedProgrammaticContentDurationInSeconds { get; set; }
        public int BookedContentBonusPlaysMaxPercentage { get; set; }
        public int BookedContentBonusPlaysMaxRepetition { get; set; }
        /// <summary>
        /// Both sequences are stored as given; nothing here checks that their ZoneLoopID matches
        /// this loop.
        /// </summary>
        public IEnumerable<IChannelSubLoop> ChannelSubLoops { get; set; }
        public IEnumerable<IZoneLoopSpot> ZoneLoopSpots { get; set; }
        #endregion Properties
    }
}
