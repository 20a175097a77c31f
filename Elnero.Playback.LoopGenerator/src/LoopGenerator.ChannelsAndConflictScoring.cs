/*
 * Builds and reorders playback loops so that spots sharing a content category or the same
 * non-filler bundle end up far apart. GenerateConflictsLookup precomputes a pairwise conflict
 * table once; ScoreLoop walks the loop and, through ClosestConflictInternal, records for every
 * conflicting spot its distance to the nearest conflicting spot, wrapping around the ends because
 * the loop repeats. TweakLoop runs a seeded random hill climb over that score, swapping spots of
 * the same booking type. HandleChannelSplitting routes a channel's result either straight into the
 * main list or across its sub-loops, updating the shared _previousLoopLastSpot field and the
 * futureSubloops dictionary keyed by channel order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Elnero.Playback.LoopGenerator.Enumerations;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;

namespace Elnero.Playback.LoopGenerator
{
    public partial class LoopGenerator : ILoopGenerator
    {
        /// <summary>
        /// Flattens what a slave player needs into one list in a fixed order: base-loop spots, then
        /// at most one filler spot carrying every filler design, then whatever
        /// AddEmergencyMessagesToLoop returns, then one take-over spot per message.
        /// </summary>
        private List<Spot> GenerateSlavePlaylist(IEnumerable<EmergencyMessage> emergencyMessages, IEnumerable<TakeOverMessage> takeOverMessages, IList<Design> fillerDesigns, Loop baseLoop, ISpotFactory spotFactory)
        {
            List<Spot> completeLoop = baseLoop.Spots.ToList();

            if (fillerDesigns.Any())
            {
                var fillerSpot = spotFactory.Create(0, fillerDesigns, Guid.Empty, 1.0f, null, Guid.Empty, 0, 0, false, null);

                completeLoop.Add(fillerSpot);
            }

            IEnumerable<EmergencyMessage> availableEmergencyMessages = FilterAvailableEmergencyMessages(emergencyMessages, spotFactory);
            // Take-over duration is the whole seconds between start and end; the cast truncates,
            // so 90.7 s becomes 90.
            List<Spot> takeOverSpots = takeOverMessages.Select(x => spotFactory.CreateTakeOverSpot(x, (int)(x.EndUTC - x.StartUTC).TotalSeconds, x.Designs, Guid.Empty, 1, 0, false, null)).ToList();

            completeLoop = AddEmergencyMessagesToLoop(spotFactory, availableEmergencyMessages, completeLoop);

            completeLoop.AddRange(takeOverSpots);

            return completeLoop;
        }

        /// <summary>
        /// Reserves an empty entry in futureSubloops for every channel order of the channel, but
        /// only when the channel really is split (some sub-loop has a different order).
        /// Dictionary.Add throws if a channel order is already present, so this must run at most
        /// once per channel.
        /// </summary>
        private static void MarkSubLoopsAsProcessed(ILookup<Guid, ChannelSubLoop> subloopsChannelGroups, IDictionary<int, IEnumerable<Spot>> futureSubloops, ChannelSubLoop channelLoop)
        {
            if (subloopsChannelGroups[channelLoop.ChannelID].Any(x => x.ChannelOrder != channelLoop.ChannelOrder))
            {
                foreach (var subloop in subloopsChannelGroups[channelLoop.ChannelID])
                {
                    futureSubloops.Add(subloop.ChannelOrder, new List<Spot>());
                }
            }            
        }
        
        /// <summary>
        /// Merges one channel's generated spots into result. For a split channel only the sub-loop
        /// matching this channel order goes out now; the other sub-loops are parked in
        /// futureSubloops under their own channel order. _previousLoopLastSpot is moved to the last
        /// spot emitted so the next conflict pass can compare across the boundary.
        /// </summary>
        private void HandleChannelSplitting(ISpotFactory spotFactory, List<Spot> result, ILookup<Guid, ChannelSubLoop> subloopsChannelGroups, Dictionary<int, IEnumerable<Spot>> futureSubloops, ChannelSubLoop channelLoop, List<Spot> channelResult)
        {
            ChannelSubLoop[] channelSubLoops = subloopsChannelGroups[channelLoop.ChannelID].ToArray();
            if (channelSubLoops.Length > 1)
            {
                // An empty channel still claims its channel orders, so each order of the channel
                // gets an empty entry in futureSubloops.
                if (!channelResult.Any())
                {
                    MarkSubLoopsAsProcessed(subloopsChannelGroups, futureSubloops, channelLoop);
                    return;
                }

                // Create sub-loops...

                var subLoops = SplitChannelInSubLoops(spotFactory, futureSubloops, channelResult, channelSubLoops);

                // Accumulate in the main list, for immediate result...

                var subLoopsOutOfFolder = subLoops.Where(x => x.SubLoopDef.ChannelOrder == channelLoop.ChannelOrder);

                result.AddRange(subLoopsOutOfFolder.SelectMany(x => x.GetSpots()));

                // This tests result, not the spots just added, so result.Last() may be a spot from
                // an earlier channel when this order contributed none.
                if (result.Any())
                {
                    _previousLoopLastSpot = result.Last();
                }
                
                // Accumulate in the dictionary, for future use...     

                foreach (var subLoop in subLoops.Where(x => x.SubLoopDef.ChannelOrder != channelLoop.ChannelOrder))
                {
                    futureSubloops.Add(subLoop.SubLoopDef.ChannelOrder, subLoop.GetSpots());
                }
            }
            else
            {
                result.AddRange(channelResult);
                if (channelResult.Any())
                {
                    _previousLoopLastSpot = channelResult.Last();
                }
            }
        }
        
        /// <summary>
        /// Random-swap hill climb that spreads out conflicting spots. Members of followedByChains
        /// (keys and their followers) stay fixed; each step swaps two free spots of the same
        /// booking type in a copy and keeps the copy only if the smallest conflict distance grows,
        /// or stays equal while the weighted average grows. Stops after 250 steps or 3 s, whichever
        /// comes first. The caller's list is never reordered in place; with no accepted swap the
        /// same instance is returned.
        /// </summary>
        private List<Spot> TweakLoop(List<Spot> completeLoop, Dictionary<Spot, List<Spot>> followedByChains)
        {
            const int MaxLoopOptimizationSteps = 250;
            const long MaxLoopOptimizationMilliseconds = 3000;

            var sw = new Stopwatch();
            sw.Start();

            // Weights for the score: each conflicting spot adds sqrt(distance) times its weight,
            // so an ad at distance 4 adds 2 × 3 = 6 and an editorial spot at distance 9 adds 3 × 2
            // = 6. The square root makes gains at small distances count more than gains at large
            // ones.
            var distanceScoreRatio = new Dictionary<ContentBookingType, int>
            {
                {
                    ContentBookingType.Advertising, 3
                },
                {
                    ContentBookingType.Editorial, 2
                },
                {
                    ContentBookingType.Filler, 1
                },
                {
                    ContentBookingType.Unknown, 1
                },
            };

            // split out the followed by chains see if you can reduce the 
            // total distance by moving them closer
            var allFollowedBy = followedByChains.Keys.ToList();
            allFollowedBy.AddRange(followedByChains.SelectMany(x => x.Value));

            var conflictsLookup = GenerateConflictsLookup(completeLoop);

            // Fixed seed: the same input yields the same swap sequence on every run, unless the
            // time limit cuts the run short at a different step.
            var rnd = new Random(1000);

            // remaining unlinked spots (only eligible for swapping)
            var spotsToSwap = completeLoop.Except(allFollowedBy).ToList();

            // number of successful swaps that reduced the score
            var successfulSwaps = 0;

            // current score for the loop
            var loopScore = ScoreLoop(completeLoop, conflictsLookup);
            // Nothing to improve when no spot conflicts or every spot is chained, so the loop is
            // returned unchanged and nothing is logged.
            if (loopScore.Count == 0 || spotsToSwap.Count == 0)
            {
                return completeLoop;
            }

            var spotsWithConflict = loopScore.Count;
            var totalDistanceModified = loopScore.Sum(x => Math.Sqrt(x.Value.Distance) * distanceScoreRatio[x.Key.ContentBookingType]);
            var minDist = loopScore.Min(x => x.Value.Distance);
            var maxDist = loopScore.Max(x => x.Value.Distance);
            var avgDist = totalDistanceModified / loopScore.Count;

            _logger.Info(string.Format("Optimizing loop over {5} steps. Spots that share categories: {1}, Total distance: {0}. Average: {2:#.##}. Min: {3}. Max: {4}.", totalDistanceModified, spotsWithConflict, avgDist, minDist, maxDist, MaxLoopOptimizationSteps));

            // work copy of the complete loop
            var loopWorkCopy = loopScore;

            // Set after an accepted swap so the next iteration rescores the new order; otherwise
            // the previous score is reused.
            var scoreLoopInLoop = false;

            for (var iter = 0; iter < MaxLoopOptimizationSteps && sw.ElapsedMilliseconds < MaxLoopOptimizationMilliseconds; iter++)
            {
                // Each step works on a fresh copy, so a rejected swap is simply dropped.
                var loopWork = completeLoop.ToList();

                if (scoreLoopInLoop)
                {
                    loopWorkCopy = ScoreLoop(loopWork, conflictsLookup);    
                }

                scoreLoopInLoop = false;

                if (loopWorkCopy.Count == 0)
                {
                    // no conflicts to work with, we are as good as we will get this run through
                    break;
                }

                // work out the average distance across the loop of all spots
                var distance = loopWorkCopy.Sum(x => Math.Sqrt(x.Value.Distance) * distanceScoreRatio[x.Key.ContentBookingType]);
                var min = loopWorkCopy.Min(x => x.Value.Distance);
                var avg = distance / loopWorkCopy.Count;

                // The first candidate is drawn from all free spots and the second from free spots
                // of the same booking type; a spot with no same-type partner uses up the step
                // without a swap.
                var index = rnd.Next(spotsToSwap.Count);

                var swapSpot1 = spotsToSwap[index];
                var swapSpot1Type = swapSpot1.ContentBookingType;

                // random swap (only swap within bookings types e.g. Ad x Ad)
                var isSwapable = spotsToSwap.Where(x => x != swapSpot1 && x.ContentBookingType == swapSpot1Type).ToList();
                if (isSwapable.Count == 0)
                {
                    continue;
                }

                index = rnd.Next(isSwapable.Count);
                var swapSpot2 = isSwapable[index];

                // swap the two items...
                var loopWorkIndex = completeLoop.IndexOf(swapSpot1);
                // Both indexes come from completeLoop, which loopWork copies, so they are valid
                // positions in loopWork too.
                var swap2Index = completeLoop.IndexOf(swapSpot2);

                var swapper = loopWork[loopWorkIndex];
                loopWork[loopWorkIndex] = loopWork[swap2Index];
                loopWork[swap2Index] = swapper;

                // gets the new score of this loop...
                var newLoopScore = ScoreLoop(loopWork, conflictsLookup);
                
                // Check if moving over had an impact... recalc the average
                var distanceNew = newLoopScore.Sum(x => Math.Sqrt(x.Value.Distance) * distanceScoreRatio[x.Key.ContentBookingType]);
                // Acceptance test: a larger minimum means the worst-placed conflict moved apart.
                // Example: a minimum going from 2 to 3 is accepted even if the average drops,
                // while 2 to 2 is accepted only if the weighted average rises.
                var minNew = newLoopScore.Min(x => x.Value.Distance);
                var avgNew = distanceNew / newLoopScore.Count;

                // if we have a new min option take the move... or same min, but better average!
                if (minNew > min || (minNew == min && avgNew > avg))
                {
                    successfulSwaps++;
                    completeLoop = loopWork;
                    scoreLoopInLoop = true;
                    continue;
                }
            }

            // Final score of the chosen order, used only for the summary log.
            loopScore = ScoreLoop(completeLoop, conflictsLookup);

            spotsWithConflict = loopScore.Count;
            totalDistanceModified = loopScore.Sum(x => Math.Sqrt(x.Value.Distance) * distanceScoreRatio[x.Key.ContentBookingType]);
            minDist = loopScore.Min(x => x.Value.Distance);
            maxDist = loopScore.Max(x => x.Value.Distance);
            avgDist = totalDistanceModified / loopScore.Count;

            _logger.Info(string.Format("Done optimizing. Did {5} changes. Spots that share categories: {1}, Total distance: {0}. Average: {2:#.##}. Min: {3}. Max: {4}.", totalDistanceModified, spotsWithConflict, avgDist, minDist, maxDist, successfulSwaps));

            sw.Stop();
            _logger.Info($"Running through {MaxLoopOptimizationSteps} steps took {sw.ElapsedMilliseconds}ms.");

            return completeLoop;
        }
        
        /// <summary>
        /// Maps each spot that has at least one conflicting spot elsewhere in the loop to its
        /// nearest conflict; spots with no conflict anywhere are left out, so Count is the number
        /// of conflicting spots. Every spot must have an entry in conflictsLookup and appear only
        /// once in the list, since Dictionary.Add throws on a repeated key.
        /// </summary>
        internal static Dictionary<Spot, Conflict> ScoreLoop(IList<Spot> loopWorkCopy, IDictionary<Spot, Dictionary<Spot, bool>> conflictsLookup)
        {
            var spots = new Dictionary<Spot, Conflict>();
            for (var i = 0; i < loopWorkCopy.Count; i++)
            {
                var ad = loopWorkCopy[i];

                var closestConflict = GetClosestConflictWithoutInsert(ad, i, loopWorkCopy, conflictsLookup);
                
                if (closestConflict.Distance != int.MaxValue)
                {
                    spots.Add(ad, closestConflict);
                }
            }

            return spots;
        }

        /// <summary>
        /// Distance for a spot not yet in the list, as if inserted at tentativeIndex: the spot
        /// currently there becomes its right neighbour, so rightIndex starts at tentativeIndex
        /// itself and all Count spots are candidates. A tentativeIndex equal to Count means
        /// appending, and the right side then wraps to index 0.
        /// </summary>
        internal static Conflict GetClosestConflict(Spot ad, int tentativeIndex, IList<Spot> separatedAds, IDictionary<Spot, Dictionary<Spot, bool>> conflictsLookup)
        {
            var leftIndex = tentativeIndex - 1;
            if (leftIndex < 0)
            {
                leftIndex = separatedAds.Count - 1;
            }

            var rightIndex = tentativeIndex;
            if (rightIndex >= separatedAds.Count)
            {
                rightIndex = 0;
            }

            var adSpotCount = separatedAds.Count;

            return ClosestConflictInternal(ad, tentativeIndex, separatedAds, conflictsLookup, adSpotCount, leftIndex, rightIndex);
        }

        /// <summary>
        /// Distance for a spot already at spotIndex: the search starts one step to each side,
        /// wrapping at both ends, and the spot itself is excluded, leaving Count - 1 others.
        /// </summary>
        internal static Conflict GetClosestConflictWithoutInsert(Spot ad, int spotIndex, IList<Spot> separatedAds, IDictionary<Spot, Dictionary<Spot, bool>> conflictsLookup)
        {
            var leftIndex = spotIndex - 1;

            if (leftIndex < 0)
            {
                leftIndex = separatedAds.Count - 1;
            }

            var rightIndex = spotIndex + 1;
            if (rightIndex >= separatedAds.Count)
            {
                rightIndex = 0;
            }

            var maxIndex = separatedAds.Count - 1;
            var adSpotsAvailable = maxIndex;

            return ClosestConflictInternal(ad, spotIndex, separatedAds, conflictsLookup, adSpotsAvailable, leftIndex, rightIndex);
        }

        /// <summary>
        /// Searches outward alternately, left first, for otherSpotCount steps, stopping at the
        /// first conflict found. Because both sides advance in step, the first hit is the nearest
        /// and a left hit wins a tie. Example with 5 spots and spotIndex 0: it checks index 4
        /// (distance 1), then 1 (1), 3 (2) and 2 (2), covering all four others. With no hit both
        /// distances stay int.MaxValue and a Left conflict carrying that distance is returned,
        /// which ScoreLoop treats as no conflict.
        /// </summary>
        private static Conflict ClosestConflictInternal(Spot ad, int spotIndex, IList<Spot> separatedAds, IDictionary<Spot, Dictionary<Spot, bool>> conflictsLookup, int otherSpotCount, int leftIndex, int rightIndex)
        {
            var searchLeft = true;

            var leftDistance = 1;
            var rightDistance = 1;

            // we initialize the left and right distances 
            // with the max value...

            var leftConflict = int.MaxValue;
            var rightConflict = int.MaxValue;

            for (var j = 0; j < otherSpotCount; j++)
            {
                if (searchLeft && leftConflict == int.MaxValue)
                {
                    if (conflictsLookup[ad][separatedAds[leftIndex]])
                    {
                        leftConflict = leftDistance;
                        break;
                    }

                    leftDistance++;
                    leftIndex--;
                    if (leftIndex < 0)
                    {
                        leftIndex = separatedAds.Count - 1;
                    }
                }
                else if (!searchLeft && rightConflict == int.MaxValue)
                {
                    if (conflictsLookup[ad][separatedAds[rightIndex]])
                    {
                        rightConflict = rightDistance;
                        break;
                    }

                    rightDistance++;
                    rightIndex++;
                    if (rightIndex >= separatedAds.Count)
                    {
                        rightIndex = 0;
                    }
                }

                searchLeft = !searchLeft;
            }

            // the less the number, the closer the conflict is...
            // we will return the one that's closer...
            if (leftConflict > rightConflict)
            {
                // Right is chosen only when strictly closer.
                return new Conflict
                {
                    InsertionIndex = spotIndex,
                    Distance = rightConflict,
                    Direction = ConflictDirection.Right
                };
            }

            return new Conflict
            {
                InsertionIndex = spotIndex,
                Distance = leftConflict,
                Direction = ConflictDirection.Left
            };
        }
        
        /// <summary>
        /// Two different spots conflict when their content categories overlap or they share the
        /// first bundle ID, unless that ID is FillerBundleID; a spot never conflicts with itself.
        /// Builds the full n × n table once so scoring only looks pairs up; spots must be distinct
        /// keys.
        /// </summary>
        private static Dictionary<Spot, Dictionary<Spot, bool>> GenerateConflictsLookup(List<Spot> adSpots)
        {
            var conflictsLookup = new Dictionary<Spot, Dictionary<Spot, bool>>();
            foreach (var spot in adSpots)
            {
                var dict = new Dictionary<Spot, bool>();
                var spotWorkingIds = spot.ContentCategories.ToList();

                // The bundle ID is appended to the category list so that a single intersection
                // test covers both the category rule and the same-bundle rule.
                if (spot.Bundle.Any() && spot.Bundle.First().BundleID != FillerBundleID)
                {                    
                    spotWorkingIds.Add(spot.Bundle.First().BundleID);
                }

                foreach (var other in adSpots)
                {
                    if (spot == other)
                    {
                        dict.Add(other, false);
                        continue;
                    }

                    var otherWorkingIds = other.ContentCategories.ToList();

                    if (other.Bundle.Any() && other.Bundle.First().BundleID != FillerBundleID)
                    {
                        otherWorkingIds.Add(other.Bundle.First().BundleID);
                    }

                    dict.Add(other, spotWorkingIds.Intersect(otherWorkingIds).Any());
                }

                conflictsLookup.Add(spot, dict);
            }

            return conflictsLookup;
        }       
    }
}
