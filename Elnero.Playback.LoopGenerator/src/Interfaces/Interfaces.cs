/*
 * Contracts for the loop generator: a logger, the generator that builds a spot list from a base
 * loop plus emergency, take-over, filler and fallback content, and a spot factory passed to it.
 */
using System;
using System.Collections.Generic;
using Elnero.Playback.LoopGenerator.Models;
using Elnero.Playback.LoopGenerator.Enumerations;

namespace Elnero.Playback.LoopGenerator.Interfaces
{
    public interface ILogger
    {
        void Info(string message);
    }

    public interface ILoopGenerator
    {
        /// <summary>
        /// The factory is supplied on each call, not held by the generator contract.
        /// </summary>
        List<Spot> GenerateLoop(DateTime time, bool isSlavePlayer, Loop baseLoop, IList<EmergencyMessage> allEmergencyMessages, IList<TakeOverMessage> allTakeOverMessages, IList<Design> fillerDesigns, IList<Design> fallbackBundle, ISpotFactory spotFactory);
        void EnableDeterministicMode();
        void DisableDeterministicMode();

        void AlignDesignSelectorForBundle(Guid bundleID, int designsCount, float saturation, int loopIterationNumber);

        void ForceAllUndersaturatedSpotsToPlay();
    }

    public interface ISpotFactory
    {
        /// <summary>
        /// Builds plain booked spots; emergency and take-over spots have their own methods that
        /// take the message instead of booking, follow-up and saturation arguments.
        /// </summary>
        Spot Create(int durationS, IEnumerable<Design> bundle, Guid? bookingID, float saturation, Guid? followedByBookingID, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs);
        Spot CreateEmergencySpot(EmergencyMessage emergency, int durationS, IEnumerable<Design> bundle, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs);
        Spot CreateTakeOverSpot(TakeOverMessage takeOverMessage, int durationS, IEnumerable<Design> bundle, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs);
    }
}
