/*
 * Stored form of a loop for one zone, mirroring ILoop's scheduling fields. Unlike ILoop, it is
 * read-only except for End, the spot length limits and the spot and sub-loop sequences.
 * IPlaylistManager.GetNextLoops returns these alongside the designs.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Playlist.Interfaces
{
    public interface IZoneLoop
    {
        Guid ZoneLoopID { get; }
        Guid ZoneID { get; }
        DateTime Start { get; }
        DateTime End { get; set; }
        int LengthS { get; }
        bool FixedSpots { get; }
        bool Overbookable { get; }
        int MinSpotLength { get; set; }
        int MaxSpotLength { get; set; }
        bool EnableAdServing { get; }
        bool UseProgrammaticForUnsoldTime { get; }
        int ReservedProgrammaticContentDurationInSeconds { get; }
        int BookedContentBonusPlaysMaxPercentage { get; }
        int BookedContentBonusPlaysMaxRepetition { get; }
        IEnumerable<IZoneLoopSpot> ZoneLoopSpots { get; set; }
        IEnumerable<IChannelSubLoop> ChannelSubLoops { get; set; }
    }
}
