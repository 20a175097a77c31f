/*
 * Builds the spot order for one channel's loop. Filler designs are chosen to use up leftover
 * seconds, or programmatic spots are generated for that time. Booked and filler spots are then
 * merged by rank. Next, adjacency conflicts are repaired, including the seam with the previous
 * loop. Finally the channel result is spread across its sub-loops. FindFillers keeps its category
 * and bundle queues and the priority moving average in instance fields, so each call carries on
 * the rotation and balance left by the previous call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.LoopGenerator.Enumerations;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;

namespace Elnero.Playback.LoopGenerator
{
    public partial class LoopGenerator : ILoopGenerator
    {
        /// <summary>
        /// Greedily fills availableSecondsForFillers with single-design spots. It walks the
        /// combined bundle/category queue and takes the first fitting, unused design. A chosen
        /// category or bundle moves to the back of its queue, and the moving average is updated
        /// after each pick.
        /// </summary>
        private IEnumerable<Spot> FindFillers(ISpotFactory spotFactory, ChannelSubLoop channelLoop, Loop baseLoop, IList<Design> fillerDesigns, int availableSecondsForFillers)
        {
            var result = new List<Spot>();
            // Stands in for the length of any design whose DurationMs is 0, both in the fit test
            // and in the created spot.
            var typicalSpotLengthSeconds = ComputeTypicalFillerSpotLength(baseLoop);
            // Returns before RefreshCategorizedContent runs, so an empty design list leaves the
            // shared queues and dictionaries untouched.
            if (!fillerDesigns.Any())
            {
                return result;
            }
            // Seconds are compared in milliseconds: with 30 s left, only designs up to 30000 ms
            // qualify. Zero-duration designs always pass this filter.
            var eligibleFillerDesigns = fillerDesigns.Where(x => x.DurationMs <= availableSecondsForFillers * 1000).ToList();
            // A design whose BundleID equals FillerBundleID is treated as loose category content;
            // any other BundleID marks it as part of a bundle.
            var categorizedFillerDesigns = eligibleFillerDesigns.Where(x => x.BundleID == FillerBundleID).ToList();
            var bundledFillerDesigns = eligibleFillerDesigns.Where(x => x.BundleID != FillerBundleID).ToList();
            RefreshCategorizedContent(categorizedFillerDesigns, _fillerContentCategoryQueue, _fillerCategorizedDesigns, false);
            RefreshCategorizedContent(bundledFillerDesigns, _fillerContentBundleQueue, _fillerBundledDesigns, true);
            // Bundles come first, so they are tried before categories. This is a local copy, so
            // the scan can drop entries without touching the shared queues.
            var categoryQueue = _fillerContentBundleQueue.Concat(_fillerContentCategoryQueue).ToList();
            // Keys must be distinct across the two dictionaries, since ToDictionary throws on a
            // duplicate key.
            var categorizedDesigns = _fillerCategorizedDesigns.Concat(_fillerBundledDesigns)
                                                            .ToDictionary(x => x.Key, x => x.Value);
            // Holds designs already placed in this pass; they are skipped until the pass is reset.
            var fillerDesignIDsUsedThisLoop = new List<Guid>();
            var hasDrawnContent = false;

            var targetedPriorityFillersPercentage = _priorityFillersPercentage;

            while (true)
            {
                if (availableSecondsForFillers == 0)
                {
                    break;
                }
                // Tests raw DurationMs only, so a zero-duration design always counts as fitting.
                if (!eligibleFillerDesigns.Any(x => x.DurationMs <= availableSecondsForFillers * 1000))
                {
                    break; // Nothing to fit so break
                }
                Design nextDesign = null;
                // Example: with the average at 0.2 and the target at 0.3, the scan looks only at
                // priority designs first.
                var prioritize = _priorityFillersMovingAverage < targetedPriorityFillersPercentage;
                var i = 0;
                // Scans categories in queue order; the first category that yields a design wins
                // and ends the scan.
                while (i < categoryQueue.Count)
                {
                    var currentCategoryID = categoryQueue[i];
                    var availableDesigns = categorizedDesigns[currentCategoryID];

                    if (prioritize)
                    {
                        nextDesign = availableDesigns.FirstOrDefault(d =>
                        {
                            if (d.IsPriority)
                            {
                                var durationMilliseconds = d.DurationMs != 0 ? d.DurationMs : typicalSpotLengthSeconds * 1000; // If design duration is 0, apply typical spot length.
                                return durationMilliseconds <= availableSecondsForFillers * 1000 && fillerDesignIDsUsedThisLoop.All(x => x != d.DesignID); // Only reuse a Design if there is no other alternative.
                            }
                            return false;
                        });
                    }
                    else
                    {
                        nextDesign = availableDesigns.FirstOrDefault(d =>
                        {
                            var durationMilliseconds = d.DurationMs != 0 ? d.DurationMs : typicalSpotLengthSeconds * 1000; // If design duration is 0, apply typical spot length.
                            // Only reuse a Design if there is no other alternative.
                            return (durationMilliseconds <= availableSecondsForFillers * 1000) && fillerDesignIDsUsedThisLoop.All(x => x != d.DesignID);
                        });
                    }
                    i++;
                    // If no category has a fitting priority design, the scan restarts from index 0
                    // without the priority filter, so priority is a preference rather than a
                    // requirement.
                    if (prioritize && i == categoryQueue.Count && nextDesign == null)
                    {
                        prioritize = false;
                        i = 0;
                        continue;
                    }
                    if (nextDesign != null)
                    {
                        // A bundle that supplied a design is dropped from the local queue without
                        // being re-added, so it is not tried again until the pass resets. It also
                        // goes to the back of the shared bundle queue for later calls.
                        if (_fillerContentBundleQueue.Contains(currentCategoryID))
                        {
                            categoryQueue.Remove(currentCategoryID);
                            _fillerContentBundleQueue.Remove(currentCategoryID);
                            _fillerContentBundleQueue.Add(currentCategoryID);
                        }
                        else
                        {
                            // A category is moved to the back of both the local and the shared
                            // queue, giving round-robin order within and across calls.
                            categoryQueue.Remove(currentCategoryID);
                            categoryQueue.Add(currentCategoryID);
                            _fillerContentCategoryQueue.Remove(currentCategoryID);
                            _fillerContentCategoryQueue.Add(currentCategoryID);
                        }
                        hasDrawnContent = true;
                        // Moving the design to the end of its list lets the other designs in the
                        // category come first next time.
                        availableDesigns.Remove(nextDesign);
                        availableDesigns.Add(nextDesign);
                        fillerDesignIDsUsedThisLoop.Add(nextDesign.DesignID);
                        // Every other design in the same bundle is marked used, so none of them
                        // can be picked on its own later in this pass.
                        if (nextDesign.BundleID != FillerBundleID)
                        {
                            // This design belongs to a bundle, let's pull the other designs, so they play in order.
                            var designIDs = bundledFillerDesigns.Where(x => x.BundleID == nextDesign.BundleID && x.DesignID != nextDesign.DesignID)
                                                                     .Select(x => x.DesignID)
                                                                     .ToList();
                            fillerDesignIDsUsedThisLoop.AddRange(designIDs);
                        }
                        break;
                    }
                }
                if (nextDesign != null)
                {
                    // Integer division truncates, so 7500 ms becomes 7 s. A zero-duration design
                    // takes the typical length, capped by the time left: typical 10 with 6 left
                    // gives 6.
                    var spotDurationSeconds = nextDesign.DurationMs / 1000;
                    if (spotDurationSeconds == 0)
                    {
                        spotDurationSeconds = Math.Min(availableSecondsForFillers, typicalSpotLengthSeconds);
                    }
                    availableSecondsForFillers -= spotDurationSeconds;
                    var fillerSpot = spotFactory.Create(durationS: spotDurationSeconds,
                                                        bundle: new[] { nextDesign },
                                                        bookingID: null,
                                                        saturation: 1,
                                                        followedByBookingID: null,
                                                        channelID: channelLoop.ChannelID,
                                                        channelOrder: channelLoop.ChannelOrder,
                                                        channelDuration: channelLoop.ChannelDuration,
                                                        isBumpableByProgrammatic: baseLoop.UseProgrammaticForUnsoldTime,
                                                        separationCategoryIDs: null);
                    result.Add(fillerSpot);

                    // Keeps a running mean of the share of priority picks. Example: average 0.5
                    // over a base of 4, then a priority pick, gives (2+1)/5 = 0.6 with a base of
                    // 5.
                    var lastMovingAverage = _priorityFillersMovingAverage;
                    var lastMovingAverageBase = _priorityFillersMovingAverageBase;
                    if (nextDesign.IsPriority)
                    {
                        _priorityFillersMovingAverage = (lastMovingAverage * lastMovingAverageBase + 1) / (lastMovingAverageBase + 1);
                        _priorityFillersMovingAverageBase = lastMovingAverageBase + 1;
                    }
                    else
                    {
                        _priorityFillersMovingAverage = lastMovingAverage * lastMovingAverageBase / (lastMovingAverageBase + 1);
                        _priorityFillersMovingAverageBase = lastMovingAverageBase + 1;
                    }
                }
                else
                {
                    // Nothing fitted in this scan. If something was placed since the last reset,
                    // the used list is cleared and the queue rebuilt to allow repeats. Otherwise
                    // nothing can ever fit, so the loop is ended.
                    if (hasDrawnContent)
                    {
                        fillerDesignIDsUsedThisLoop.Clear(); // Reset fillers used to allow repetition.
                        categoryQueue = _fillerContentBundleQueue.Concat(_fillerContentCategoryQueue).ToList();
                        hasDrawnContent = false;
                    }
                    else // Drawn all the available content but still has seconds readily available.
                    {
                        availableSecondsForFillers = 0; // exit the loop
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// When spots exist, fills the time with empty, programmatic-bumpable spots of equal
        /// length. Example: 23 s with a minimum of 5 gives four 5 s spots, leaving 3 s unused. With
        /// no spots, one fallback-bundle spot is made whatever the time left. If there are no spots
        /// and no fallback designs, the result is empty.
        /// </summary>
        private static IEnumerable<Spot> GenerateProgrammaticFillerSpots(ISpotFactory spotFactory, ChannelSubLoop channelLoop,
                                                                         Loop baseLoop, IList<Spot> spots, int availableSecondsForFillers, IList<Design> fallbackBundle)
        {
            var result = new List<Spot>();
            // Each spot is at least 5 s, so a MinSpotLength of 0 cannot make the while loop run
            // forever.
            var spotLengthSeconds = Math.Max(5, baseLoop.MinSpotLength); // Workaround for 0-seconds  programmatic spots.
            if (spots.Any())
            {
                while (availableSecondsForFillers >= spotLengthSeconds)
                {
                    var emptySpot = spotFactory.Create(spotLengthSeconds, new List<Design>(), null, 1, null,
                                                       channelLoop.ChannelID, channelLoop.ChannelOrder,
                                                       channelLoop.ChannelDuration, true, null);

                    result.Add(emptySpot);
                    availableSecondsForFillers -= spotLengthSeconds;
                }
            }
            else if(fallbackBundle.Any())
            {
                var emptySpot = spotFactory.Create(spotLengthSeconds, fallbackBundle, null, 1, null,
                                                       channelLoop.ChannelID, channelLoop.ChannelOrder,
                                                       channelLoop.ChannelDuration, true, null);
                result.Add(emptySpot);
            }
            return result;
        }

        /// <summary>
        /// Booked spots, including bonus ones, and fillers are each spread evenly over the same
        /// rank scale, then merged by sorting. Example: 3 fillers give a step of 25000 and ranks
        /// -24980, 20 and 25020. 4 booked spots give -30000, -10000, 10000 and 30000.
        /// </summary>
        private static List<Spot> CreateCompleteLoop(IEnumerable<Spot> combinedBookedSpots, Fillers fillers)
        {
            var rankedSpots = RankAds( combinedBookedSpots.Concat(fillers.BonusBookedSpots).ToList() );
            var step = (int)Math.Round((100000d / (1 + fillers.FillerSpots.Count)));
            // The +20 offset keeps a filler from tying exactly with a booked spot of the same
            // rank. OrderBy is stable and booked spots come first in the concatenation, so at
            // equal rank the booked spot would sort first anyway.
            var rankedFillerSpots = RankSpots(fillers.FillerSpots, step, 20);
            return rankedSpots.Concat(rankedFillerSpots).OrderBy(x => x.Value).Select(x => x.Key).ToList();
        }

        /// <summary>
        /// Ranks booked spots evenly. Where a spot's FollowedByBookingID matches the next spot's
        /// BookingID, the next spot is ranked 0.01 above it. All other ranks are integers, so
        /// nothing can sort between the pair.
        /// </summary>
        private static Dictionary<Spot, double> RankAds(IList<Spot> combinedBookedSpots)
        {
            var step = (int)Math.Round((100000d / (1 + combinedBookedSpots.Count)));
            var rankedSpots = RankSpots(combinedBookedSpots, step, 0);
            for (var i = 0; i < rankedSpots.Count; i++)
            {
                var spotA = rankedSpots.ElementAt(i).Key;
                if (spotA.FollowedByBookingID != null && i + 1 < rankedSpots.Count)
                {
                    var spotB = rankedSpots.ElementAt(i + 1).Key;

                    if (spotA.FollowedByBookingID.Value == spotB.BookingID)
                    {
                        var aValue = rankedSpots[spotA];
                        rankedSpots[spotA] = aValue;
                        rankedSpots[spotB] = aValue + 0.01;
                    }
                }
            }
            return rankedSpots;
        }

        // Ranking function, outputs a dictionary with a rank for each spot.
        // Input parameters: spots to rank, step, other-step
        private static Dictionary<Spot, double> RankSpots(IList<Spot> spotsToRank, int step, int otherStep)
        {
            var result = new Dictionary<Spot, double>();
            for (var i = 0; i < spotsToRank.Count; i++)
            {
                // Rank is -50000 + step*(i+1) + otherStep. Because step is about 100000/(count+1),
                // ranks for every list fall roughly between -50000 and 50000.
                result.Add(spotsToRank[i], -50000 + step * (i + 1) + otherStep);
            }
            return result;
        }

        /// <summary>
        /// The seam conflicts when the previous loop's last spot and this loop's first spot are
        /// both advertising, or when they share any content category; &amp;&amp; binds before ||.
        /// Returns true only when a candidate was moved to index 0. A message is logged whenever a
        /// conflict is found, even if nothing can be moved.
        /// </summary>
        private bool HandleWrapping(List<Spot> channelResult, List<int> changedIndexes, List<string> logList)
        {
            // We handle wrapping only if there's a result for this channel and we have a "last element" from the previous loop
            if (!channelResult.Any() || _previousLoopLastSpot == null) return false;

            var foundFixableConflict = false;

            var previousCategories = _previousLoopLastSpot.ContentCategories;
            var previousContentType = _previousLoopLastSpot.ContentBookingType;
            var currentCategories = channelResult.First().ContentCategories;
            var currentContentType = channelResult.First().ContentBookingType;

            List<Guid> intersection = previousCategories.Intersect(currentCategories).ToList();

            if (currentContentType == ContentBookingType.Advertising && previousContentType == ContentBookingType.Advertising || intersection.Any())
            {
                var currentLogMessage = "Conflict detected between the last element of the previous loop and the first element of the current loop. ";
                // -1 is the signal that no spot can be moved to the front.
                var candidateIndex = GetIndexOfMovableSpotForStartOfLoop(channelResult, _previousLoopLastSpot, intersection.Any());
                if (candidateIndex != -1)
                {
                    currentLogMessage += "Found a spot to insert in-between. It is index " + candidateIndex + ". Moving it...";
                    var i = 0;
                    var candidateSpot = channelResult[candidateIndex];
                    channelResult.Remove(candidateSpot);
                    channelResult.Insert(i, candidateSpot);
                    foundFixableConflict = true;
                    changedIndexes.Add(0);
                }
                else
                {
                    currentLogMessage += "Unable to find a candidate spot to insert in-between.";
                }
                logList.Add(currentLogMessage);
            }
            return foundFixableConflict;
        }

        /// <summary>
        /// Runs TweakLoop, then the wrapping check, then four conflict passes in falling order of
        /// severity, and logs the outcome. The list passed in is changed in place by the passes
        /// after TweakLoop.
        /// </summary>
        private List<Spot> ImproveLoop(Dictionary<Spot, List<Spot>> followedByChains, List<Spot> completeChannelLoop)
        {
            completeChannelLoop = TweakLoop(completeChannelLoop, followedByChains);

            List<int> changedIndexes = new List<int>();
            List<string> fancyChanges = new List<string>();

            var anyFixableConflictFound = HandleWrapping(completeChannelLoop, changedIndexes, fancyChanges);
            // Computed once, before any pass reorders the loop, and shared by all four passes.
            var referencedFollowedBy = completeChannelLoop.Where(x => x.FollowedByBookingID != null).Select(x => x.FollowedByBookingID.Value).Distinct().ToList();

            // The non-short-circuit | makes every pass run even after an earlier one reports a
            // fix; with || the later passes would be skipped.
            anyFixableConflictFound = anyFixableConflictFound
                | FixConflicts(completeChannelLoop, ConflictCheckMode.SameAd, "Priority 1 (2 same ads)", changedIndexes, fancyChanges, referencedFollowedBy, ConflictCheckMode.SameAd)
                | FixConflicts(completeChannelLoop, ConflictCheckMode.AdsWithSameCategory, "Priority 2 (2 Ads with same category)", changedIndexes, fancyChanges, referencedFollowedBy, ConflictCheckMode.SameCategoryOrSameAd)
                | FixConflicts(completeChannelLoop, ConflictCheckMode.AnyContentTypeWithSameCategory, "Priority 3 (Any Content Type with same Category)", changedIndexes, fancyChanges, referencedFollowedBy, ConflictCheckMode.SameContentTypeOrSameCategoryOrSameAd)
                | FixConflicts(completeChannelLoop, ConflictCheckMode.AdsWithDifferentCategory, "Priority 4 (2 Ads with different Categories)", changedIndexes, fancyChanges, referencedFollowedBy, ConflictCheckMode.SameContentTypeOrSameCategoryOrSameAd);

            if (anyFixableConflictFound)
            {
                _logger.Info("Conflicts were found. Loop has been tweaked. Updated loop is below. Changed indexes: " + string.Join(",", changedIndexes.Select(x => x.ToString()).ToArray()));
            }
            // Messages are logged even when no fix was made, for example when a seam conflict had
            // no movable candidate.
            foreach (var message in fancyChanges) { _logger.Info(message); }

            return completeChannelLoop;
        }
        /// <summary>
        /// An empty result registers an empty spot list in futureSubloops for each channel order
        /// and returns no sub-loops. Dictionary.Add throws if a channel order is already present.
        /// Otherwise the spots are split in order, and cross-sub-loop conflicts are fixed and
        /// logged.
        /// </summary>
        private List<SubLoop> SplitChannelInSubLoops(ISpotFactory spotFactory, Dictionary<int, IEnumerable<Spot>> futureSubloops, List<Spot> channelResult, IList<ChannelSubLoop> channelSubLoops)
        {
            if (!channelResult.Any())
            {
                foreach (var subLoop in channelSubLoops)
                {
                    futureSubloops.Add(subLoop.ChannelOrder, new List<Spot>());
                }
                return new List<SubLoop>();
            }

            var resultingSubLoops = NaiveSplitChannelInSubLoops(spotFactory, channelResult, channelSubLoops);

            var changedIndexes = new List<int>();
            var log = new List<string>();
            var changesMade = false;
            FixSubLoopConflicts(resultingSubLoops, changedIndexes, log, ref changesMade);
            foreach (var entry in log) { _logger.Info(entry); }

            return resultingSubLoops;
        }

        /// <summary>
        /// Hands spots to sub-loops in sequence. Each sub-loop takes spots until it reaches its
        /// stretched expected duration, and any rounding surplus or shortfall is carried into the
        /// next sub-loop's target.
        /// </summary>
        private static List<SubLoop> NaiveSplitChannelInSubLoops(ISpotFactory spotFactory, List<Spot> channelResult, IList<ChannelSubLoop> channelSubLoops)
        {
            var spotIndex = 0;
            // Spots with no positive duration count as 5 s. Every term is therefore positive, so
            // the sum is 0 only for an empty list.
            var totalResultSeconds = channelResult.Sum(x => x.DurationS > 0 ? x.DurationS : 5);
            if (totalResultSeconds == 0)
            {
                return channelSubLoops.Select(x => new SubLoop(x, 0)).ToList();
            }
            var totalChannelSeconds = channelSubLoops.Sum(x => x.ChannelDuration);
            // Example: 90 s of spots over sub-loops totalling 60+60 = 120 s gives a ratio of 0.75.
            var strechRatio = totalResultSeconds / (double)totalChannelSeconds;
            double delta = 0;
            var numberOfUnprocessedSubLoops = channelSubLoops.Count;
            var resultingSubLoops = new List<SubLoop>();
            foreach (var subLoopSource in channelSubLoops)
            {
                var subLoop = new SubLoop(subLoopSource, strechRatio);
                var expectedSubLoopDuration = subLoop.ExpectedDuration + delta;
                // The cast truncates, so an expected duration of 14.7 requires 14.
                var requiredDurationCeil = (int)expectedSubLoopDuration;
                numberOfUnprocessedSubLoops--;
                // Leaves at least one spot for each sub-loop still to come. With 10 spots and 2
                // sub-loops after this one, this sub-loop may go no further than index 8. When
                // spots run short, it may take just one more.
                var maximumSpotIndex = channelResult.Count >= numberOfUnprocessedSubLoops
                                            ? channelResult.Count - numberOfUnprocessedSubLoops
                                            : spotIndex + 1;
                if (requiredDurationCeil < 0) requiredDurationCeil = 0;
                while (subLoop.DurationTotal < requiredDurationCeil && spotIndex < maximumSpotIndex)
                {
                    var sourceSpot = channelResult[spotIndex];
                    // A spot already tagged with this sub-loop's order and duration is reused as
                    // is. Otherwise a copy is created carrying the sub-loop's ChannelOrder and
                    // ChannelDuration.
                    if (sourceSpot.ChannelOrder == subLoopSource.ChannelOrder && sourceSpot.ChannelDuration == subLoopSource.ChannelDuration)
                    {
                        subLoop.AddSpot(sourceSpot);
                    }
                    else
                    {
                        subLoop.AddSpot(spotFactory.Create(sourceSpot.DurationS, sourceSpot.Bundle, sourceSpot.BookingID, sourceSpot.Saturation,
                                                            sourceSpot.FollowedByBookingID, sourceSpot.ChannelID, subLoopSource.ChannelOrder, subLoopSource.ChannelDuration,
                                                            sourceSpot.IsBumpableByProgrammatic, sourceSpot.SeparationCategoryIDs));
                    }
                    spotIndex++;
                }
                // Carries the difference forward: expecting 14.7 and getting 15 leaves -0.3, which
                // lowers the next sub-loop's target.
                delta = expectedSubLoopDuration - subLoop.DurationTotal;
                resultingSubLoops.Add(subLoop);
            }
            return resultingSubLoops;
        }
    }
}
