/*
 * Places spots into a loop's ordered list (separatedSpots) and works out the bonus and filler
 * content for a loop. Oversaturated, multi-category and chained spots are each inserted where
 * GetClosestConflict reports the largest distance to a conflicting spot. Insertion points directly
 * after a spot with a FollowedByBookingID are excluded so chains stay contiguous. No-category
 * spots are placed beside multi-category spots or spread evenly, and any leftovers are appended.
 * The placement methods edit the shared separatedSpots, freeSpots and followedByChains collections
 * in place, so what each one sees depends on call order. FindFillers first takes bonus replays of
 * advertising spots, passing the remaining filler seconds by ref, and then fills what is left with
 * designs or programmatic content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.LoopGenerator.Enumerations;
using Elnero.Playback.LoopGenerator.Extensions;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;

namespace Elnero.Playback.LoopGenerator
{
    public partial class LoopGenerator : ILoopGenerator
    {
        /// <summary>
        /// Spreads the no-category spots through separatedSpots, removes them from freeSpots, and
        /// appends whatever free spots are still left at the end.
        /// </summary>
        private void PadWithNoCategorySpots(List<Spot> freeSpots, List<Spot> spotsWithNoCategory,
                                            List<Spot> separatedSpots)
        {
            // Intersect removes duplicates, so this branch is taken only when every no-category
            // spot is distinct and still free.
            if (spotsWithNoCategory.Intersect(freeSpots).Count() == spotsWithNoCategory.Count)
            {
                // These spots are appended as one block at the end. The whole freeSpots list is
                // then cleared, so the leftover check below finds nothing.
                separatedSpots.AddRange(spotsWithNoCategory);
                freeSpots.Clear();
            }
            else
            {
                for (var spotsWithNoCategoryIndex = 0; spotsWithNoCategoryIndex < spotsWithNoCategory.Count;
                     spotsWithNoCategoryIndex++)
                {
                    // The target is the spot's fraction of the no-category list, scaled to the
                    // current list length, which grows with each insert. Example: 2 spots into a
                    // list of 4 give round(0/2*4)=0, then round(1/2*5)=round(2.5)=2, because
                    // Math.Round rounds halves to even.
                    var index =
                        Math.Min((int) Math.Round((double) spotsWithNoCategoryIndex/spotsWithNoCategory.Count*
                                                  separatedSpots.Count), separatedSpots.Count);
                    separatedSpots.Insert(index, spotsWithNoCategory[spotsWithNoCategoryIndex]);
                    freeSpots.Remove(spotsWithNoCategory[spotsWithNoCategoryIndex]);
                }
            }

            // Some spots may still be remaining.
            // They are appended at the end, even if that makes a conflict.
            if (freeSpots.Any())
            {
                // Any free spot not placed above is logged by count and appended at the end.
                _logger.Info($"There was a bug and we still had {freeSpots.Count} spots to place.");
                separatedSpots.AddRange(freeSpots);
            }
        }

        /// <summary>
        /// Places oversaturated spots one booking at a time. For each booking it tries every
        /// rotation of evenly spaced start points and keeps the rotation whose nearest conflict is
        /// farthest away. Each chain head brings its followers along and is then removed from
        /// followedByChains.
        /// </summary>
        private void AddOversaturatedSpots(GhettoHashSet<Spot> oversaturatedSpots,
                                           IDictionary<Spot, List<Spot>> followedByChains,
                                           IDictionary<Spot, Dictionary<Spot, bool>> conflictsLookup,
                                           IList<Spot> separatedSpots)
        {
            // Spots sharing a BookingID are placed as one set, so they end up spread across the
            // loop relative to each other.
            foreach (var spotBookedTogetherGroup in oversaturatedSpots.Keys.GroupBy(x => x.BookingID).ToList())
            {
                var group = spotBookedTogetherGroup.ToList();
                while (group.Any())
                {
                    var groupCountPrevious = group.Count;

                    var spotsConflictsTuples = new List<List<Conflict>>();

                    var bestInsertionIndex = 0;

                    if (separatedSpots.Any())
                    {
                        // Fair generation.
                        // Instead of taking the whole loop list to define the possible insertion points,
                        // we normalize the available spots according to the current size of the group.
                        var step = (double) separatedSpots.Count/group.Count;
                        // a list containing the indexes where we should start putting the spots together
                        var startInsertionPosition = new List<int>();
                        for (var i = 0; i < group.Count; i++)
                        {
                            var insertionPosition = Math.Min((int) Math.Round(i*step), separatedSpots.Count);
                            startInsertionPosition.Add(insertionPosition);
                        }


                        // Each startShiftIndex rotates all start points together. This yields
                        // Count+1 candidate layouts, one per insertion gap.
                        for (var startShiftIndex = 0;
                             startShiftIndex < separatedSpots.Count + 1;
                             startShiftIndex++) // Always one more insertion point than spot
                        {
                            var bookingSpotsConflictsTuples = new List<Conflict>();

                            var startShiftCountForOffset = 0;

                            foreach (var spotsLinkedByBookingIDGroup in group)
                            {
                                var spotStartInsertionIndex = startInsertionPosition[startShiftCountForOffset];

                                // LoopLength and start index are different
                                // so the first insertion point will be wherever the first spot to insert should go
                                // but the spot order % (separatedSpots.Count + 1)
                                var idealInsertionIndex =
                                    (spotStartInsertionIndex + startShiftIndex)%(separatedSpots.Count + 1);


                                var conflict = GetClosestConflict(spotsLinkedByBookingIDGroup, idealInsertionIndex,
                                                                  separatedSpots, conflictsLookup);
                                bookingSpotsConflictsTuples.Add(conflict);

                                startShiftCountForOffset++;
                            }

                            // remove insertion points that would break a chain
                            var disallowedInsertionIndex = new List<int> {};
                            for (var i = 0; i < separatedSpots.Count; i++)
                            {
                                if (separatedSpots[i].FollowedByBookingID != null)
                                {
                                    // Gap i+1 sits between spot i and the spot it must be followed
                                    // by, so inserting there would split the chain.
                                    disallowedInsertionIndex.Add(i + 1);
                                }
                            }

                            // This drops the conflict entries for disallowed gaps. The list can
                            // end up shorter than the group, or empty.
                            var filteredConflicts =
                                bookingSpotsConflictsTuples.Where(x => !disallowedInsertionIndex.Contains(x.InsertionIndex))
                                                           .ToList();
                            spotsConflictsTuples.Add(filteredConflicts);
                        }


                        // Picks the rotation whose smallest distance is largest. The comparison is
                        // strict and starts at 0, so ties keep the earliest rotation. If no
                        // rotation has a positive minimum distance, bestInsertionIndex stays 0,
                        // meaning rotation 0.
                        var bestDistanceScore = 0;
                        for (var time = 0; time < spotsConflictsTuples.Count; time++)
                        {
                            var conflictsForStartIndex = spotsConflictsTuples[time];

                            if (!conflictsForStartIndex.Any()) continue;

                            var tempMin = conflictsForStartIndex.Min(x => x.Distance);
                            if (tempMin > bestDistanceScore)
                            {
                                bestDistanceScore = tempMin;
                                // bestInsertionIndex here is a rotation index into
                                // spotsConflictsTuples, not a position in separatedSpots.
                                bestInsertionIndex = time;
                            }
                        }
                    }
                    else
                    {
                        // With an empty loop, every group spot targets position 0. Inserting them
                        // in reverse below leaves them in group order.
                        spotsConflictsTuples.Add(
                            group.Select(x => new Conflict {Direction = ConflictDirection.Left, Distance = 0, InsertionIndex = 0})
                                 .ToList());
                    }

                    // we wait to the end to remove, instead of removing in the foreach
                    // otherwise, computing distances gives better quality (anti-fairness) results
                    if (spotsConflictsTuples.Any())
                    {
                        var selectedSpotsConflict = spotsConflictsTuples[bestInsertionIndex];
                        // Walking backwards pairs the j-th conflict with the j-th remaining group
                        // spot. Removing from the end keeps ElementAt valid for the lower
                        // positions still to be visited.
                        for (var indexSpotsConflict = selectedSpotsConflict.Count - 1;
                             indexSpotsConflict >= 0;
                             indexSpotsConflict--)
                        {
                            var mostOverSaturatedSpotWithWantedBonus = group.ElementAt(indexSpotsConflict);
                            separatedSpots.Insert(selectedSpotsConflict[indexSpotsConflict].InsertionIndex,
                                                  mostOverSaturatedSpotWithWantedBonus);
                            group.Remove(mostOverSaturatedSpotWithWantedBonus);

                            if (followedByChains.ContainsKey(mostOverSaturatedSpotWithWantedBonus))
                            {
                                var chainedSpots = followedByChains[mostOverSaturatedSpotWithWantedBonus];
                                for (var i = 0; i < chainedSpots.Count; i++)
                                {
                                    // The chained spots go directly after their head, in chain
                                    // order, so the chain stays contiguous.
                                    separatedSpots.Insert(
                                                          selectedSpotsConflict[indexSpotsConflict].InsertionIndex + i + 1,
                                                          chainedSpots[i]);
                                }

                                // Removing the entry stops this chain from being placed again by
                                // later users of followedByChains.
                                followedByChains.Remove(mostOverSaturatedSpotWithWantedBonus);
                            }
                        }
                    }


                    // If nothing was inserted this round, the while loop would never shrink the
                    // group. The warning is logged and the loop stops, leaving the rest of the
                    // group unplaced.
                    if (groupCountPrevious == group.Count)
                    {
                        _logger.Info(
                                     "WARNING: Logic proglem in LoopGenerator.AddOversaturatedSpots - no spots were inserted in the loop while verifying for conflicts");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts each multi-category spot at a gap as far as possible from a conflict. When
        /// no-category spots remain, one is placed right beside it.
        /// </summary>
        private static void AddMultipleCategorySpots(Dictionary<Spot, Dictionary<Spot, bool>> conflictsLookup,
                                                     List<Spot> freeSpots, List<Spot> spotsWithNoCategory,
                                                     List<Spot> spotsWithMultipleCategories, List<Spot> separatedSpots)
        {
            // A fixed seed makes tie-breaking between equally good gaps repeat identically from
            // run to run.
            var rnd = new Random(1000);

            // Use reverse for time and convert to a list so we can edit the collection while looping
            foreach (var spot in spotsWithMultipleCategories.OrderByDescending(x => x.DurationS).ToList())
            {
                var bestInsertionIndex = 0;
                var selectedDirection = ConflictDirection.Left;

                if (separatedSpots.Any())
                {
                    // Where do we need to insert the current spot so that it is the furthest from a conflict
                    var spotsConflictsTuples = new List<Conflict>();

                    // Every gap from 0 to Count, inclusive of both ends, is scored.
                    for (var insertionIndex = 0;
                         insertionIndex < separatedSpots.Count + 1;
                         insertionIndex++)
                    {
                        spotsConflictsTuples.Add(GetClosestConflict(spot, insertionIndex, separatedSpots, conflictsLookup));
                    }

                    var bestSpotScore = spotsConflictsTuples.Max(x => x.Distance);

                    var closestConflicts =
                        spotsConflictsTuples.Where(x => x.Distance == bestSpotScore).ToList();

                    // Insert the spot into the spots list
                    var randomOption = closestConflicts[rnd.Next(closestConflicts.Count)];
                    bestInsertionIndex = randomOption.InsertionIndex;
                    selectedDirection = randomOption.Direction;
                }

                // With an empty list, the spot goes to position 0 and the direction stays Left.
                separatedSpots.Insert(bestInsertionIndex, spot);

                freeSpots.Remove(spot);


                // Check to see if we put one no category spot on the left or the right of the chosen insertion point
                if (spotsWithNoCategory.Any())
                {
                    // Get the spot with no category
                    var noCategorySpot = spotsWithNoCategory.First();
                    spotsWithNoCategory.Remove(noCategorySpot);
                    freeSpots.Remove(noCategorySpot);

                    // With Left, inserting at the same index pushes the spot one place right, so
                    // the no-category spot sits before it. Otherwise the no-category spot sits
                    // right after it.
                    if (selectedDirection == ConflictDirection.Left)
                    {
                        separatedSpots.Insert(bestInsertionIndex, noCategorySpot);
                    }
                    else
                    {
                        separatedSpots.Insert(bestInsertionIndex + 1, noCategorySpot);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts each followedBy chain as one contiguous block, at the allowed gap farthest from
        /// a conflict.
        /// </summary>
        private static void AddFollowedbyChains(Dictionary<Spot, List<Spot>> followedByChains,
                                                Dictionary<Spot, Dictionary<Spot, bool>> conflictsLookup,
                                                List<Spot> separatedSpots)
        {
            foreach (var chain in followedByChains)
            {
                var chainSpots = new List<Spot> {chain.Key};
                chainSpots.AddRange(chain.Value);

                if (separatedSpots.Any())
                {
                    // The head of the chain temporarily carries the categories of the last chained spot as well
                    var originalCategories = chain.Key.ContentCategories.ToList();
                    // The head is scored with its own categories plus the last follower's. A
                    // single GetClosestConflict call can then account for categories at both ends
                    // of the block.
                    var chainCategories = originalCategories.Union(chain.Value.Last().ContentCategories).ToList();
                    chain.Key.UpdateContentCategories(chainCategories);

                    var chainConflicts = new List<Conflict>();
                    for (var insertionIndex = 0;
                         insertionIndex < separatedSpots.Count + 1;
                         insertionIndex++)
                    {
                        chainConflicts.Add(GetClosestConflict(chain.Key, insertionIndex, separatedSpots, conflictsLookup));
                    }

                    // The head's original categories are restored before insertion, so the merged
                    // list only affects scoring.
                    chain.Key.UpdateContentCategories(originalCategories);

                    // remove insertion points that would break a chain
                    var disallowedInsertionIndex = new List<int>();
                    for (var i = 0; i < separatedSpots.Count; i++)
                    {
                        if (separatedSpots[i].FollowedByBookingID != null)
                        {
                            disallowedInsertionIndex.Add(i + 1);
                        }
                    }

                    // OrderByDescending is stable, so ties go to the lowest gap. If every gap is
                    // disallowed, FirstOrDefault yields 0 and the chain goes first.
                    var bestInsertionIndex =
                        chainConflicts.Where(x => !disallowedInsertionIndex.Contains(x.InsertionIndex))
                                      .OrderByDescending(x => x.Distance)
                                      .Select(x => x.InsertionIndex)
                                      .FirstOrDefault();
                    separatedSpots.InsertRange(bestInsertionIndex, chainSpots);
                }
                else
                {
                    separatedSpots.AddRange(chainSpots);
                }
            }
        }

        /// <summary>
        /// Returns the bonus and filler spots for a loop. The time budget is the loop length,
        /// optionally capped by the channel duration, minus the booked seconds.
        /// </summary>
        private Fillers FindFillers(DateTime time, ISpotFactory spotFactory, ChannelSubLoop channelLoop,
            int totalChannelDuration, int bookedSpotsDurationInSeconds, IList<Spot> spots,
            IDictionary<Spot, List<Spot>> followedByChains, IEnumerable<Design> fillerDesigns,
            IList<Design> fallbackBundle, Loop baseLoop)
        {
            var bonusSpots = new List<Spot>();
            var fillerSpots = new List<Spot>();

            var remainingSeconds = baseLoop.LengthS;

            // When the loop belongs to a channel, we do not go past the channel's total duration.
            if (channelLoop.ChannelID != Guid.Empty && totalChannelDuration != 0)
            {
                // The cap applies only for a real channel with a non-zero total duration. Example:
                // a 300s loop on a 240s channel gives a budget of 240.
                remainingSeconds = Math.Min(totalChannelDuration, remainingSeconds);
            }

            // This can be zero or negative when booked content already fills the loop.
            var fillersTimeAvailable = remainingSeconds - bookedSpotsDurationInSeconds;

            var allActiveDesigns = GetActiveDesigns(fillerDesigns, time);

            if (!allActiveDesigns.Any())
            {
                if (baseLoop.UseProgrammaticForUnsoldTime)
                {
                    // Bonus spots are generated first because they reduce fillersTimeAvailable
                    // through ref. The programmatic fillers then get only what is left.
                    bonusSpots.AddRange(GenerateBookedContentBonusSpots(baseLoop, spots, spotFactory, followedByChains, ref fillersTimeAvailable));

                    // if there is no filler for the time, and the channel is no using filler content, then we use unsold time as programmatic content
                    fillerSpots.AddRange(GenerateProgrammaticFillerSpots(spotFactory, channelLoop, baseLoop, spots, fillersTimeAvailable, fallbackBundle));
                }
                else if (baseLoop.ReservedProgrammaticContentDurationInSeconds > 0)
                {
                    // 09/10/2016 : the channel has a programmatic reserved time : we fill this time with programmatic content even if there is no more time available
                    fillerSpots.AddRange(GenerateProgrammaticFillerSpots(spotFactory, channelLoop, baseLoop, spots, baseLoop.ReservedProgrammaticContentDurationInSeconds, fallbackBundle));
                }
            }
            else
            {
                // BONUS PLAYS
                // if we want to add bonus plays, there is a slice of time (e.g. 10%) reserved, we need to remove these
                bonusSpots.AddRange(GenerateBookedContentBonusSpots(baseLoop, spots, spotFactory, followedByChains,
                    ref fillersTimeAvailable));

                // Now actually find the filler spots
                fillerSpots.AddRange(FindFillers(spotFactory, channelLoop, baseLoop, allActiveDesigns,
                    fillersTimeAvailable));
            }


            return new Fillers(bonusSpots, fillerSpots);
        }

        /// <summary>
        /// Adds replays of advertising spots, with their chains, into a bonus share of the loop. It
        /// round-robins through candidates until time runs out or no candidate can still play, and
        /// deducts what it uses from the caller's filler budget.
        /// </summary>
        private static IEnumerable<Spot> GenerateBookedContentBonusSpots(Loop baseLoop,
            IList<Spot> spots,
            ISpotFactory spotFactory,
            IDictionary<Spot, List<Spot>> followedByChains,
            ref int availableSecondsForFillers)
        {
            var localSpots = new List<Spot>();
            // A zero percentage or zero repetition limit turns bonus plays off entirely.
            if (baseLoop.BookedContentBonusPlaysMaxPercentage == 0 || baseLoop.BookedContentBonusPlaysMaxRepetition == 0)
            {
                return localSpots;
            }

            var percentageBonusPlays = (double) baseLoop.BookedContentBonusPlaysMaxPercentage/100;
            var totalProgrammaticSeconds = baseLoop.LengthS - baseLoop.ReservedProgrammaticContentDurationInSeconds; // play bonus only if not reserved programmatic
            // Example: 10% of a 600s loop with 0 reserved seconds gives 60 bonus seconds.
            var bonusSecondsToFill = (percentageBonusPlays*totalProgrammaticSeconds);

            var advertisingSpots = spots.Where(x => x.ContentBookingType == ContentBookingType.Advertising).ToList();
            var pricedBookedSpotsDuration =
                advertisingSpots.Sum(x => x.DurationS); // = duration of all the spot by buyers 

            // Booked advertising counts against the bonus share. In the example, 45s of
            // advertising leaves 15s, further capped by the filler time. A negative result skips
            // the loop below.
            var loopTimeForBonusPlays = Math.Min(bonusSecondsToFill - pricedBookedSpotsDuration, availableSecondsForFillers);

            // we take candidate bonus spots that weren't in a chain
            var candidateBonus = advertisingSpots
                .Where(x => !followedByChains.Values.SelectMany(y => y).Contains(x)) 
                .ToList();

            if (candidateBonus.Any())
            {
                // Each bundle, keyed by its first design's BundleID, starts at its number of
                // booked candidate spots. The repetition limit therefore covers booked plays plus
                // bonus plays.
                var candidateSpotsCountByBundle = candidateBonus
                    .GroupBy(x => x.Bundle.First().BundleID)
                    .ToDictionary(g => g.Key, g => g.Count()); // mapping bundle/current count
                var candidateSpotsQueue = new Queue<Spot>(candidateBonus.ToList().Randomize());
                while (loopTimeForBonusPlays > 0)
                {
                    // The queue is never empty here, because every dequeued spot is enqueued again
                    // at once.
                    var candidate = candidateSpotsQueue.Dequeue(); // take the first spot away, and put it back at the end of the queue
                    candidateSpotsQueue.Enqueue(candidate);        // it will be used last and also give a second chance if it can be used
                    
                    // we have the spots and the spots in the chain that are bonus
                    var spotsToPlay = new List<Spot> {candidate};
                    if (followedByChains.ContainsKey(candidate))
                    {
                        spotsToPlay.AddRange(followedByChains[candidate]);
                    }

                    var spotsToPlayTotalDuration = spotsToPlay.Sum(x => x.DurationS);
                    if (CanPlayBonusBookedContent(candidateSpotsCountByBundle, candidate.Bundle.First().BundleID, spotsToPlayTotalDuration, baseLoop.BookedContentBonusPlaysMaxRepetition, loopTimeForBonusPlays))
                    {
                        foreach (var chainedSpot in spotsToPlay)
                        {
                            var newBonusSpot = spotFactory.Create(chainedSpot.DurationS, new List<Design>(chainedSpot.Bundle),
                                null, 1, chainedSpot.FollowedByBookingID,
                                chainedSpot.ChannelID, chainedSpot.ChannelOrder,
                                chainedSpot.ChannelDuration, true, 
                                chainedSpot.SeparationCategoryIDs);
                            localSpots.Add(newBonusSpot);
                        }

                        // Example: repetition limit 3 and a bundle with 2 candidates. The count
                        // goes 2→3→4, allowing two bonus plays before 4<=3 fails.
                        candidateSpotsCountByBundle[candidate.Bundle.First().BundleID]++;

                        loopTimeForBonusPlays -= spotsToPlayTotalDuration;
                        // The deduction reaches FindFillers through ref.
                        availableSecondsForFillers = availableSecondsForFillers - spotsToPlayTotalDuration;
                    }

                    //everything is used
                    if (!candidateSpotsQueue.Any(x=> CanPlayBonusBookedContent(candidateSpotsCountByBundle, x.Bundle.First().BundleID, x.DurationS + (followedByChains.ContainsKey(x) ? followedByChains[x].Sum(y => y.DurationS) : 0), baseLoop.BookedContentBonusPlaysMaxRepetition, loopTimeForBonusPlays)))
                    {
                        break;
                    }
                }
            }
            return localSpots;
        }

        /// <summary>
        /// The indexer throws if bundleID is not a key. Callers pass bundles of candidate spots,
        /// which are all keys.
        /// </summary>
        private static bool CanPlayBonusBookedContent(IDictionary<Guid, int> candidateSpotsCountByBundle, Guid bundleID, int spotDurationInSeconds, int bookedContentBonusMaxRepetitions, double loopTimeForBonusPlays)
        {
            return candidateSpotsCountByBundle[bundleID] <= bookedContentBonusMaxRepetitions &&
                   spotDurationInSeconds <= loopTimeForBonusPlays;
        }
    }
}
