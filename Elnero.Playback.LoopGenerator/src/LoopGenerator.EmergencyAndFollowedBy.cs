/*
 * Handles the override and ordering stages of loop building. Emergency and take-over messages are
 * filtered by design availability, emergency messages are expanded by saturation and interleaved
 * into the loop, and followed-by bookings are kept adjacent. DistributeLists is the interleaving
 * step used throughout. Counters kept across calls in _undersaturatedSpotProgress and
 * _undersaturatedEMProgress decide when items below full saturation play, and _designSelector
 * rotates each bundle's design. FixConflicts moves a third spot between adjacent conflicting
 * spots.
 */
using Elnero.Playback.LoopGenerator.Enumerations;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.LoopGenerator
{
    public partial class LoopGenerator : ILoopGenerator
    {
        /// <summary>
        /// Keeps a message only when all its designs are available; a message with no designs is
        /// kept.
        /// </summary>
        private static IEnumerable<EmergencyMessage> FilterAvailableEmergencyMessages
        (IEnumerable<EmergencyMessage> overrideMessages, ISpotFactory spotFactory)
        {
            var list = new List<EmergencyMessage>();

            foreach (var em in overrideMessages)
            {
                var didPutThemAll = true;

                foreach (var design in em.Designs)
                {
                    if (!design.IsAvailable)
                    {
                        didPutThemAll = false;
                        break;
                    }
                }

                if (didPutThemAll)
                {
                    list.Add(em);
                }
            }

            return list;
        }

        /// <summary>
        /// Spreads the shorter list through the longer one, swapping arguments so the first is the
        /// longer (the first wins ties). separator, the long count divided by the short count in
        /// integer division, gives how many long items precede each short item, and short items
        /// left over follow at the end. Example: 6 and 2 give L L L S L L L S; 7 and 3 give L L S L
        /// L S L L S L. An empty short list returns the long list object itself.
        /// </summary>
        public static List<T> DistributeLists<T>(List<T> list1, List<T> list2)
        {
            var bigList = list1;
            var smallList = list2;

            if (bigList.Count < smallList.Count)
            {
                return DistributeLists(smallList, bigList);
            }

            if (smallList.Count == 0)
            {
                return bigList;
            }

            var result = new List<T>();
            var indexBigList = 0;
            var indexSmallList = 0;
            var separator = bigList.Count / smallList.Count;

            // True only when the short list has one item; halving moves it from the end toward the
            // middle: 5 and 1 give L L S L L L.
            if (shouldSplitInMiddle(separator, bigList.Count))
            {
                separator /= 2;
            }

            while (indexBigList < bigList.Count || indexSmallList < smallList.Count)
            {
                for (var i = 0; i < separator; i++)
                {
                    if (indexBigList < bigList.Count)
                    {
                        result.Add(bigList[indexBigList++]);
                    }
                }

                if (indexSmallList < smallList.Count)
                {
                    result.Add(smallList[indexSmallList++]);
                }
            }

            return result;
        }

        private static bool shouldSplitInMiddle(int separator, int loopSize)
        {
            return separator == loopSize && separator > 1;
        }

        /// <summary>
        /// Emergency spots of all messages are first interleaved with each other, then spread
        /// through the loop. When the loop has followed-by links and booked spots, the link targets
        /// are held out during distribution and put back behind their predecessor, so no emergency
        /// spot splits a linked pair.
        /// </summary>
        private List<Spot> AddEmergencyMessagesToLoop
        (ISpotFactory spotFactory, IEnumerable<EmergencyMessage> emergencyMessages, List<Spot> loop)
        {
            var emergencyMessageSpots = new List<Spot>();

            foreach (var em in emergencyMessages)
            {
                var emergencyMessageLoop = CreateEmergencyMessageLoop(spotFactory, em);

                emergencyMessageSpots = DistributeLists(emergencyMessageSpots, emergencyMessageLoop);
            }

            var followedBySpotsInLoop = SetOfFollowedByIDs(loop).Any();
            var foundSpotsInLoop = MapSpotsByID(loop).Count > 0;

            if (followedBySpotsInLoop && foundSpotsInLoop)
            {
                var antiConflictLoop = loop
                    .Where(spot => !spot.BookingID.HasValue || !SetOfFollowedByIDs(loop).ContainsKey(spot.BookingID)).ToList();
                var antiConflictEMSpots = DistributeLists(antiConflictLoop, emergencyMessageSpots);

                ProcessFollowedBySpots(antiConflictEMSpots, MapSpotsByID(loop));

                return antiConflictEMSpots;
            }

            // With no emergency spots this returns the loop list itself.
            return DistributeLists(loop, emergencyMessageSpots);
        }

        /// <summary>
        /// Inserts the mapped spot right after each spot whose FollowedByBookingID is in the map;
        /// the inserted spot is visited next, so a chain A→B→C is rebuilt as A B C.
        /// </summary>
        private static void ProcessFollowedBySpots
        (List<Spot> spots, Dictionary<Guid?, Spot> dictionary)
        {
            for (var i = 0; i < spots.Count; i++)
            {
                var spot = spots[i];

                if (spot.FollowedByBookingID == null || !dictionary.ContainsKey(spot.FollowedByBookingID))
                {
                    continue;
                }

                spots.Insert(i + 1, dictionary[spot.FollowedByBookingID]);
            }
        }

        /// <summary>
        /// Collects the non-null FollowedByBookingIDs, that is, the bookings that must follow
        /// another spot.
        /// </summary>
        private static GhettoHashSet<Guid?> SetOfFollowedByIDs
        (List<Spot> spots)
        {
            var set = new GhettoHashSet<Guid?>();

            foreach (var spot in spots)
            {
                if (spot.FollowedByBookingID != null)
                {
                    set.Add(spot.FollowedByBookingID);
                }
            }

            return set;
        }

        /// <summary>
        /// Keeps the first spot per non-null BookingID; later duplicates are ignored.
        /// </summary>
        private static Dictionary<Guid?, Spot> MapSpotsByID(List<Spot> spots)
        {
            var dictionary = new Dictionary<Guid?, Spot>();

            foreach (var spot in spots)
            {
                if (spot.BookingID != null)
                {
                    if (!dictionary.ContainsKey(spot.BookingID))
                    {
                        dictionary.Add(spot.BookingID, spot);
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Makes as many identical spots, each with all the message's designs, as
        /// CalculateEMSaturation returns. That count is zero on loops an undersaturated message
        /// sits out, and the call also advances its counter.
        /// </summary>
        private List<Spot> CreateEmergencyMessageLoop(ISpotFactory spotFactory, EmergencyMessage em)
        {
            var emSpots = new List<Spot>();
            var saturation = CalculateEMSaturation(em);

            for (var i = 0; i < saturation; i++)
            {
                emSpots.Add(
                    spotFactory.CreateEmergencySpot(
                        em,
                        em.SpotLength,
                        em.Designs,
                        null,
                        0,
                        0,
                        false, null));
            }

            return emSpots;
        }

        /// <summary>
        /// Unlike emergency messages, each take-over message yields exactly one spot holding only
        /// its available designs, possibly none.
        /// </summary>
        private static IEnumerable<Spot> FilterAvailableTakeOverMessages
        (IEnumerable<TakeOverMessage> overrideMessages, ISpotFactory spotFactory)
        {
            var list = new List<Spot>();

            foreach (var tom in overrideMessages)
            {
                var availableDesigns = new List<Design>();

                foreach (var design in tom.Designs)
                {
                    if (design.IsAvailable)
                    {
                        availableDesigns.Add(design);
                    }
                }

                list.Add(spotFactory.CreateTakeOverSpot(
                    tom,
                    tom.SpotLength,
                    availableDesigns,
                    Guid.Empty,
                    1,
                    0,
                    false, null));
            }

            return list;
        }

        /// <summary>
        /// Groups followed-by bookings into chains and moves each chain's followers directly behind
        /// its head, recording them in lockedSpots as head → followers (Dictionary.Add throws if a
        /// head is already a key). Chains are built from the first remaining spot with a
        /// FollowedByBookingID through spots not yet taken, then joined end to start. Example: [X,
        /// A→B, Y, B→C, C] gives chain A B C, lockedSpots[A] = [B,C], result [X, A, B, C, Y].
        /// </summary>
        private static List<Spot> RespectFollowedByBookingLine(
            List<Spot> adSpots,
            Dictionary<Spot, List<Spot>> lockedSpots)
        {
            var spots = adSpots.ToList();
            var chainedSpots = new List<List<Spot>>();
            var currentSpot = spots.FirstOrDefault(x => x.FollowedByBookingID.HasValue);

            while (currentSpot != null)
            {
                spots.Remove(currentSpot);

                var bookingChain = new List<Spot> { currentSpot };
                var followedBy = spots.FirstOrDefault(x => x.BookingID == currentSpot.FollowedByBookingID);

                while (followedBy != null)
                {
                    bookingChain.Add(followedBy);
                    spots.Remove(currentSpot);
                    spots.Remove(followedBy);

                    currentSpot = followedBy;
                    followedBy = spots.FirstOrDefault(x => x.BookingID == currentSpot.FollowedByBookingID);
                }

                chainedSpots.Add(bookingChain);

                currentSpot = spots.FirstOrDefault(x => x.FollowedByBookingID.HasValue);
            }

            // The scan restarts at 0 after each join because the list shrank and the new tail may
            // link again. Example: [B→C, A→B, C] first yields [B,C] and [A], since B was already
            // taken; these join into [A,B,C].
            for (var indexChain = 0; indexChain < chainedSpots.Count; indexChain++)
            {
                var currentChain = chainedSpots[indexChain];
                var possibleChain = chainedSpots.FirstOrDefault(x => x.First().BookingID == currentChain.Last().FollowedByBookingID);

                if (possibleChain != null)
                {
                    currentChain.AddRange(possibleChain);

                    chainedSpots.Remove(possibleChain);

                    indexChain = -1;
                }
            }

            // Single-spot chains had no follower left to take, so nothing is locked for them.
            chainedSpots = chainedSpots.Where(x => x.Count > 1).ToList();

            foreach (var chain in chainedSpots)
            {
                lockedSpots.Add(chain.First(), chain.Skip(1).ToList());
            }

            var noChainSpots = adSpots.ToList();
            var chainedSpotsIDs = chainedSpots.SelectMany(x => x.Skip(1)).ToList();

            noChainSpots.RemoveAll(x => chainedSpotsIDs.Contains(x));

            foreach (var chain in chainedSpots)
            {
                var indexToInsert = noChainSpots.IndexOf(chain.First()) + 1;

                noChainSpots.InsertRange(indexToInsert, chain.Skip(1));
            }

            return noChainSpots;
        }

        /// <summary>
        /// Narrows each booked spot's bundle to one design, rotating per bundle. A new bundle gets
        /// a random start; otherwise the stored index moves on by one and wraps, so a three-design
        /// bundle stored at 2 plays its first design next. Spots where any design has conditions
        /// keep their bundle.
        /// </summary>
        private void SelectBookedMediaFiles
        (IEnumerable<Spot> bookedSpots)
        {
            foreach (var spot in bookedSpots)
            {
                if (spot.Bundle.Any(x => x.HasDesignConditions()))
                {
                    // Skip this spot
                    continue;
                }

                // Every spot reaching here needs a non-empty bundle, as First throws on an empty
                // one.
                var bundleId = spot.Bundle.First().BundleID;

                int pos;

                if (!_designSelector.ContainsKey(bundleId))
                {
                    // Initialize the bundle
                    pos = new Random().Next(spot.Bundle.Count());

                    _designSelector.Add(bundleId, pos);
                }
                else
                {
                    pos = _designSelector[bundleId] + 1;

                    if (pos >= spot.Bundle.Count())
                    {
                        pos = 0;
                    }

                    _designSelector[bundleId] = pos;
                }

                var selectedDesign = spot.Bundle.ElementAt(pos);

                spot.UpdateBundleDesigns(new List<Design> { selectedDesign });
            }
        }

        /// <summary>
        /// At least 5: MinSpotLength 3 gives 5, and 8 gives 8.
        /// </summary>
        private static int ComputeTypicalFillerSpotLength(Loop loop)
        {
            return Math.Max(loop.MinSpotLength, 5);
        }

        /// <summary>
        /// Returns the number of copies of the message for this loop. Saturation 0 or the force
        /// flag gives 1 without touching the counter. Below 1, the per-bundle count of loops must
        /// reach 1/Saturation and then resets, so 0.25 plays on the 4th, 8th, ... call. Otherwise
        /// the integer part is used: 2.7 gives 2.
        /// </summary>
        private int CalculateEMSaturation(EmergencyMessage em)
        {
            if (em.Saturation == 0 || _forceAllUndersaturatedSpotsToPlay)
            {
                return 1;
            }
            else if (em.Saturation < 1f)
            {
                updateUndersaturatedEMProgress(em.BundleID);

                if (_undersaturatedEMProgress[em.BundleID] >= (1 / em.Saturation))
                {
                    _undersaturatedEMProgress[em.BundleID] = 0;
                    return 1;
                }

                return 0;
            }

            return (int) em.Saturation;
        }

        private void updateUndersaturatedEMProgress(Guid bundleId)
        {
            if (!_undersaturatedEMProgress.ContainsKey(bundleId))
            {
                _undersaturatedEMProgress.Add(bundleId, 1);
                return;
            }

            _undersaturatedEMProgress[bundleId] += 1;
        }

        /// <summary>
        /// At most once a day of local clock time, drops progress entries whose booking is no
        /// longer booked, so counters of ended bookings do not pile up.
        /// </summary>
        private void CleanupUndersaturatedSpotsProgress
        (List<Spot> bookedSpots)
        {
            // Determines how many days to let pass before removing undersaturated spots from dictionary.
            var cleanupIntervalInDays = 1;

            if ((DateTime.Now - _lastUndersaturatedSpotProgressCleanup) < TimeSpan.FromDays(cleanupIntervalInDays))
            {
                return;
            }

            _lastUndersaturatedSpotProgressCleanup = DateTime.Now;

            var stateGUIDs = _undersaturatedSpotProgress
                .Keys
                .Where(stateBookingID => !bookedSpots.Any(spot => spot.BookingID == stateBookingID))
                .ToList();

            foreach (var stateGUID in stateGUIDs)
            {
                _undersaturatedSpotProgress.Remove(stateGUID);
            }
        }

        /// <summary>
        /// Gives each new undersaturated booking a staggered start so bookings of similar
        /// saturation take turns instead of all reaching 1 on the same loop; higher saturations
        /// take slots first. ratio approximates 1/Saturation, with the +0.3 lifting values just
        /// under an integer (0.34 gives 2.94, so 3). Slot n is the shared slot counter modulo
        /// ratio, and the start is 1 − n·s − s/2. Two bookings at 0.5 in slots 0 and 1 start at
        /// 0.75 and 0.25, then play on alternate loops.
        /// </summary>
        private void InitializeUndersaturatedSpotsProgress
        (List<Spot> bookedSpots)
        {
            CleanupUndersaturatedSpotsProgress(bookedSpots);

            var orderedSpots = bookedSpots.Where(s => s.Saturation < 1 && s.Saturation > 0 && s.BookingID != null && !_undersaturatedSpotProgress.ContainsKey(s.BookingID.Value)).OrderByDescending(s => s.Saturation);

            foreach (var spot in orderedSpots)
            {
                // Initialize the counter for all the spots which disappear for N consecutive loops
                var ratio = (uint)((1f / spot.Saturation) + 0.3f);

                var nSlotInWhichToPlace = _undersaturatedSpotNextSlot % ratio;

                var initialValueForCounter = 1 - nSlotInWhichToPlace * spot.Saturation - spot.Saturation / 2;

                _undersaturatedSpotProgress.Add(spot.BookingID.Value, initialValueForCounter);

                _undersaturatedSpotNextSlot++;
            }

            if (_undersaturatedSpotProgress.Any())
            {
                _undersaturatedSpotNextSlot--;
            }
        }

        /// <summary>
        /// An undersaturated spot with a BookingID plays when its counter reaches 1, after which 1
        /// is subtracted and the remainder carries over. A spot above 1 becomes Round(Saturation)
        /// new copies, each added to lockedSpots, with halves rounded to even so 2.5 gives 2. Every
        /// other spot, including saturation exactly 1 or 0, passes once.
        /// </summary>
        private List<Spot> SaturateAndUndersaturateSpots
        (List<Spot> bookedSpots, GhettoHashSet<Spot> lockedSpots, ISpotFactory spotFactory)
        {
            // Must run first so every undersaturated booking read below has a counter.
            InitializeUndersaturatedSpotsProgress(bookedSpots);

            var newBookedSpots = new List<Spot>();

            foreach (var spot in bookedSpots)
            {
                if (spot.Saturation < 1f && spot.Saturation > 0 && spot.BookingID.HasValue)
                {
                    if (_forceAllUndersaturatedSpotsToPlay)
                    {
                        _undersaturatedSpotProgress[spot.BookingID.Value]++;
                    }
                    else
                    {
                        _undersaturatedSpotProgress[spot.BookingID.Value] += spot.Saturation;
                    }

                    if (_undersaturatedSpotProgress[spot.BookingID.Value] >= 1)
                    {
                        _undersaturatedSpotProgress[spot.BookingID.Value] -= 1;

                        newBookedSpots.Add(spot);
                    }
                }
                else if (spot.Saturation > 1f)
                {
                    for (var i = 0; i < (int)Math.Round(spot.Saturation); i++)
                    {
                        var bookedSpotSaturated = spotFactory.Create(
                            spot.DurationS, new List<Design>(spot.Bundle), spot.BookingID, spot.Saturation,
                            spot.FollowedByBookingID, spot.ChannelID, spot.ChannelOrder, spot.ChannelDuration,
                            spot.IsBumpableByProgrammatic, spot.SeparationCategoryIDs);

                        newBookedSpots.Add(bookedSpotSaturated);

                        lockedSpots.UnionWith(new List<Spot> { bookedSpotSaturated });
                    }
                }
                else
                {
                    newBookedSpots.Add(spot);
                }
            }

            return newBookedSpots;
        }

        private static void FilterActiveDesigns(Spot spot, DateTime time)
        {
            var activeDesigns = GetActiveDesigns(spot.Bundle, time);

            spot.UpdateBundleDesigns(activeDesigns.ToList());
        }

        /// <summary>
        /// Active means available, not DoNotPlay, allowed by its schedule items, and time in UTC
        /// within [ValidFromUtc, ValidUntilUtc), each bound optional. An equal ValidFromUtc admits
        /// the design, while an equal ValidUntilUtc excludes it.
        /// </summary>
        private static List<Design> GetActiveDesigns(IEnumerable<Design> designs, DateTime time)
        {
            var list = new List<Design>();

            foreach (var design in designs)
            {
                if (!design.IsAvailable)
                {
                    continue;
                }

                if (design.ValidFromUtc != null && design.ValidFromUtc > time.ToUniversalTime())
                {
                    continue;
                }

                if (design.ValidUntilUtc != null && design.ValidUntilUtc <= time.ToUniversalTime())
                {
                    continue;
                }

                if (design.DoNotPlay || !design.ValidateScheduleItemsAllowPlay())
                {
                    continue;
                }

                list.Add(design);
            }

            return list;
        }

        /// <summary>
        /// One forward pass over interior spots. On a conflict with the previous neighbour, or
        /// failing that the next one, GetIndexOfMovableSpot picks a spot to put between the pair,
        /// with -1 meaning none. Spots tied to followed-by bookings stay put. Log lines use 1-based
        /// positions, and the result tells whether anything moved; later indexes see the list as
        /// already changed.
        /// </summary>
        private static bool FixConflicts
        (List<Spot> result, ConflictCheckMode conflictCheckMode, string conflictCheckModeMessage,
            List<int> changedIndexes, List<string> logList, List<Guid> followedByBookingIDs, ConflictCheckMode unacceptableSideEffects, Spot subLoopPreviousSpot = null)
        {
            var changesMade = false;

            // Check 0 < i < count in order to avoid the first and last spot of the loop.
            for (var i = 1; i < result.Count - 1; i++)
            {
                var currentSpot = result[i];
                var previousSpot = result[i - 1];
                var nextSpot = result[i + 1];

                // If the spot is a FollowedBy, all the spots around it are booked to remain consecutive. No way to separate them more.
                // If the spot has its booking ID in FollowedByBookingIDs, is the spot that must remain adjacent to another one. Therefore, we can't move it.
                if (currentSpot.FollowedByBookingID != null && followedByBookingIDs.Contains((Guid)currentSpot.FollowedByBookingID) || (currentSpot.BookingID != null && followedByBookingIDs.Contains((Guid)currentSpot.BookingID)))
                {
                    continue;
                }

                if (AreSpotsConflicting(currentSpot, previousSpot, conflictCheckMode))
                {
                    var logItem = "Conflict of " + conflictCheckModeMessage + " detected between index " + i + " and " + (i + 1) + ". ";

                    var indexOfMovableSpot = GetIndexOfMovableSpot(result, i - 1, followedByBookingIDs, unacceptableSideEffects, subLoopPreviousSpot, null);

                    if (indexOfMovableSpot != -1)
                    {
                        logItem += "Found a spot to insert in-between. It is index " + (indexOfMovableSpot + 1) + ". Moving it...";

                        var newIndex = i;

                        // A candidate removed from before the pair shifts the pair left. With the
                        // pair at 4 and 5 and the candidate at 2, the pair moves to 3 and 4, so
                        // the insert goes to 4.
                        if (indexOfMovableSpot < i)
                        {
                            newIndex--;
                        }

                        var candidateSpot = result[indexOfMovableSpot];

                        result.Remove(candidateSpot);
                        result.Insert(newIndex, candidateSpot);

                        changesMade = true;
                        changedIndexes.Add(i);
                    }
                    else
                    {
                        logItem += "Unable to find a candidate spot to insert in-between.";
                    }

                    logList.Add(logItem);
                }
                else if (AreSpotsConflicting(currentSpot, nextSpot, conflictCheckMode))
                {
                    var logItem = "Conflict of " + conflictCheckModeMessage + " detected between index " + (i + 1) + " and " + (i + 2) + ". ";

                    var indexOfMovableSpot = GetIndexOfMovableSpot(result, i, followedByBookingIDs, unacceptableSideEffects, subLoopPreviousSpot, null);

                    if (indexOfMovableSpot != -1)
                    {
                        logItem += "Found a spot to insert in-between. It is index " + (indexOfMovableSpot + 1) + ". Moving it...";

                        var newIndex = i + 1;

                        if (indexOfMovableSpot < i)
                        {
                            newIndex--;
                        }

                        var candidateSpot = result[indexOfMovableSpot];

                        result.Remove(candidateSpot);
                        result.Insert(newIndex, candidateSpot);

                        changesMade = true;
                        changedIndexes.Add(i);
                    }
                    else
                    {
                        logItem += "Unable to find a candidate spot to insert in-between.";
                    }

                    logList.Add(logItem);
                }
            }

            return changesMade;
        }
    }
}
