/*
 * Repairs and reports spot order within generated loops. FixSubLoopConflicts runs FixConflicts in
 * up to four priority passes per sub-loop, carrying the previous loop's last spot into the first
 * sub-loop so the boundary is checked too. AreSpotsConflicting defines each ConflictCheckMode as a
 * test on booking type, shared categories and first bundle ID, and the two GetIndexOfMovableSpot
 * helpers use it to find a spot that can be moved without putting conflicting spots side by side.
 * GetMaximumNumberOfLoopToGenerate derives a loop count from saturation, and LogLoopDetails writes
 * a per-type summary plus one line per spot, advancing each bundle's current design index as it
 * goes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elnero.Playback.LoopGenerator.Enumerations;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;

namespace Elnero.Playback.LoopGenerator
{
    /// <summary>
    /// This class contains all the logic to generate a loop with the right order to guarantee diversity
    /// </summary>
    public partial class LoopGenerator : ILoopGenerator
    {
        /// <summary>
        /// The advertising-only flag and the followed-by IDs are computed from all sub-loops
        /// together, so every sub-loop's passes see the same values.
        /// </summary>
        private void FixSubLoopConflicts(List<SubLoop> subLoops, List<int> changedIndexes, List<string> logList, ref bool didChanges)
        {
            var spots = subLoops.SelectMany(x => x.GetSpots()).ToList();
            var allAdvertisingBundle = spots.All(x => x.ContentBookingType == ContentBookingType.Advertising);
            var followedByBookingIDs = spots.Where(x => x.FollowedByBookingID.HasValue).Select(x => x.FollowedByBookingID.Value).Distinct().ToList();

            // Only the first sub-loop is linked to the previous loop here; the other sub-loops
            // keep whatever PreviousSpot they already carry.
            subLoops[0].PreviousSpot = _previousLoopLastSpot;
            for (var i = 0; i < subLoops.Count; i++)
            {
                var tempSpots = subLoops[i].GetSpots();
                var tempLogList = new List<string>();
                // The non-short-circuit | makes every pass run even once didChanges is true.
                // didChanges is never reset, so after any change each later sub-loop is also
                // written back and logged.
                didChanges = didChanges |
                             FixConflicts(tempSpots, ConflictCheckMode.SameAd, "Priority 1 (2 same ads)", changedIndexes, logList,
                                          followedByBookingIDs, ConflictCheckMode.SameAd, subLoops[i].PreviousSpot);
                // When every spot is advertising, the second mode handed to the pass narrows to
                // SameAd.
                didChanges = didChanges |
                             FixConflicts(tempSpots, ConflictCheckMode.AdsWithSameCategory, "Priority 2 (2 Ads with same category)",
                                          changedIndexes, logList, followedByBookingIDs,
                                          allAdvertisingBundle
                                              ? ConflictCheckMode.SameAd
                                              : ConflictCheckMode.SameCategoryOrSameAd, subLoops[i].PreviousSpot);
                didChanges = didChanges |
                             FixConflicts(tempSpots, ConflictCheckMode.AnyContentTypeWithSameCategory,
                                          "Priority 3 (Any Content Type with same Category)", changedIndexes, logList, followedByBookingIDs,
                                          allAdvertisingBundle
                                              ? ConflictCheckMode.SameAd
                                              : ConflictCheckMode.AnyContentTypeWithSameCategory, subLoops[i].PreviousSpot);
                // Priority 4 is skipped when every spot is advertising, since
                // AdsWithDifferentCategory matches any two ads; its log lines go to tempLogList,
                // which is local to each sub-loop and not returned.
                if (!allAdvertisingBundle)
                {
                    didChanges = didChanges |
                                 FixConflicts(tempSpots, ConflictCheckMode.AdsWithDifferentCategory,
                                              "Priority 4 (2 Ads with different Categories)", changedIndexes, tempLogList,
                                              followedByBookingIDs, ConflictCheckMode.SameContentTypeOrSameCategoryOrSameAd, subLoops[i].PreviousSpot);
                }

                if (didChanges)
                {
                    // Writes tempSpots, the list the passes worked on, back into the sub-loop.
                    subLoops[i].SetSpots(tempSpots);
                    _logger.Info("Conflicts were found. Loop has been tweaked. Updated loop is below. Changed indexes: " + string.Join(",", changedIndexes.Select(x=>x.ToString()).ToArray()));
                }
            }
        }

        /// <summary>
        /// Returns 1 for an empty list or when any spot has a saturation of at least 1; otherwise
        /// it returns 1 divided by the lowest saturation, truncated. Example: a minimum of 0.25
        /// gives 4, and a minimum of 0.3 gives 3 (1/0.3 ≈ 3.33).
        /// </summary>
        private static int GetMaximumNumberOfLoopToGenerate(IList<Spot> spots)
        {
            var numberOfLoop = 1;
            if (!spots.Any())
            {
                return numberOfLoop;
            }

            var maxSaturation = spots.Max(x => x.Saturation);
            if (!(maxSaturation >= 1f))
            {
                var minSaturation = spots.Min(x => x.Saturation);
                numberOfLoop = (int)(1f / minSaturation);
            }

            return numberOfLoop;
        }

        /// <summary>
        /// AdsWithSameCategory needs two ads sharing a category; AdsWithDifferentCategory matches
        /// any two ads; AnyContentTypeWithSameCategory matches any shared category. The OrSameAd
        /// variants also match equal first bundle IDs, and SameContentTypeOrSameCategoryOrSameAd
        /// also matches equal booking types. A shared bundle never counts when it is
        /// FillerBundleID, and an unlisted mode reports no conflict.
        /// </summary>
        private static bool AreSpotsConflicting(Spot spot1, Spot spot2, ConflictCheckMode conflictCheckMode)
        {
            var contentBookingType1 = spot1.ContentBookingType;
            var contentBookingType2 = spot2.ContentBookingType;
            var contentCategories1 = spot1.ContentCategories;
            var contentCategories2 = spot2.ContentCategories;

            // Finding common content categories
            var commonContentCategories = contentCategories1.Intersect(contentCategories2).ToList();

            // Checking for conflict
            var bundle1 = Guid.Empty;
            if (spot1.Bundle.Any())
            {
                bundle1 = spot1.Bundle.First().BundleID;
            }
            var bundle2 = Guid.Empty;
            if (spot2.Bundle.Any())
            {
                bundle2 = spot2.Bundle.First().BundleID;
            }
            switch (conflictCheckMode)
            {
                case ConflictCheckMode.AdsWithSameCategory:
                    return contentBookingType1 == ContentBookingType.Advertising &&
                           contentBookingType2 == ContentBookingType.Advertising && commonContentCategories.Any();
                case ConflictCheckMode.AdsWithDifferentCategory:
                    return contentBookingType1 == ContentBookingType.Advertising &&
                           contentBookingType2 == ContentBookingType.Advertising;
                case ConflictCheckMode.AnyContentTypeWithSameCategory:
                    return commonContentCategories.Any();
                case ConflictCheckMode.AdsWithSameCategoryOrSameAd:
                    return (contentBookingType1 == ContentBookingType.Advertising &&
                            contentBookingType2 == ContentBookingType.Advertising &&
                            commonContentCategories.Any()) ||
                           (bundle1 == bundle2 && bundle1 != FillerBundleID);
                case ConflictCheckMode.AnyContentTypeWithSameCategoryOrSameAd:
                    return commonContentCategories.Any() || (bundle1 == bundle2 && bundle1 != FillerBundleID);
                case ConflictCheckMode.SameContentTypeOrSameCategoryOrSameAd:
                    return contentBookingType1 == contentBookingType2 || commonContentCategories.Any() || (bundle1 == bundle2 && bundle1 != FillerBundleID);
                case ConflictCheckMode.SameAd:
                    return bundle1 == bundle2 && bundle1 != FillerBundleID;
                case ConflictCheckMode.SameCategoryOrSameAd:
                    return commonContentCategories.Any() || (bundle1 == bundle2 && bundle1 != FillerBundleID);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the first index whose spot could be moved between spots[destinationIndex] and
        /// spots[destinationIndex + 1], or -1 if none qualifies. A candidate is skipped when its
        /// FollowedByBookingID or BookingID is in followedByBookingIDs. Its current neighbours must
        /// not conflict with each other once it leaves; at the list ends loopPreviousSpot or
        /// loopNextSpot are used instead, and a null neighbour passes this test. It must also
        /// conflict with neither destination neighbour under unacceptableSideEffects.
        /// destinationIndex + 1 must be a valid index.
        /// </summary>
        private static int GetIndexOfMovableSpot(IList<Spot> spots, int destinationIndex, ICollection<Guid> followedByBookingIDs, ConflictCheckMode unacceptableSideEffects, Spot loopPreviousSpot = null, Spot loopNextSpot = null)
        {
            for (var currentIndex = 0; currentIndex < spots.Count; currentIndex++)
            {
                // Checking criterias in order to filter out not eligible movable spots
                if (spots[currentIndex].FollowedByBookingID.HasValue)
                {
                    if (followedByBookingIDs.Contains(spots[currentIndex].FollowedByBookingID.Value))
                    {
                        continue;
                    }
                }
                if (spots[currentIndex].BookingID.HasValue)
                {
                    if (followedByBookingIDs.Contains(spots[currentIndex].BookingID.Value))
                    {
                        continue;
                    }
                }
                
                var previousSpot = currentIndex - 1 >= 0 ? spots[currentIndex - 1] : loopPreviousSpot; // Getting the previousSpot to check
                var followingSpot = currentIndex + 1 < spots.Count ? spots[currentIndex + 1] : loopNextSpot; // Checking the followingSpot to check
                if (followingSpot == null || previousSpot == null || !AreSpotsConflicting(previousSpot, followingSpot, unacceptableSideEffects))
                {
                    var beforeConflictingSpot = spots[destinationIndex];
                    var followingConflictingSpot = spots[destinationIndex + 1];
                    var movableSpot = spots[currentIndex];
                    
                    if (!AreSpotsConflicting(beforeConflictingSpot, movableSpot, unacceptableSideEffects) && !AreSpotsConflicting(movableSpot, followingConflictingSpot, unacceptableSideEffects))
                    {
                        return currentIndex;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds a spot that can open the loop after previousLoopLastSpot, or returns -1. Only
        /// inner positions 1 to Count - 2 are tried, so both neighbours exist and a list shorter
        /// than 3 always gives -1. previousLoopLastSpot must not be null.
        /// </summary>
        private static int GetIndexOfMovableSpotForStartOfLoop(IList<Spot> spots, Spot previousLoopLastSpot, bool isConflictingCategory)
        {
            var followedByBookingIDs =
                spots.Where(x => x.FollowedByBookingID.HasValue).Select(x => x.FollowedByBookingID.Value).Distinct().ToList();
            var previousLoopLastSpotContentBookingType = previousLoopLastSpot.ContentBookingType;
            for (var currentIndex = 1; currentIndex < spots.Count - 1; currentIndex++)
            {
                // Checking criterias in order to filter out not eligible movable spots
                if (spots[currentIndex].FollowedByBookingID.HasValue)
                {
                    // Unlike GetIndexOfMovableSpot, any spot that leads a chain is excluded,
                    // whatever its target.
                    continue;
                }

                if (spots[currentIndex].BookingID.HasValue)
                {
                    if (followedByBookingIDs.Contains(spots[currentIndex].BookingID.Value))
                    {
                        continue;
                    }
                }

                var movableSpotContentBookingType = spots[currentIndex].ContentBookingType;
                var movableSpotContentCategories = spots[currentIndex].ContentCategories;
                var previousSpotContentCategories = spots[currentIndex - 1].ContentCategories;
                var followingSpotContentCategories = spots[currentIndex + 1].ContentCategories;

                // Checking that this movable spot will not break the content category neighbourhood of its neighbours
                if (previousSpotContentCategories.Intersect(followingSpotContentCategories).ToList().Any())
                {
                    // Moving the spot would put its neighbours side by side, so those neighbours
                    // must share no category.
                    continue;
                }

                // Unless the category is conflicting, the movable spot must have a different contentBookingType than the previous loop's last spot
                if (!isConflictingCategory && movableSpotContentBookingType == previousLoopLastSpotContentBookingType)
                {
                    continue;
                }
                var previousLoopLastSpotContentCategories = previousLoopLastSpot.ContentCategories;
                var firstContentCategories = spots[0].ContentCategories;
                // Checking that the movable spot will not break the content category neighbourhood of the previous loop
                // And also checks that the movable spot can precede the current group of spots
                if (previousLoopLastSpotContentCategories.Intersect(movableSpotContentCategories)
                    .Union(firstContentCategories.Intersect(movableSpotContentCategories))
                    .ToList()
                    .Any())
                {
                    continue;
                }
                return currentIndex;
            }
            return -1;
        }

        /// <summary>
        /// Logging advances currentDesignIndex through SetNextDesignIndex for every spot with a
        /// bundle, so calling this twice moves each bundle on twice; the dictionary must already
        /// hold each spot's first BundleID.
        /// </summary>
        private static void LogLoopDetails(List<Spot> result, ILogger logger, Dictionary<Guid, int> currentDesignIndex)
        {
            var cptEditorialSpots = 0;
            var cptEditorialSpotsDuration = 0;
            var cptFillerSpots = 0;
            var cptFillerSpotsDuration = 0;
            var cptAdvertisingSpots = 0;
            var cptAdvertisingSpotsDuration = 0;
            var cptProgrammaticSpots = 0;
            var cptProgrammaticSpotsDuration = 0;
            var cptUnclassified = 0;
            foreach (var spot in result)
            {
                switch (spot.ContentBookingType)
                {
                    case ContentBookingType.Filler:
                        cptFillerSpots++;
                        cptFillerSpotsDuration += spot.DurationS;
                        break;
                    case ContentBookingType.Editorial:
                        cptEditorialSpots++;
                        cptEditorialSpotsDuration += spot.DurationS;
                        break;
                    case ContentBookingType.Advertising:
                        cptAdvertisingSpots++;
                        cptAdvertisingSpotsDuration += spot.DurationS;
                        break;
                    case ContentBookingType.Programmatic:
                        cptProgrammaticSpots++;
                        cptProgrammaticSpotsDuration += spot.DurationS;
                        break;
                    default:
                        cptUnclassified++;
                        break;
                }
            }
            var logLines = new StringBuilder();
            logLines.AppendLine();
            // The summary line appears only when some classified spot has a non-zero duration;
            // unclassified spots are counted, but their durations are not summed.
            if (cptAdvertisingSpotsDuration > 0 || cptEditorialSpotsDuration > 0 || cptFillerSpotsDuration > 0 || cptProgrammaticSpotsDuration > 0)
                logLines.AppendLine(
                    $"Loop generated. Advertising: {cptAdvertisingSpots} spots ({cptAdvertisingSpotsDuration}s), Editorial: {cptEditorialSpots} spots ({cptEditorialSpotsDuration}s). Filler: {cptFillerSpots} spots ({cptFillerSpotsDuration}s). Programmatic: {cptProgrammaticSpots} spots ({cptProgrammaticSpotsDuration}s) Total: {cptAdvertisingSpots + cptEditorialSpots + cptFillerSpots + cptProgrammaticSpots} spots ({cptAdvertisingSpotsDuration + cptEditorialSpotsDuration + cptFillerSpotsDuration + cptProgrammaticSpotsDuration}s).");
            if (cptUnclassified > 0)
            {
                logLines.AppendLine($"There were {cptUnclassified} unclassified spots.");
            }
            // Channel order is printed only when the loop mixes more than one.
            var showChannelOrder = result.Select(x => x.ChannelOrder).Distinct().Count() > 1;
            var spotIndex = 1;
            foreach (var spot in result)
            {
                var designID = "00000000-0000-0000-0000-000000000000";
                var bundleID = "00000000-0000-0000-0000-000000000000";
                var designDurationMs = "0";
                if (spot.Bundle.Any())
                {
                    // The logged design is the one at the bundle's current index, read before that
                    // index is advanced.
                    designID = spot.Bundle.ElementAt(
                        currentDesignIndex[spot.Bundle.First().BundleID]).DesignID.ToString();
                    bundleID = spot.Bundle.First().BundleID.ToString();
                    designDurationMs = spot.Bundle.ElementAt(
                        currentDesignIndex[spot.Bundle.First().BundleID]).DurationMs.ToString("D5");
                    SetNextDesignIndex(currentDesignIndex, spot, currentDesignIndex[spot.Bundle.First().BundleID] + 1);
                }
                var categoriesString = string.Empty;
                if (spot.ContentCategories.Any())
                {
                    categoriesString = "- Content Cat: ";
                    var isFirst = true;
                    foreach (var category in spot.ContentCategories)
                    {
                        if (!isFirst)
                        {
                            categoriesString += ", ";
                        }
                        categoriesString += category;
                        isFirst = false;
                    }
                }
                var contentBookingType = spot.ContentBookingType;
                var contentType = "??";
                switch (contentBookingType)
                {
                    case ContentBookingType.Advertising:
                        contentType = "AD";
                        break;
                    case ContentBookingType.Editorial:
                        contentType = "ED";
                        break;
                    case ContentBookingType.Filler:
                        contentType = "FL";
                        break;
                    case ContentBookingType.Programmatic:
                        contentType = "PR";
                        break;
                }
                if (spot.IsBumpableByProgrammatic)
                {
                    contentType += " (BP)";
                }
                else
                {
                    contentType += " (FX)";
                }
                var channelOrder = string.Empty;
                if (showChannelOrder)
                {
                    channelOrder = $"- Channel Order: {spot.ChannelOrder}";
                }
                // Example: spot 7 prints as 07 and a 1500 ms design as 01500; the type code gets
                // (BP) when IsBumpableByProgrammatic is set and (FX) otherwise, and it is ?? for
                // booking types not listed.
                logLines.AppendLine(
                                    $"{spotIndex:D2} - {contentType} - Did:{designID} - BundleId:{bundleID} with {spot.Bundle.Count()} files - {spot.DurationS}s / {designDurationMs}ms {channelOrder} {categoriesString}");
                spotIndex++;
            }
            logger.Info(logLines.ToString());
        }
    }
}
