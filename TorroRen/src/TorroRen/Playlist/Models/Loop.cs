using System;
using System.Collections.Generic;
using System.Linq;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    public class Loop : ILoop
    {
        /// <summary> The Start Date and Time </summary>
        /// <value>The Start Date and Time.</value>
        public DateTime Start { get; set; }

        /// <summary> The End Date and Time </summary>
        /// <value>The End Date and Time.</value>
        public DateTime End { get; set; }

        /// <summary> The duration of the Loop in seconds </summary>
        /// <value>The duration of the Loop in seconds.</value>
        public int LengthS { get; set; }

        /// <summary> Fixed Spots </summary>
        /// <value>Fixed Spots.</value>
        public bool FixedSpots { get; set; }

        /// <summary> Overbookable </summary>
        /// <value>Overbookable.</value>
        public bool Overbookable { get; set; }

        /// <summary> Minimum Spot Length </summary>
        /// <value>Minimum Spot Length.</value>
        public int MinSpotLength { get; set; }

        /// <summary> Maximum Spot Length </summary>
        /// <value>Maximum Spot Length.</value>
        public int MaxSpotLength { get; set; }

        /// <summary> Enable Ad Serving </summary>
        /// <value>Enable Ad Serving.</value>
        public bool EnableAdServing { get; set; }

        /// <summary> Enable Unsold Ad Serving </summary>
        /// <value>Enable Unsold Ad Serving.</value>
        public bool UseProgrammaticForUnsoldTime { get; set; }

        /// <summary> Reserved Ad Serving Duration</summary>
        /// <value>Reserved Ad Serving Duration.</value>
        public int ReservedProgrammaticContentDurationInSeconds { get; set; }

        /// <summary> Booked Content Bonus Plays Max Percentage </summary>
        /// <value>Booked Content Bonus Plays Max Percentage.</value>
        public int BookedContentBonusPlaysMaxPercentage { get; set; }

        /// <summary> Booked Content Bonus Plays Max Repetition </summary>
        /// <value>Booked Content Bonus Plays Max Repetition.</value>
        public int BookedContentBonusPlaysMaxRepetition { get; set; }

        /// <summary> The Spots in the Loop </summary>
        /// <value>The Spots in the Loop.</value> 
        public IList<ISpot> Spots { get; set; }

        /// <summary> The Sub Loops in the Loop </summary>
        /// <value>The Sub Loops in the Loop.</value> 
        public IList<IChannelSubLoop> ChannelSubLoops { get; set; }

        /// <summary> 
        /// Unsold Seconds in the Loop.
        /// Spots that have a BookingID value are not considered unsold.
        /// </summary>
        /// <value>Unsold Seconds in the Loop.</value>
        public int TotalUnsoldSeconds
        {
            get
            {
                return Spots?.Any() != true ? 0 : Spots.Where(x => !x.BookingID.HasValue).Sum(x => x.DurationS);
            }
        }

        public int UnsoldDurationInMillisecondsQueued { get; set; }

        public int ReservedProgrammaticContentDurationInMillisecondsQueued { get; set; }
    }
}
