/*
 * Keeps rotating design lists per category and per-bundle design positions for the loop generator.
 * RefreshCategorizedContent reconciles a caller-owned category queue and category-to-designs map
 * with the current candidate designs, grouped by bundle ID or by content category. It rotates
 * newly added lists to a random start, using a fixed seed only in deterministic mode.
 * AlignDesignSelectorForBundle sets the _designSelector entries that SelectBookedMediaFiles
 * advances.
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
        public static readonly Guid FillerBundleID = new Guid("2791ACE9-35FF-4928-9E54-C830A32CE576");

        /// <summary>
        /// Both collections are changed in place and must be kept by the caller between calls,
        /// since the refresh preserves their order; Guid.Empty stands for designs without a content
        /// category.
        /// </summary>
        private void RefreshCategorizedContent(IList<Design> potentialDesigns, List<Guid> contentCategoryQueue,
                                                IDictionary<Guid, List<Design>> categorizedDesigns, bool useBundleIdAsCategory)
        {
            // Taken before adding: the queue is rotated only when it started empty, so later
            // refreshes keep the playing order.
            var queueIsNew = contentCategoryQueue.Count == 0;

            var unorderedContentCategories = useBundleIdAsCategory
                ? potentialDesigns.Select(x => x.BundleID).Distinct().ToList()
                : potentialDesigns.SelectMany(x => x.DesignContentCategories).Distinct().ToList();

            if (!useBundleIdAsCategory && potentialDesigns.Any(x => !x.DesignContentCategories.Any()))
            {
                unorderedContentCategories.Add(Guid.Empty);
            }

            // Example: queue [A,B] with current categories [B,C] becomes [A,B,C] here and [B,C]
            // after pruning, so surviving categories keep their order.
            var contentCategoriesToAdd = unorderedContentCategories.Except(contentCategoryQueue).ToList();

            contentCategoryQueue.AddRange(contentCategoriesToAdd);

            // Iterates a copy because entries are removed from the queue inside the loop.
            foreach (var contentCategoryToRemove in contentCategoryQueue.ToArray())
            {
                if (!unorderedContentCategories.Contains(contentCategoryToRemove))
                {
                    contentCategoryQueue.Remove(contentCategoryToRemove);

                    if (categorizedDesigns.ContainsKey(contentCategoryToRemove))
                    {
                        categorizedDesigns.Remove(contentCategoryToRemove);
                    }
                }
            }

            var groupedDesigns = new Dictionary<Guid, IEnumerable<Design>>();

            if (useBundleIdAsCategory)
            {
                foreach (var categoryID in unorderedContentCategories)
                {
                    var designsInGroup = potentialDesigns.Where(x => x.BundleID == categoryID);

                    groupedDesigns.Add(categoryID, designsInGroup);
                }
            }
            else
            {
                foreach (var categoryID in unorderedContentCategories)
                {
                    var designsInGroup = potentialDesigns.Where(x => x.DesignContentCategories.Any(y => y == categoryID)).ToList();

                    groupedDesigns.Add(categoryID, designsInGroup);
                }

                // Designs with no categories never match in the loop above, so the Guid.Empty
                // group is filled here.
                if (potentialDesigns.Any(x => !x.DesignContentCategories.Any()))
                {
                    groupedDesigns[Guid.Empty] = potentialDesigns.Where(x => !x.DesignContentCategories.Any());
                }
            }

            foreach (var groupedDesign in groupedDesigns)
            {
                var categoryID = groupedDesign.Key;

                if (!categorizedDesigns.ContainsKey(categoryID))
                {
                    categorizedDesigns.Add(categoryID, new List<Design>());
                }

                // Each list is reconciled by DesignID: new designs go first, dropped ones leave,
                // and survivors keep their place but become the current instances. Stored
                // [d1,d2,d3] with current {d2,d3,d4} gives [d4,d2,d3].
                var addedDesignIDs = groupedDesign.Value.Select(x => x.DesignID).Except(categorizedDesigns[categoryID].Select(x => x.DesignID)).ToList();

                var designsToAdd = groupedDesign.Value.Where(x => addedDesignIDs.Contains(x.DesignID)).ToList();

                var removedDesignIDs = categorizedDesigns[categoryID].Select(x => x.DesignID).Except(groupedDesign.Value.Select(x => x.DesignID)).ToList();

                var designsInCategory = categorizedDesigns[categoryID].Where(design => !removedDesignIDs.Contains(design.DesignID))
                                                                      .Select(design => groupedDesign.Value.First(x => x.DesignID == design.DesignID)).ToList();

                categorizedDesigns[categoryID] = designsToAdd.Concat(designsInCategory).ToList();
            }

            // Seed 1000 makes the offsets below repeat between runs.
            var random = new Random();

            if (_useDeterministicRandom)
            {
                random = new Random(1000);
            }

            if (queueIsNew) // Only randomize if is new
            {
                // Rotates left by a random count in [0, Count): [A,B,C] with 2 gives [C,A,B]; an
                // empty queue gives 0.
                var randomLoopStart = random.Next(contentCategoryQueue.Count);

                for (var i = 0; i < randomLoopStart; i++)
                {
                    var moveMe = contentCategoryQueue[0];

                    contentCategoryQueue.RemoveAt(0);
                    contentCategoryQueue.Add(moveMe);
                }
            }

            // Only categories new in this call get a random start, so running rotations are
            // undisturbed.
            foreach (var contentCategory in contentCategoriesToAdd)
            {
                var randomLoopStart = random.Next(categorizedDesigns[contentCategory].Count);

                for (var i = 0; i < randomLoopStart; i++)
                {
                    var moveMe = categorizedDesigns[contentCategory][0];

                    categorizedDesigns[contentCategory].RemoveAt(0);
                    categorizedDesigns[contentCategory].Add(moveMe);
                }
            }
        }

        public void EnableDeterministicMode()
        {
            _useDeterministicRandom = true;
        }

        public void DisableDeterministicMode()
        {
            _useDeterministicRandom = false;
        }

        /// <summary>
        /// SelectBookedMediaFiles adds one before choosing, so storing k makes design k+1
        /// (wrapping) play next; designsCount must be positive, since the modulo by zero throws.
        /// </summary>
        public void AlignDesignSelectorForBundle(Guid bundleID, int designsCount, float saturation, int loopIterationNumber)
        {
            // This calculation will figure out the bundle's current position in its view cycle so we can correctly display the
            // bundle in simulation. For example:
            // If saturation = 1, videos will be consecutive during simulation starting (loopIndex) 0 -> 1 -> 2
            // If saturation = .4, it will follow 2 -> 4 -> 1(5th element in second cycle)
            // If saturation = 2.2, the bundle in simulation will follow this order: 6 -> 2 -> 8
            var storedVideoIdIndex = (int)Math.Round((saturation * loopIterationNumber)) % designsCount;

            _logger.Info($"Aligning bundle {bundleID} to design index {storedVideoIdIndex}");

            if (!_designSelector.ContainsKey(bundleID))
            {
                _designSelector.Add(bundleID, storedVideoIdIndex);

                return;
            }

            _designSelector[bundleID] = storedVideoIdIndex;
        }

        /// <summary>
        /// Makes CalculateEMSaturation return 1 for every emergency message, and makes
        /// undersaturated bookings gain 1 per loop instead of their saturation.
        /// </summary>
        public void ForceAllUndersaturatedSpotsToPlay()
        {
            _forceAllUndersaturatedSpotsToPlay = true;
        }
    }
}
