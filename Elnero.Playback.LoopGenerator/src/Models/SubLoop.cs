/*
 * Tracks one channel's part of a loop: its expected duration scaled from the channel definition,
 * its assigned spots and a running seconds total kept in step by add, remove and set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.LoopGenerator.Models {
    internal class SubLoop {
        public ChannelSubLoop SubLoopDef { get; set; }
        public double ExpectedDuration {get; set; }
        public int DurationTotal { get; private set; }
        public Spot PreviousSpot { get; set; }

        public SubLoop(ChannelSubLoop subLoopDef, double ratio)
        {
            SubLoopDef = subLoopDef;
            // E.g. channel duration 60 with ratio 0.5 expects 30 seconds.
            ExpectedDuration = subLoopDef.ChannelDuration * ratio;
            DurationTotal = 0;
        }
        List<Spot> _spots = new List<Spot>();
        public void AddSpot(Spot spot)
        {
            _spots.Add(spot);
            DurationTotal += spot.DurationS;
        }
        public void RemoveSpot(Spot spot)
        {
            _spots.Remove(spot);
            DurationTotal -= spot.DurationS;
        }

        public List<Spot> GetSpots() {
            // Returns a copy, so callers cannot change the list behind DurationTotal.
            return _spots.ToList();
        }
        public void SetSpots(List<Spot> spots) {
            _spots = spots;
            DurationTotal = _spots.Sum(x => x.DurationS);
        }
    }
}
