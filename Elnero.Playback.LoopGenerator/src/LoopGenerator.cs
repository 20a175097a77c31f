/*
 * Builds the ordered list of spots to play at a given local time from a base loop, using state
 * that carries over between calls. GenerateLoop holds a lock for the whole run and sends slave
 * players to a separate path. Otherwise it works through each channel sub loop in ChannelOrder.
 * For each one it filters designs, then retries saturation, followed-by chaining, media selection,
 * category separation and filler search until a non-empty loop results. After that it adds
 * emergency and take-over messages, records design indices and logs the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;

namespace Elnero.Playback.LoopGenerator
{
    public partial class LoopGenerator : ILoopGenerator
    {
        private readonly decimal _priorityFillersPercentage;
        private readonly ILogger _logger;
        private bool _useDeterministicRandom;
        private bool _forceAllUndersaturatedSpotsToPlay;
        private uint _undersaturatedSpotNextSlot;
        private Spot _previousLoopLastSpot;
        private decimal _priorityFillersMovingAverage;
        private int _priorityFillersMovingAverageBase;
        /// <summary>
        /// Serialises GenerateLoop, because the last spot, progress dictionaries and design indices
        /// held in fields are read and written during each generation.
        /// </summary>
        private readonly Object _playlistGenerationLock = new Object();

        private readonly List<Guid> _fillerContentCategoryQueue = new List<Guid>();
        private readonly List<Guid> _fillerContentBundleQueue = new List<Guid>();
        private readonly Dictionary<Guid, List<Design>> _fillerCategorizedDesigns = new Dictionary<Guid, List<Design>>();
        private readonly Dictionary<Guid, List<Design>> _fillerBundledDesigns = new Dictionary<Guid, List<Design>>();
        private readonly Dictionary<Guid, double> _undersaturatedSpotProgress = new Dictionary<Guid, double>();
        private DateTime _lastUndersaturatedSpotProgressCleanup = DateTime.Now;
        /// <summary>
        /// Keyed by emergency message BundleID; an entry is dropped whenever its message is outside
        /// its append window, so a message that returns starts from no progress.
        /// </summary>
        private readonly Dictionary<Guid, double> _undersaturatedEMProgress = new Dictionary<Guid, double>();
        private readonly Dictionary<Guid, int> _designSelector = new Dictionary<Guid, int>();
        /// <summary>
        /// Maps a bundle's first-design BundleID to a design index; AssignSpotCurrentDesignIndex
        /// adds missing keys with 0, and the whole map is passed to LogLoopDetails.
        /// </summary>
        public Dictionary<Guid, int> spotsCurrentDesignIndex = new Dictionary<Guid, int>();

        public LoopGenerator(decimal priorityFillersPercentage, ILogger logger)
        {
            _priorityFillersPercentage = priorityFillersPercentage;
            _logger = logger;
        }

        public List<Spot> GenerateLoop(DateTime time,
                                       bool isSlavePlayer,
                                       Loop baseLoop,
                                       IList<EmergencyMessage> allEmergencyMessages,
                                       IList<TakeOverMessage> allTakeOverMessages,
                                       IList<Design> fillerDesigns,
                                       IList<Design> fallbackBundle,
                                       ISpotFactory spotFactory)
        {
            lock (_playlistGenerationLock)
            {
                var result = new List<Spot>();
                // Slave players skip all channel splitting and saturation below and return
                // straight from GenerateSlavePlaylist.
                if (isSlavePlayer) return GenerateSlavePlaylist(allEmergencyMessages, allTakeOverMessages, fillerDesigns, baseLoop, spotFactory);

                if (baseLoop.ChannelSubLoops == null) baseLoop.ChannelSubLoops = new List<ChannelSubLoop>();
                // A loop without sub loops gets one default entry, so the foreach below runs at
                // least once.
                if (!baseLoop.ChannelSubLoops.Any()) baseLoop.ChannelSubLoops.Add(new ChannelSubLoop(0, 0));
                var channelSubLoopLookup = baseLoop.ChannelSubLoops.ToLookup(x => x.ChannelID);
                var spotChannelOrderLookup = baseLoop.Spots.ToLookup(x => x.ChannelOrder);
                var channelSubLoopsOrdered = baseLoop.ChannelSubLoops.OrderBy(x => x.ChannelOrder);
                var spotsWithCalculatedOrders = new Dictionary<int, IEnumerable<Spot>>();
                foreach (var channelSubLoop in channelSubLoopsOrdered)
                {
                    // Entries in spotsWithCalculatedOrders come only from HandleChannelSplitting,
                    // the one call here that receives the dictionary; a ChannelOrder already
                    // filled there is appended as is, without being generated again.
                    if (spotsWithCalculatedOrders.ContainsKey(channelSubLoop.ChannelOrder))
                    {
                        result.AddRange(spotsWithCalculatedOrders[channelSubLoop.ChannelOrder]);
                        if (result.Any()) _previousLoopLastSpot = result.Last();
                        continue;
                    }
                    // A sub loop with an empty ChannelID takes every spot of the base loop and a
                    // channel duration of 0. Otherwise it gathers the spots of every sub loop
                    // sharing its ChannelID and sums their durations.
                    var subSpots = channelSubLoop.ChannelID == System.Guid.Empty
                        ? baseLoop.Spots.ToList()
                        : channelSubLoopLookup[channelSubLoop.ChannelID].SelectMany(x => spotChannelOrderLookup[x.ChannelOrder]).ToList();
                    var channelDurationOfSubSegment = channelSubLoop.ChannelID == System.Guid.Empty ? 0 : channelSubLoopLookup[channelSubLoop.ChannelID].Sum(x => x.ChannelDuration);
                    foreach (var currentSpot in subSpots)
                    {
                        FilterActiveDesigns(currentSpot, time);
                    }
                    // FilterActiveDesigns can leave a spot with an empty bundle; such spots are
                    // dropped so they neither count toward the duration nor get booked.
                    subSpots = subSpots.Where(x => x.Bundle.Count() != 0).ToList();
                    // Each spot adds Saturation × DurationS, and the total is rounded up. For
                    // example, 2 × 10 plus 1.5 × 7 gives 30.5, which becomes 31 seconds.
                    var minimumLoopDurationInSeconds = (int)Math.Ceiling(subSpots.Sum(x => x.Saturation * x.DurationS));
                    var maxAmtOfIterations = GetMaximumNumberOfLoopToGenerate(subSpots);

                    // Each attempt rebuilds everything from subSpots, and the first non-empty loop
                    // stops the retries; if every attempt is empty, this sub loop adds nothing to
                    // result.
                    for (var min = 0; min < maxAmtOfIterations; min++)
                    { // if we simulate enough times and never find a solution, let's stop trying
                        var oversaturatedSpots = new GhettoHashSet<Spot>();
                        var followedByChains = new Dictionary<Spot, List<Spot>>();
                        var combinedBookedSpots = SaturateAndUndersaturateSpots(subSpots, oversaturatedSpots, spotFactory);
                        combinedBookedSpots = RespectFollowedByBookingLine(combinedBookedSpots, followedByChains);
                        var deletedSpots = followedByChains.SelectMany(x => x.Value).ToList(); // Spots that are booked by followedby aren't moved to deletedsbookings, so we must take them out manually
                        // Spots pulled into followed-by chains are removed from the oversaturated
                        // set, so none is placed twice.
                        oversaturatedSpots = new GhettoHashSet<Spot>(oversaturatedSpots.Keys.Except(deletedSpots));
                        SelectBookedMediaFiles(combinedBookedSpots);
                        var conflictsLookup = GenerateConflictsLookup(combinedBookedSpots);
                        var originalSpotsHashSet = new GhettoHashSet<Spot>();
                        originalSpotsHashSet.UnionWith(oversaturatedSpots.Keys);
                        originalSpotsHashSet.UnionWith(followedByChains.Keys);
                        originalSpotsHashSet.UnionWith(followedByChains.SelectMany(x => x.Value));
                        // Oversaturated spots and every spot in a chain, keys and followers, are
                        // taken out before separation; SeparateBookedAds adds them back afterwards
                        // through its oversaturated and chain steps.
                        combinedBookedSpots = combinedBookedSpots.Except(originalSpotsHashSet.Keys).ToList();
                        combinedBookedSpots = SeparateBookedAds(combinedBookedSpots, oversaturatedSpots, followedByChains, conflictsLookup);
                        var fillers = FindFillers(time, spotFactory, channelSubLoop, channelDurationOfSubSegment, minimumLoopDurationInSeconds, combinedBookedSpots, followedByChains, fillerDesigns, fallbackBundle, baseLoop);

                        var calculatedLoop = CreateCompleteLoop(combinedBookedSpots, fillers);
                        calculatedLoop = ImproveLoop(followedByChains, calculatedLoop);
                        if (calculatedLoop.Any())
                        {
                            HandleChannelSplitting(spotFactory, result, channelSubLoopLookup, spotsWithCalculatedOrders, channelSubLoop, calculatedLoop);
                            break;
                        }
                    }
                }
                // Emergency messages are applied only after all sub loops have been assembled, and
                // take-over messages are appended after that at the end.
                result = BaseLoopWithEmergencyMessages(time, allEmergencyMessages, spotFactory, result);
                AddTakeOverMessages(time, allTakeOverMessages, spotFactory, result);
                AssignSpotCurrentDesignIndex(spotsCurrentDesignIndex, result);
                LogLoopDetails(result, _logger, spotsCurrentDesignIndex);
                return result;
            }
        }
        /// <summary>
        /// Only bundles not yet in the map get index 0, so an index set by an earlier call
        /// survives; spots with empty bundles are skipped.
        /// </summary>
        private static void AssignSpotCurrentDesignIndex(Dictionary<Guid, int> spotsCurrentDesignIndex, List<Spot> result)
        {
            foreach (var spot in result)
            {
                if (spot.Bundle.Any() && !spotsCurrentDesignIndex.ContainsKey(spot.Bundle.First().BundleID))
                {
                    spotsCurrentDesignIndex.Add(spot.Bundle.First().BundleID, 0);
                }
            }
        }

        /// <summary>
        /// Wraps past the end of the bundle: with 3 designs, index 3 is stored as 0. The key is the
        /// first design's BundleID.
        /// </summary>
        private static void SetNextDesignIndex(Dictionary<Guid, int> spotsCurrentDesignIndex, Spot result, int index)
        {
            if (index >= result.Bundle.Count())
            {
                index = 0;
            }
            UpdateCurrentDesignIndex(spotsCurrentDesignIndex, result.Bundle.First().BundleID, index);
        }
        /// <summary>
        /// Inserts or overwrites, so it works whether or not the bundle was seen before.
        /// </summary>
        private static void UpdateCurrentDesignIndex(Dictionary<Guid, int> spotsCurrentDesignIndex, Guid BundleID, int index)
        {
            if (spotsCurrentDesignIndex.ContainsKey(BundleID))
            {
                spotsCurrentDesignIndex[BundleID] = index;
            }
            else
            {
                spotsCurrentDesignIndex.Add(BundleID, index);
            }
        }

        private static void AddTakeOverMessages(DateTime time, IList<TakeOverMessage> allTakeOverMessages, ISpotFactory spotFactory, List<Spot> result)
        {
            // Keeps non-override take-overs whose UTC window, converted to local time, contains
            // time. Start is inclusive and end exclusive.
            var applicableTakeOverMessages = FilterAvailableTakeOverMessages(allTakeOverMessages.Where(x => !x.IsOverrideLoop && x.StartUTC.ToLocalTime() <= time && x.EndUTC.ToLocalTime() > time).ToList(), spotFactory);
            result.AddRange(applicableTakeOverMessages);
        }

        private List<Spot> BaseLoopWithEmergencyMessages(DateTime time, IList<EmergencyMessage> allEmergencyMessages, ISpotFactory spotFactory, List<Spot> result)
        {
            var emMessages =
                FilterAvailableEmergencyMessages(FilterCurrentEmergencyMessages(time, allEmergencyMessages), spotFactory);
            if (!emMessages.Any())
            {
                return result;
            }

            result = AddEmergencyMessagesToLoop(spotFactory, emMessages, result);

            return result;
        }

        /// <summary>
        /// Returns appending emergency messages whose window contains time, start inclusive and end
        /// exclusive. As a side effect, it clears progress for every other message.
        /// </summary>
        private List<EmergencyMessage> FilterCurrentEmergencyMessages(DateTime time, IList<EmergencyMessage> allEmergencyMessages)
        {
            var appendLoop = allEmergencyMessages.Where(em => em.IsAppendingLoop && em.AppendLoopStartDateTimeUTC.ToLocalTime() <= time
                                                              && em.AppendLoopEndDateTimeUTC.ToLocalTime() > time).ToList();
            foreach (var ejectedEMessage in allEmergencyMessages.Except(appendLoop))
            {
                if (_undersaturatedEMProgress.ContainsKey(ejectedEMessage.BundleID))
                {
                    _undersaturatedEMProgress.Remove(ejectedEMessage.BundleID);
                }
            }
            return appendLoop;

        }

        /// <summary>
        /// Takes spots in groups: single-category spots first, then multi-category spots, then
        /// padding with no-category spots, then oversaturated spots, then followed-by chains. Each
        /// step adds to the same result list.
        /// </summary>
        private List<Spot> SeparateBookedAds(IEnumerable<Spot> combinedBookedSpots, GhettoHashSet<Spot> oversaturatedSpots, Dictionary<Spot, List<Spot>> followedByChains,
            Dictionary<Spot, Dictionary<Spot, bool>> conflictsLookup)
        {
            var combinedBookedSpotList = combinedBookedSpots.ToList();
            var followedByChainsLookup = followedByChains.ToDictionary(x => x.Key, x => x.Value);
            // Left out of optimization logic
            var spotsWithNoCategory = combinedBookedSpotList.Where(x => x.ContentCategories.Count == 0).ToList();
            var spotsWithSingleCategory = combinedBookedSpotList.Where(x => x.ContentCategories.Count == 1).ToList();
            var spotsWithMultipleCategories = combinedBookedSpotList.Where(x => x.ContentCategories.Count > 1).ToList();

            // OptimallySeparateSingleCategorySpots removes the spots it places from
            // combinedBookedSpotList, so the later steps get that shrunken list.
            var result = OptimallySeparateSingleCategorySpots(combinedBookedSpotList, spotsWithSingleCategory);
            AddMultipleCategorySpots(conflictsLookup, combinedBookedSpotList, spotsWithNoCategory, spotsWithMultipleCategories, result);

            PadWithNoCategorySpots(combinedBookedSpotList, spotsWithNoCategory, result);
            AddOversaturatedSpots(oversaturatedSpots, followedByChainsLookup, conflictsLookup, result);
            AddFollowedbyChains(followedByChainsLookup, conflictsLookup, result);

            return result;
        }

        /// <summary>
        /// Fills n slots with the n single-category spots, largest category group first. Each group
        /// is spread evenly over the slots still free, and every placed spot is removed from
        /// freeSpots. Example with A×3, B×2, C×1: A uses step 2 for slots 0, 2 and 4. B uses step
        /// 1.5 over free slots [1, 3, 5], which picks 1 and 5. C takes 3, giving A B A C A B.
        /// </summary>
        private static List<Spot> OptimallySeparateSingleCategorySpots(ICollection<Spot> freeSpots, ICollection<Spot> spotsWithSingleCategory)
        {
            var indices = Enumerable.Range(1, spotsWithSingleCategory.Count).Select(x => x - 1).ToList();
            var result = new Spot[spotsWithSingleCategory.Count].ToList();
            var groupings = spotsWithSingleCategory
                .GroupBy(x => x.ContentCategories.First())
                .OrderByDescending(x => x.Count()).ToList();
            foreach (var grouping in groupings)
            {
                var numSpots = grouping.Count();
                double accumulator = 0;
                var step = (double)indices.Count / numSpots;
                var indicesUsed = new List<int>();
                foreach (var spot in grouping)
                {
                    // Math.Round uses banker's rounding, so 1.5 becomes 2 and 2.5 becomes 2.
                    var md = Math.Min((int)Math.Round(accumulator), indices.Count);
                    result[indices[md]] = spot;
                    indicesUsed.Add(indices[md]);
                    freeSpots.Remove(spot);
                    accumulator += step;
                }
                // Slots taken by this group are removed, so later groups spread only over the
                // positions still free.
                indices = indices.Except(indicesUsed).ToList();
            }
            return result;
        }
    }
}
