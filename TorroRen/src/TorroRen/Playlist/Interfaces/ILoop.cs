/*
 * Mutable description of one playlist loop. It holds the time span, length and spot rules, the
 * programmatic and bonus-play settings, and its spots and channel sub-loops. TotalUnsoldSeconds is
 * the only read-only member. Spots point back to their loop through ISpot.Loop.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Playlist.Interfaces
{
	public interface ILoop
	{
		DateTime Start { get; set; }
		DateTime End { get; set; }
		int LengthS { get; set; }
		bool FixedSpots { get; set; }
		bool Overbookable { get; set; }
		int MinSpotLength { get; set; }
		int MaxSpotLength { get; set; }
		bool EnableAdServing { get; set; }
		int ReservedProgrammaticContentDurationInSeconds { get; set; }// will only be populated in programmatic zone bundle calls
		bool UseProgrammaticForUnsoldTime { get; set; }
		int BookedContentBonusPlaysMaxPercentage { get; set; }
		int BookedContentBonusPlaysMaxRepetition { get; set; }
		IList<ISpot> Spots { get; set; }
		IList<IChannelSubLoop> ChannelSubLoops { get; set; }
		int TotalUnsoldSeconds { get; }
		int UnsoldDurationInMillisecondsQueued { get; set; }
		int ReservedProgrammaticContentDurationInMillisecondsQueued { get; set; }
	}
}
