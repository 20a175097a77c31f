/*
 * Holds two spot lists, bonus-booked and filler, fixed at construction.
 */
using System.Collections.Generic;

namespace Elnero.Playback.LoopGenerator.Models
{
    public class Fillers
    {
        public List<Spot> BonusBookedSpots { get; }
        public List<Spot> FillerSpots { get; }

        public Fillers(List<Spot> bonusBookedSpots, List<Spot> fillerSpots)
        {
            // The lists are kept by reference, not copied; null is not rejected.
            BonusBookedSpots = bonusBookedSpots;
            FillerSpots = fillerSpots;
        }
    }
}
