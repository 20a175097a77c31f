/*
 * Picks which design of a bundle plays next, cycling through the bundle in BundleOrder. Designs
 * are first filtered by availability, validity window and DoNotPlay. The rest are tried in turn
 * from just after the last played order, wrapping to the lowest. Design instances must also pass
 * their schedule and dynamic-content conditions. The last played order per bundle is kept in
 * memory, advanced by Select, left unchanged by Peek, and cleared by ResetRank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorroRen.DynamicContentRefresh;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using TorroRen.ServiceStack;
using Player.Core.Services.DesignCondition;
using Player.Core.Services.DesignScheduleItem;

namespace TorroRen.Playlist
{
  public class DesignSelector : IDesignSelector
  {
    /// <summary>
    /// Maps a bundle ID to the BundleOrder last returned by Select; a missing entry is treated as
    /// -1 by CalculateNextDesignInternal.
    /// </summary>
    private readonly Dictionary<Guid, int> _playrank = new Dictionary<Guid, int>();


    /// <summary>
    /// With the entry gone, the next selection starts again from the lowest BundleOrder.
    /// </summary>
    public void ResetRank(Guid bundleID)
    {
      if (_playrank.ContainsKey(bundleID))
      {
        _playrank.Remove(bundleID);
      }
    }

    public IDesign Select(IEnumerable<IDesign> bundle)
    {
      return NextBundleDesign(bundle, true);
    }

    /// <summary>
    /// Runs the same selection as Select without recording it, so repeated peeks return the same
    /// design until Select is called.
    /// </summary>
    public IDesign Peek(IEnumerable<IDesign> bundle)
    {
      return NextBundleDesign(bundle, false);
    }

    private IDesign NextBundleDesign(IEnumerable<IDesign> bundle, bool update)
    {
      var bundleArray = bundle.ToArray();
      // ValidFromUtc is inclusive and ValidUntilUtc exclusive, and a missing bound leaves that
      // side open. Ordering by BundleOrder lets the wrap-around fallback take the lowest order.
      var availableDesigns = (from d in bundleArray
                              where d.IsAvailable
                                    && (!d.ValidFromUtc.HasValue || (d.ValidFromUtc.Value <= DateTime.UtcNow))
                                    && (!d.ValidUntilUtc.HasValue || (d.ValidUntilUtc.Value > DateTime.UtcNow))
                                    && (!d.DoNotPlay)
                              orderby d.BundleOrder
                              select d).ToList();

      if (availableDesigns.Any() == false) return null;

      // Read from the unfiltered array, so it still works when the bundle's first design was
      // filtered out.
      var bundleId = bundleArray.First().BundleID;
      var result = CalculateNextDesign(bundleId, availableDesigns);

      // The rank only moves when a design was actually chosen and the call came from Select.
      if (result != null && update)
        BundleDesignPlayed(bundleId, result.BundleOrder);

      return result;
    }

    private void BundleDesignPlayed(Guid bundleId, int bundleOrder)
    {
      if (_playrank.ContainsKey(bundleId))
        _playrank[bundleId] = bundleOrder;
      else
        _playrank.Add(bundleId, bundleOrder);
    }

    private IDesign CalculateNextDesignInternal(Guid bundleId, IList<IDesign> availableDesigns)
    {
      var lastPlayed = -1;
      if (_playrank.ContainsKey(bundleId))
      {
        lastPlayed = _playrank[bundleId];
      }

      // Example: orders 1, 3, 5 with lastPlayed 3 yield 5; with lastPlayed 5 nothing qualifies.
      var nextDesign = availableDesigns
          .OrderBy(x => x.BundleOrder)
          .FirstOrDefault(d => d.BundleOrder > lastPlayed);

      // Wraps around to the first entry, which is the lowest BundleOrder because callers pass the
      // list already sorted.
      if ((nextDesign == null) && (availableDesigns.Any()))
      {
        nextDesign = availableDesigns.First();
      }

      return nextDesign;
    }

    protected virtual IDesign CalculateNextDesign(Guid bundleId, IList<IDesign> availableDesigns)
    {
      var availableOrderedDesigns = availableDesigns.ToList();

      //Filter only actual designs (no campaign)
      var designService = ServiceManager.Get<DesignScheduleItemService>();
      var designConditionService = ServiceManager.Get<DesignConditionService>();

      var dynamicContentValuesForDesigns = new Dictionary<Guid, List<DynamicContentRefreshInfo>>();
      // Grouping by DesignID keeps one instance per design. Without it, a design listed twice
      // would make the later dictionary Add throw on a duplicate key.
      var designs = (from x in availableDesigns
                     let d = x as Design
                     where d != null
                     group d by d.DesignID
                     into gr
                     select gr.First())
                     .ToList();

      if (designs.Any())
      {
        var dynamicContentSource =
          (from designCondition in designs.SelectMany(x => x.DesignConditions) select
             new
             DynamicContentRefreshInfo
             {
               PrimaryKeyID = designCondition.DesignConditionID,
               DesignID = designCondition.DesignID,
               DynamicContentTypeID = designCondition.DynamicContentTypeID,
               Properties = designCondition.Properties,
               Link = designCondition.Link
             }).ToList();

        // Values are filled once for every condition of every design, then split per design by
        // matching condition IDs.
        ServiceManager.DynamicContentRefreshService.FillDynamicContentValues(dynamicContentSource);

        foreach (var d in designs)
        {
          var conditionsForDesign = d.DesignConditions.Select(x => x.DesignConditionID).ToList();
          var values = dynamicContentSource.Where(x => conditionsForDesign.Contains(x.PrimaryKeyID)).ToList();

          dynamicContentValuesForDesigns.Add(d.DesignID, values);
        }
      }

      while (availableOrderedDesigns.Count > 0)
      {
        var result = CalculateNextDesignInternal(bundleId, availableOrderedDesigns);
        var design = result as Design;
        // Items that are not Design instances are returned without schedule or condition checks.
        if (design == null)
          return result;

        var dynamicContentInformation = new List<DynamicContentRefreshInfo>();

        if (dynamicContentValuesForDesigns.ContainsKey(design.DesignID))
        {
          dynamicContentInformation = dynamicContentValuesForDesigns[design.DesignID];
        }

        if (designService.EvaluateDesignSchedule(design.DesignScheduleItems) == true
            && designConditionService.EvaluateDesignConditions(design, dynamicContentInformation))
        {
          return design;
        }

        // A failed design is dropped while the rank stays fixed, so the next pass tries the next
        // higher order or wraps. Example: with lastPlayed 3 and orders 1, 3, 5, if 5 fails the
        // next pass falls back to 1. Null is returned once every candidate has failed.
        availableOrderedDesigns.Remove(result);
      }

      return null;
    }
  }
}
